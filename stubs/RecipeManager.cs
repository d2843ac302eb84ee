// Stand-in for RecipeManager (the mod that applies item definitions to the game's prefabs): its item updater, which
// applies a definition to a prefab's item as that mod does when it loads its definitions.
using UnityEngine;

namespace RecipeManager
{
	public sealed class ItemDefinition
	{
		public string Name;
	}

	public static class ItemUpdater
	{
		public static void ApplyDefinition(GameObject prefab, ItemDefinition definition)
		{
			ItemDrop item = prefab.GetComponent<ItemDrop>();
			if (item != null && definition.Name != null) item.m_itemData.m_shared.m_name = definition.Name;
		}
	}
}
