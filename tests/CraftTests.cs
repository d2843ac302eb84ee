/*
 * Drives the plugin through Game and World: loading and its Harmony prefix on
 * InventoryGui.DoCrafting, reforging biome essence into gear at the forge, and upgrades that cost
 * essence and keep a running total under ULC.GearCycle.EssenceSpent in the item's custom data.
 * Game.Reset starts each scenario fresh, optionally at another crafting station. Tests that change
 * shared objects, such as the ObjectDB item list, a recipe's cost or the forge's m_upgrader,
 * restore them in finally.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests
{
	[Fact]
	public void LoaderStartsThePluginWithItsPatches()
	{
		Game.Reset();
		Assert.Contains(ManualLogSource.Lines, line => line.EndsWith("] Loaded 102 WildWeapons items and eight biome pools."));
		Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "DoCrafting")).Prefixes, patch => patch.owner == "local.uniquegearcycle" && patch.PatchMethod.Name == "BeginCraft");
	}
}

public class ReforgeTests
{
	/// <summary>
	/// Returns the names of everything held after the craft, so a refused order shows the essence
	/// still there.
	/// </summary>
	static string[] Reforge(string biome, int essences)
	{
		Game.Give("ULC_Essence_" + biome, essences);
		Game.Craft("Recipe_ULC_Reforge_" + biome);
		return Game.Held();
	}

	[Fact]
	public void SwampOrderAtTheForgeGivesOneItemOfTheSwampPool()
	{
		Game.Reset();
		Assert.Contains(Assert.Single(Reforge("Swamp", 3)), World.Pools["Swamp"]);
	}

	[Fact]
	public void OrderIsCancelledAwayFromTheForgeOrAtAnotherCost()
	{
		Game.Reset(new GameObject("piece_workbench").AddComponent<CraftingStation>());
		Assert.Equal(new[] { "ULC_Essence_Swamp" }, Reforge("Swamp", 3));
		Game.Reset();
		Piece.Requirement cost = Game.Recipe("Recipe_ULC_Reforge_Swamp").m_resources[0];
		// The recipe object is shared, so its cost goes back to 3 in finally. While it is 2, the
		// order is refused even though 3 essences are held.
		cost.m_amount = 2;
		try { Assert.Equal(new[] { "ULC_Essence_Swamp" }, Reforge("Swamp", 3)); }
		finally { cost.m_amount = 3; }
		Assert.Equal(3, Game.Count("ULC_Essence_Swamp"));
	}

	[Fact]
	public void LegendaryRollsOnlyHeldPrefabsAndAnIncompleteBiomePoolIsRefused()
	{
		List<GameObject> items = ObjectDB.instance.m_items, kept = items.ToList();
		try
		{
			// With these removed, UniqueWeapons_Boundary is the only legendary roll still held.
			// The swamp pool loses UniqueWeapons_Swamp01 and must then refuse the order.
			items.RemoveAll(prefab => prefab.name is "Absolcalibur" or "CultivationGuide" or "UniqueWeapons_Katana003" or "UniqueWeapons_DeathSentence" or "UniqueWeapons_Yongrin" or "UniqueWeapons_Swamp01");
			Game.Reset();
			Assert.Equal(new[] { "UniqueWeapons_Boundary" }, Reforge("Legendary", 2));
			Game.Reset();
			Assert.Equal(new[] { "ULC_Essence_Swamp" }, Reforge("Swamp", 3));
		}
		finally { items.Clear(); items.AddRange(kept); }
	}
}

public class UpgradeTests
{
	const string Gear = "UniqueWeapons_Swamp01", Upgrade = "ULC_UniqueWeapons_Swamp01Upgrade";

	static ItemDrop.ItemData Upgraded(ItemDrop.ItemData item)
	{
		Game.Craft(Upgrade, item);
		return Game.Bag.GetAllItems().Last();
	}

	static string Spent(ItemDrop.ItemData item) => item.m_customData.GetValueOrDefault("ULC.GearCycle.EssenceSpent");

	[Fact]
	public void UpgradesRecordTheEssenceTheyCost()
	{
		Game.Reset();
		Game.Give("ULC_Essence_Swamp", 10);
		ItemDrop.ItemData item = Upgraded(Game.Give(Gear));
		// Going from quality 1 to 2 costs one essence and from 2 to 3 costs two. The record then
		// reads 3, and 10 - 3 = 7 essences remain.
		Assert.Equal((2, "1"), (item.m_quality, Spent(item)));
		item = Upgraded(item);
		Assert.Equal((3, "3", 7), (item.m_quality, Spent(item), Game.Count("ULC_Essence_Swamp")));
	}

	[Fact]
	public void RefusedUpgradesLeaveItemAndEssence()
	{
		// Each tuple gives the recipe, the item, its quality and the forge's m_upgrader flag.
		// Every case must leave the item, its quality and all three stocks untouched.
		foreach ((string recipe, string prefab, int quality, bool upgrader) in new[] { (Upgrade, Gear, 4, false), (Upgrade, Gear, 1, true), ("ULC_AbsolcaliburUpgrade", "Absolcalibur", 1, false), ("Recipe_AbsolcaliburRestored", "AbsolcaliburRestored", 1, false) })
		{
			Game.Reset();
			Game.Give("ULC_Essence_Swamp", 9);
			Game.Give("ULC_Essence_Legendary", 9);
			Game.Give("AbsolcaliburExpired");
			ItemDrop.ItemData item = Game.Give(prefab, quality: quality);
			World.Forge.m_upgrader = upgrader;
			try { Game.Craft(recipe, item); }
			finally { World.Forge.m_upgrader = false; }
			Assert.True(Game.Bag.ContainsItem(item) && item.m_quality == quality, recipe);
			Assert.Equal((9, 9, 1), (Game.Count("ULC_Essence_Swamp"), Game.Count("ULC_Essence_Legendary"), Game.Count("AbsolcaliburExpired")));
		}
	}

	[Fact]
	public void OnlyTheExpectedCostIsRecordedAndTheTotalStopsAtSix()
	{
		Game.Reset();
		Game.Give("ULC_Essence_Swamp", 9);
		// A quality 3 item recorded at 2 still reads 2 after its upgrade. A quality 2 item
		// recorded at 5 ends at 6, no higher.
		Assert.Equal("2", Spent(Upgraded(Game.Give(Gear, quality: 3, spent: "2"))));
		Assert.Equal("6", Spent(Upgraded(Game.Give(Gear, quality: 2, spent: "5"))));
	}

	[Fact]
	public void LegendaryUpgradeToFourShowsThreeEssences()
	{
		Game.Reset();
		// GetAmount(4) is the amount shown for the quality 4 upgrade: 3 for Yongrin and 4 for
		// Katana003.
		Assert.Equal(3, Game.Recipe("ULC_UniqueWeapons_YongrinUpgrade").m_resources[0].GetAmount(4));
		Assert.Equal(4, Game.Recipe("ULC_UniqueWeapons_Katana003Upgrade").m_resources[0].GetAmount(4));
	}

	[Fact]
	public void UpgradeListHidesTheRestorationRecipeAndTheCraftListKeepsIt()
	{
		Game.Reset();
		World.Gui.OnTabUpgradePressed();
		Assert.DoesNotContain(World.Gui.m_recipeList, recipe => recipe.name == "Recipe_AbsolcaliburRestored");
		World.Gui.OnTabCraftPressed();
		Assert.Contains(World.Gui.m_recipeList, recipe => recipe.name == "Recipe_AbsolcaliburRestored");
	}
}
