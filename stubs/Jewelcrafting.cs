// Stand-in for Jewelcrafting (a mod that adds gem sockets to items at its gemcutter's table): the plugin, its table,
// its socket limit and its socket step, which it patches onto InventoryGui.DoCrafting, and the item data it keeps.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using ItemDataManager;
using UnityEngine;

namespace Jewelcrafting
{
	[BepInPlugin("org.bepinex.plugins.jewelcrafting", "Jewelcrafting", "1.0.0")]
	public sealed class Plugin : BaseUnityPlugin
	{
		void Awake() => new Harmony("org.bepinex.plugins.jewelcrafting").Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"), prefix: new HarmonyMethod(typeof(GemStones.AddSocketToItem), nameof(GemStones.AddSocketToItem.Prefix)));
	}

	public static class BuildingPiecesSetup
	{
		public static GameObject gemcuttersTable = Table();
		/// <summary>
		/// The chance, from 0 to 1, that a socket attempt at the table breaks the item.
		/// </summary>
		public static float breakChance;

		static GameObject Table()
		{
			var table = new GameObject("JC_Gemcutters_Table");
			table.AddComponent<CraftingStation>().m_name = "$jc_gemcutters_table";
			return table;
		}
	}

	public sealed class Socketable
	{
		public List<string> socketedGems = new List<string>();
	}

	public static class GemStones
	{
		const int MaxSockets = 5;

		public static bool CanAddMoreSockets(ItemDrop.ItemData item) => (item.Data().Get<Socketable>()?.socketedGems.Count ?? 0) < MaxSockets;

		public static class AddSocketToItem
		{
			/// <summary>
			/// At the gemcutter's table with an item chosen, breaks the item or adds an empty socket, in place of the craft.
			/// </summary>
			public static bool Prefix(InventoryGui __instance)
			{
				Player player = Player.m_localPlayer;
				CraftingStation station = player?.GetCurrentCraftingStation();
				if (station == null || Utils.GetPrefabName(station.gameObject) != BuildingPiecesSetup.gemcuttersTable.name || __instance.m_craftUpgradeItem is not ItemDrop.ItemData item) return true;
				if (!CanAddMoreSockets(item)) return false;
				if (System.Random.Shared.NextDouble() < BuildingPiecesSetup.breakChance) player.GetInventory().RemoveItem(item);
				else (item.Data().Get<Socketable>() ?? item.Data().Add<Socketable>()).socketedGems.Add("");
				return false;
			}
		}
	}
}

namespace ItemDataManager
{
	public sealed class ItemInfo
	{
		readonly Dictionary<string, object> data = new Dictionary<string, object>();

		public T Get<T>(string key = "") where T : class => data.TryGetValue(typeof(T).FullName + key, out object value) ? (T)value : null;

		public T Add<T>(string key = "") where T : class, new()
		{
			var value = new T();
			data[typeof(T).FullName + key] = value;
			return value;
		}
	}

	public static class ItemExtensions
	{
		static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> Infos = new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();

		public static ItemInfo Data(this ItemDrop.ItemData item) => Infos.GetOrCreateValue(item);
	}
}
