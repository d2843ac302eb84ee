// The host's part, shared by the example and the tests: builds the game world that the plugin works in, as the game
// and its content mods would, then loads the plugins through the BepInEx stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Jewelcrafting;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class World
{
	/// <summary>
	/// The Legendary gear, with the restored sword that only refunds Legendary essence.
	/// </summary>
	static readonly string[] Legendary = { "Absolcalibur", "CultivationGuide", "UniqueWeapons_Katana003", "UniqueWeapons_DeathSentence", "UniqueWeapons_Yongrin", "UniqueWeapons_Boundary", "AbsolcaliburRestored" };
	/// <summary>
	/// The biome pools of the plugin's table.
	/// </summary>
	public static Dictionary<string, string[]> Pools;
	public static Player Player;
	public static InventoryGui Gui;
	public static CraftingStation Forge, Gemcutter;
	public static Incinerator Obliterator;
	public static ItemStand Stand;

	public static void Load()
	{
		using (var reader = new StreamReader(typeof(UniqueGearCycle).Assembly.GetManifestResourceStream("UniqueItems.tsv")))
		{
			reader.ReadLine();
			Pools = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t')).GroupBy(row => row[0], row => row[1]).ToDictionary(pool => pool.Key, pool => pool.ToArray());
		}
		var shader = new Shader("Custom/Item", true, "_MainTex", "_Color", "_Metallic", "_Glossiness", "_EmissionMap", "_EmissionColor");
		ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
		Obliterator = new GameObject("incinerator").AddComponent<Incinerator>();
		foreach ((string biome, string[] gear) in Pools.Append(KeyValuePair.Create("Legendary", Legendary)))
		{
			ItemDrop essence = Essence("ULC_Essence_" + biome, shader);
			db.m_recipes.Add(new Recipe { name = "Recipe_ULC_Reforge_" + biome, m_item = Item("ULC_Reforge_" + biome, ItemType.Material), m_resources = new[] { new Piece.Requirement { m_resItem = essence, m_amount = biome == "Legendary" ? 2 : 3 } } });
			// Each piece of gear is upgraded with its biome's essence, one more per level.
			foreach (string prefab in gear) db.m_recipes.Add(new Recipe { name = "ULC_" + prefab + "Upgrade", m_item = Item(prefab, ItemType.OneHandedWeapon), m_resources = new[] { new Piece.Requirement { m_resItem = essence } } });
			if (biome != "Legendary") Obliterator.m_conversions.Add(new Incinerator.IncineratorConversion { m_requirements = gear.Select(prefab => new Piece.Requirement { m_resItem = db.GetItemPrefab(prefab).GetComponent<ItemDrop>() }).ToList(), m_result = essence, m_requireOnlyOneIngredient = true });
		}
		Essence("ULC_LegendaryAura", shader);
		db.m_recipes.Add(new Recipe { name = "Recipe_AbsolcaliburRestored", m_item = db.GetItemPrefab("AbsolcaliburRestored").GetComponent<ItemDrop>(), m_resources = new[] { new Piece.Requirement { m_resItem = Item("AbsolcaliburExpired", ItemType.OneHandedWeapon) } } });
		Forge = Station("forge", "$piece_forge");
		Gemcutter = Station(BuildingPiecesSetup.gemcuttersTable.name + "(Clone)", BuildingPiecesSetup.gemcuttersTable.GetComponent<CraftingStation>().m_name);
		Stand = new GameObject("itemstand").AddComponent<ItemStand>();
		Stand.m_supportedTypes.Add(ItemType.OneHandedWeapon);
		Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
		Player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
		Player.m_currentStation = Forge;
		Chainloader.Load(typeof(Plugin), typeof(UniqueGearCycle));
	}

	static ItemDrop Item(string name, ItemType type)
	{
		var prefab = new GameObject(name);
		ObjectDB.instance.m_items.Add(prefab);
		ItemDrop item = prefab.AddComponent<ItemDrop>();
		item.m_itemData.m_shared.m_name = "$" + name;
		item.m_itemData.m_shared.m_itemType = type;
		item.m_itemData.m_dropPrefab = prefab;
		return item;
	}

	/// <summary>
	/// An essence carries its model on a child, with a collider.
	/// </summary>
	static ItemDrop Essence(string name, Shader shader)
	{
		ItemDrop essence = Item(name, ItemType.Material);
		var model = new GameObject("model");
		model.transform.SetParent(essence.transform, false);
		model.AddComponent<MeshFilter>();
		model.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader);
		model.AddComponent<BoxCollider>();
		return essence;
	}

	static CraftingStation Station(string name, string stationName)
	{
		CraftingStation station = new GameObject(name).AddComponent<CraftingStation>();
		station.m_name = stationName;
		return station;
	}
}
