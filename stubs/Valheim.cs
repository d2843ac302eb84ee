// Stand-in for Valheim (the game): the classes and members the plugin reaches, with the crafting, upgrading, burning and
// item stand rules it rests on, written from the plugin's calls. The world itself is built by the example.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector2i
{
	public int x, y;

	public Vector2i(int x, int y)
	{
		this.x = x;
		this.y = y;
	}
}

public static class Utils
{
	public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "");
}

public class ItemDrop : MonoBehaviour
{
	/// <summary>
	/// The items lying in the world, where DropItem puts them.
	/// </summary>
	public static readonly List<ItemDrop> Dropped = new List<ItemDrop>();
	public ItemData m_itemData = new ItemData();

	public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
	{
		ItemDrop drop = new GameObject(item.m_dropPrefab.name + "(Clone)").AddComponent<ItemDrop>();
		drop.transform.localPosition = position;
		drop.transform.localRotation = rotation;
		drop.m_itemData = new ItemData { m_shared = item.m_shared, m_dropPrefab = item.m_dropPrefab, m_stack = amount, m_quality = item.m_quality };
		Dropped.Add(drop);
		return drop;
	}

	public class ItemData
	{
		public SharedData m_shared = new SharedData();
		public int m_stack = 1;
		public int m_quality = 1;
		public GameObject m_dropPrefab;
		public Dictionary<string, string> m_customData = new Dictionary<string, string>();

		public enum ItemType { Material, OneHandedWeapon }

		public class SharedData
		{
			public string m_name;
			public ItemType m_itemType;
			public Sprite[] m_icons = new Sprite[0];
		}
	}
}

public class Inventory
{
	readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
	readonly int m_slots;

	public Inventory(int width, int height) => m_slots = width * height;

	/// <summary>
	/// Makes the item from ObjectDB's prefab of that name; null when there is no such prefab or no free slot.
	/// </summary>
	public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool isNew, bool silent)
	{
		GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
		return prefab == null ? null : Add(prefab, stack, quality);
	}

	public bool AddItem(GameObject prefab, int amount) => Add(prefab, amount, 1) != null;

	ItemDrop.ItemData Add(GameObject prefab, int stack, int quality)
	{
		if (m_inventory.Count >= m_slots) return null;
		var item = new ItemDrop.ItemData { m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = prefab, m_stack = stack, m_quality = quality };
		m_inventory.Add(item);
		return item;
	}

	public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
	public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
	public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

	public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
		m_inventory.Where(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)).Sum(item => item.m_stack);

	public void RemoveItem(string name, int amount)
	{
		foreach (ItemDrop.ItemData item in m_inventory.Where(item => item.m_shared.m_name == name).ToList())
		{
			int taken = Math.Min(amount, item.m_stack);
			item.m_stack -= taken;
			amount -= taken;
			if (item.m_stack == 0) m_inventory.Remove(item);
		}
	}
}

public class Player : MonoBehaviour
{
	public static Player m_localPlayer;
	public CraftingStation m_currentStation;
	readonly Inventory m_inventory = new Inventory(8, 4);

	public CraftingStation GetCurrentCraftingStation() => m_currentStation;
	public Inventory GetInventory() => m_inventory;
}

public class Recipe : UnityEngine.Object
{
	public ItemDrop m_item;
	public int m_amount = 1;
	public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
	public class Requirement
	{
		public ItemDrop m_resItem;
		public int m_amount = 1;
		public int m_amountPerLevel = 1;

		/// <summary>
		/// The craft costs m_amount; an upgrade to quality q costs m_amountPerLevel per step, with q - 1 steps below 4 and
		/// 4 + (q - 4) / 2 from 4 on.
		/// </summary>
		public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : m_amountPerLevel * (qualityLevel < 4 ? qualityLevel - 1 : 4 + (qualityLevel - 4) / 2);
	}
}

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB instance;
	public List<GameObject> m_items = new List<GameObject>();
	public List<Recipe> m_recipes = new List<Recipe>();

	void Awake() => instance = this;
	public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class CraftingStation : MonoBehaviour
{
	public string m_name;
	public bool m_upgrader;
}

public class InventoryGui : MonoBehaviour
{
	public Recipe m_craftRecipe;
	public ItemDrop.ItemData m_craftUpgradeItem;
	/// <summary>
	/// The recipe list the open tab shows.
	/// </summary>
	public List<Recipe> m_recipeList = new List<Recipe>();
	bool m_craftTab = true;

	public void OnTabCraftPressed() => ShowTab(true);
	public void OnTabUpgradePressed() => ShowTab(false);

	void ShowTab(bool craft)
	{
		m_craftTab = craft;
		UpdateRecipeList(new List<Recipe>(ObjectDB.instance.m_recipes));
	}

	bool InCraftTab() => m_craftTab;
	void UpdateRecipeList(List<Recipe> recipes) => m_recipeList = recipes;

	/// <summary>
	/// The craft button: crafts the recipe, or upgrades the chosen item with it, for the local player.
	/// </summary>
	public void Craft(Recipe recipe, ItemDrop.ItemData upgradeItem = null)
	{
		m_craftRecipe = recipe;
		m_craftUpgradeItem = upgradeItem;
		DoCrafting(Player.m_localPlayer);
	}

	void DoCrafting(Player player)
	{
		Inventory inventory = player.GetInventory();
		if (m_craftRecipe == null || (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem))) return;
		int quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
		if (m_craftRecipe.m_resources.Any(resource => inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name) < resource.GetAmount(quality))) return;
		foreach (Piece.Requirement resource in m_craftRecipe.m_resources) inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.GetAmount(quality));
		if (m_craftUpgradeItem != null) inventory.RemoveItem(m_craftUpgradeItem);
		inventory.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality, 0, 0, "", new Vector2i(-1, -1), false, true, false);
	}
}

public class Incinerator : MonoBehaviour
{
	public List<IncineratorConversion> m_conversions = new List<IncineratorConversion>();
	public readonly Inventory m_inventory = new Inventory(5, 6);

	/// <summary>
	/// Runs each conversion once, destroys what is left, then puts what the conversions made into the inventory.
	/// </summary>
	public void Incinerate()
	{
		var made = new List<ItemDrop>();
		foreach (IncineratorConversion conversion in m_conversions) conversion.AttemptCraft(m_inventory, made);
		m_inventory.GetAllItems().Clear();
		foreach (ItemDrop result in made) m_inventory.AddItem(result.gameObject, 1);
	}

	public class IncineratorConversion
	{
		public List<Piece.Requirement> m_requirements = new List<Piece.Requirement>();
		public ItemDrop m_result;
		public int m_resultAmount = 1;
		public bool m_requireOnlyOneIngredient;

		/// <summary>
		/// Takes one set of the requirements (or the first held one, where one is enough) and adds the result.
		/// </summary>
		public int AttemptCraft(Inventory inventory, List<ItemDrop> toAdd)
		{
			List<Piece.Requirement> held = m_requirements.Where(requirement => inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) >= requirement.m_amount).ToList();
			if (held.Count == 0 || (!m_requireOnlyOneIngredient && held.Count < m_requirements.Count)) return 0;
			foreach (Piece.Requirement requirement in m_requireOnlyOneIngredient ? held.Take(1) : held) inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
			for (int index = 0; index < m_resultAmount; index++) toAdd.Add(m_result);
			return m_resultAmount;
		}
	}
}

public class ItemStand : MonoBehaviour
{
	public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();

	public bool IsSupported(ItemDrop.ItemData item) => m_supportedTypes.Contains(item.m_shared.m_itemType);
}
