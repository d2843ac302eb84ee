// The start: builds the game world, loads the plugins as BepInEx does, then crafts one reforge order at the forge.
using System;
using System.Linq;

World.Load();
Inventory inventory = World.Player.GetInventory();
inventory.AddItem(ObjectDB.instance.GetItemPrefab("ULC_Essence_Swamp"), 3);
World.Gui.Craft(ObjectDB.instance.m_recipes.Find(recipe => recipe.name == "Recipe_ULC_Reforge_Swamp"));
Console.WriteLine("Crafted ULC_Reforge_Swamp from 3 ULC_Essence_Swamp at the forge; the player holds: " + string.Join(", ", inventory.GetAllItems().Select(item => item.m_dropPrefab.name)));
