// Loads the example's world and the plugins once per test run, as the host does, and gives the tests short ways into
// it. The plugin's state and its patches are process-wide, so all tests run in one collection.
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

static class Game
{
	[ModuleInitializer]
	internal static void Load() => World.Load();

	public static Inventory Bag => World.Player.GetInventory();

	/// <summary>
	/// Empties the player's inventory and puts the player at the station, the forge unless another is given.
	/// </summary>
	public static void Reset(CraftingStation station = null)
	{
		Bag.GetAllItems().Clear();
		World.Player.m_currentStation = station ?? World.Forge;
	}

	public static ItemDrop.ItemData Give(string prefab, int stack = 1, int quality = 1, string spent = null, Inventory inventory = null)
	{
		ItemDrop.ItemData item = (inventory ?? Bag).AddItem(prefab, stack, quality, 0, 0, "", default, false, false, false);
		if (spent != null) item.m_customData["ULC.GearCycle.EssenceSpent"] = spent;
		return item;
	}

	public static int Count(string prefab, Inventory inventory = null) => (inventory ?? Bag).CountItems("$" + prefab);
	public static string[] Held() => Bag.GetAllItems().Select(item => item.m_dropPrefab.name).ToArray();
	public static Recipe Recipe(string name) => ObjectDB.instance.m_recipes.Find(recipe => recipe.name == name);
	public static void Craft(string recipe, ItemDrop.ItemData upgrade = null) => World.Gui.Craft(Recipe(recipe), upgrade);
}
