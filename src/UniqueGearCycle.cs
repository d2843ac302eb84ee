/*
 * Extends Valheim crafting for a set of unique items grouped into biome pools, each tied to an
 * essence prefab named with the essence prefix plus the pool key. Awake loads the pools from an
 * embedded table and patches crafting. A forge order is swapped for a random pool item when its
 * output is added to the inventory, upgrades record in custom data how many essences an item has
 * absorbed, and incinerator conversions into an essence repeat and refund those absorbed essences.
 * Optional Jewelcrafting hooks cap sockets and refund items destroyed by socketing, and
 * RecipeManager hooks replace essence art with a mesh and textures read from disk. Per-craft state
 * lives in thread-static fields that a prefix sets and a later patch in the same call chain
 * consumes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

[BepInPlugin(Id, "Unique Gear Cycle", "0.2.7")]
[BepInDependency("local.uniquelootcontrol", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("MidnightsFX.RecipeManager", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("org.bepinex.plugins.jewelcrafting", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class UniqueGearCycle : BaseUnityPlugin
{
	const string Id = "local.uniquegearcycle";
	/// <summary>
	/// Recipes whose output prefab starts with this are forge orders; ResolveOutput swaps the order
	/// prefab for a pool item before it reaches an inventory.
	/// </summary>
	const string OrderPrefix = "ULC_Reforge_";
	/// <summary>
	/// The rest of an essence prefab's name is a pool key such as Plains, so conversion results and
	/// EssenceByItem values map back to pools.
	/// </summary>
	const string EssencePrefix = "ULC_Essence_";
	const string RestorationRecipe = "Recipe_AbsolcaliburRestored";
	/// <summary>
	/// Custom data key holding the number of essences an item absorbed through upgrades, stored as
	/// text and read back clamped to 0..6 by Spent.
	/// </summary>
	const string EssenceSpent = "ULC.GearCycle.EssenceSpent";
	/// <summary>
	/// Name of the child object carrying the replacement essence model; its presence marks a prefab
	/// as already converted.
	/// </summary>
	const string VisualMarker = "ULC Essence Visual";
	static readonly MethodInfo InCraftTab = AccessTools.Method(typeof(InventoryGui), "InCraftTab", Type.EmptyTypes);
	static string essenceArtPath;
	static ManualLogSource artLog;
	readonly static Dictionary<string, EssenceArt> EssenceArtCache = new Dictionary<string, EssenceArt>(StringComparer.Ordinal);
	readonly static Dictionary<string, Sprite> EssenceIcons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
	/// <summary>
	/// Failed skins: model failures use the bare skin, icon failures an "icon:" prefix, so each is
	/// logged once and a failed model is not retried.
	/// </summary>
	readonly static HashSet<string> EssenceArtFailures = new HashSet<string>(StringComparer.Ordinal);
	/// <summary>
	/// Pool keys that have artwork; EssenceSkin rejects any other suffix.
	/// </summary>
	readonly static HashSet<string> EssenceSkins = new HashSet<string>(StringComparer.Ordinal) { "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth", "Ocean", "Legendary" };
	/// <summary>
	/// Shape of a model JSON file for JsonUtility: flat arrays with three floats per vertex
	/// position and two per texture coordinate.
	/// </summary>
	[Serializable]
	sealed class MeshFile
	{
		public float[] vertices;
		public float[] uv;
	}
	/// <summary>
	/// Mesh and material built once per skin and shared by every prefab of that skin.
	/// </summary>
	sealed class EssenceArt
	{
		internal Mesh Mesh;
		internal Material Material;
	}

	/// <summary>
	/// Pool key to item prefabs: the eight biome pools from the table plus Legendary, added after
	/// the count check.
	/// </summary>
	static Dictionary<string, string[]> pools;
	static HashSet<string> gear;
	static MethodInfo attemptCraft;
	static FieldInfo conversionResult;
	static FieldInfo upgrader;
	/// <summary>
	/// Item prefab to the essence prefab of its pool; membership here is what marks an item as
	/// cycle gear in the patches.
	/// </summary>
	readonly static Dictionary<string, string> EssenceByItem = new Dictionary<string, string>(StringComparer.Ordinal);
	/// <summary>
	/// True while FinishConversion re-invokes AttemptCraft, so the nested prefix and postfix do
	/// nothing and the repeat does not recurse.
	/// </summary>
	[ThreadStatic] static bool repeating;
	/// <summary>
	/// Pending forge order from BeginCraft: the inventory, order prefab and chosen pool prefab that
	/// ResolveOutput must match before substituting.
	/// </summary>
	sealed class CraftOutput
	{
		public Inventory Inventory;
		public string Order;
		public string Prefab;
	}
	/// <summary>
	/// Cleared by ResolveOutput on use or by EndCraft, so a stale order cannot apply to a later
	/// AddItem.
	/// </summary>
	[ThreadStatic] static CraftOutput current;
	/// <summary>
	/// Resolved by InstallSockets; without Jewelcrafting they stay null and the socket patches
	/// using them are never installed.
	/// </summary>
	static FieldInfo socketRecipeTarget;
	static FieldInfo socketList;
	static FieldInfo gemcuttersTable;
	static MethodInfo itemData;
	static MethodInfo getSocketable;

	/// <summary>
	/// Hooks RecipeManager's item definition so ApplyEssenceArt runs on each essence prefab it
	/// builds; a missing RecipeManager member only logs a warning, leaving normal art. The ApplyArt
	/// and ItemStand hooks are skipped if not found.
	/// </summary>
	void InstallEssenceVisuals(Harmony harmony)
	{
		artLog = Logger;
		// Art lives in an EssenceVisuals folder beside the plugin assembly, with models, textures
		// and icons subfolders.
		essenceArtPath = Path.Combine(Path.GetDirectoryName(typeof(UniqueGearCycle).Assembly.Location), "EssenceVisuals");
		Type itemUpdater = AccessTools.TypeByName("RecipeManager.ItemUpdater");
		if (itemUpdater == null)
		{
			Logger.LogWarning("Essence visuals need RecipeManager.");
			return;
		}
		// SingleOrDefault throws if more than one declared overload matches.
		MethodInfo definition = AccessTools.GetDeclaredMethods(itemUpdater).SingleOrDefault(method => method.Name == "ApplyDefinition" && method.GetParameters().Length == 2 && method.GetParameters()[0].ParameterType == typeof(GameObject));
		if (definition == null)
		{
			Logger.LogWarning("RecipeManager item definition method unavailable.");
			return;
		}
		harmony.Patch(definition, postfix: Patch(nameof(ApplyEssenceArt)));
		MethodInfo prefabArt = AccessTools.DeclaredMethod(itemUpdater, "ApplyArt", new[] { typeof(GameObject), typeof(string), typeof(bool) });
		if (prefabArt != null) harmony.Patch(prefabArt, postfix: Patch(nameof(ApplyEssenceArt)));
		MethodInfo support = AccessTools.DeclaredMethod(typeof(ItemStand), "IsSupported", new[] { typeof(ItemDrop.ItemData) });
		if (support != null) harmony.Patch(support, postfix: Patch(nameof(SupportEssenceOnStand)));
	}

	/// <summary>
	/// Maps a prefab name to its art key, or null. ULC_LegendaryAura maps straight to
	/// LegendaryAura; otherwise the prefix is stripped, AshLands becomes Ashlands, and the result
	/// must be in EssenceSkins. Example: ULC_Essence_AshLands gives Ashlands, ULC_Essence_Meadows
	/// gives null.
	/// </summary>
	static string EssenceSkin(string prefab)
	{
		if (prefab == "ULC_LegendaryAura") return "LegendaryAura";
		if (prefab == null || !prefab.StartsWith(EssencePrefix, StringComparison.Ordinal)) return null;
		string skin = prefab.Substring(EssencePrefix.Length);
		if (skin == "AshLands") skin = "Ashlands";
		return EssenceSkins.Contains(skin) ? skin : null;
	}

	/// <summary>
	/// Only turns a refused stand placement into an accepted one, and only for essence items whose
	/// drop prefab already carries the replacement model under attach.
	/// </summary>
	static void SupportEssenceOnStand(ItemDrop.ItemData __0, ref bool __result)
	{
		if (__result || EssenceSkin(PrefabName(__0)) == null) return;
		if (__0.m_dropPrefab.transform.Find("attach/" + VisualMarker) != null) __result = true;
	}

	/// <summary>
	/// Icon and model are handled in separate try blocks, so a missing icon does not stop the
	/// model, and a skin whose model failed once is skipped afterwards.
	/// </summary>
	static void ApplyEssenceArt(GameObject __0)
	{
		if (__0 == null || EssenceSkin(__0.name) is not string skin) return;
		ItemDrop item = __0.GetComponent<ItemDrop>();
		if (item == null) return;
		try { item.m_itemData.m_shared.m_icons = new[] { GetEssenceIcon(skin) }; } catch (Exception exception) { if (EssenceArtFailures.Add("icon:" + skin)) artLog.LogWarning("Essence icon skipped for " + skin + ": " + exception.Message); }
		if (EssenceArtFailures.Contains(skin)) return;
		try
		{
			Transform existing = __0.transform.Find("attach");
			// Returning when the model is already attached keeps repeated calls from stacking
			// copies.
			if (existing != null && existing.Find(VisualMarker) != null) return;
			MeshRenderer[] renderers = __0.GetComponentsInChildren<MeshRenderer>(true);
			// Fallback material source: a supported shader with a main texture, preferring one
			// with an emission map; used only if Standard is unavailable.
			Material original = renderers.SelectMany(renderer => renderer.sharedMaterials)
				.Where(material => material != null && material.shader != null && material.shader.isSupported && (material.HasProperty("_MainTex") || material.HasProperty("_BaseMap")))
				.OrderByDescending(material => material.HasProperty("_EmissionMap")).FirstOrDefault();
			EssenceArt art = GetEssenceArt(skin, original);
			int layer = renderers.FirstOrDefault()?.gameObject.layer ?? __0.layer;
			// Every original renderer, inactive children included, is hidden, leaving the
			// replacement as the only visible model.
			foreach (Renderer renderer in __0.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
			if (existing == null) { existing = new GameObject("attach").transform; existing.SetParent(__0.transform, false); }
			existing.gameObject.SetActive(true);
			GameObject visual = new GameObject(VisualMarker) { layer = layer };
			visual.transform.SetParent(existing, false);
			// Places the model 0.105 below the root along its up axis, expressed in attach space.
			// The collider center below uses the same offset.
			visual.transform.localPosition = existing.InverseTransformPoint(__0.transform.position - __0.transform.up * 0.105f);
			// Gives the visual the root's world rotation however attach is rotated.
			visual.transform.localRotation = Quaternion.Inverse(existing.rotation) * __0.transform.rotation;
			Vector3 parentScale = existing.lossyScale, rootScale = __0.transform.lossyScale;
			// Dividing the root's world scale by attach's gives the model the root's world scale;
			// e.g. root 1 and attach 0.5 give local scale 2.
			visual.transform.localScale = new Vector3(SafeScale(rootScale.x, parentScale.x), SafeScale(rootScale.y, parentScale.y), SafeScale(rootScale.z, parentScale.z));
			visual.AddComponent<MeshFilter>().sharedMesh = art.Mesh;
			MeshRenderer added = visual.AddComponent<MeshRenderer>(); added.sharedMaterial = art.Material; added.shadowCastingMode = ShadowCastingMode.Off;
			Collider[] solids = __0.GetComponentsInChildren<Collider>(true).Where(collider => !collider.isTrigger).ToArray();
			// Reuses a solid BoxCollider on the root or adds one, then disables every other solid
			// collider so the item rests on a box fitted to the new mesh; triggers stay as they
			// are.
			BoxCollider placed = solids.OfType<BoxCollider>().FirstOrDefault(box => box.transform == __0.transform) ?? __0.AddComponent<BoxCollider>();
			foreach (Collider collider in solids) if (collider != placed) collider.enabled = false;
			placed.center = art.Mesh.bounds.center - Vector3.up * 0.105f; placed.size = art.Mesh.bounds.size * 0.92f;
			// The mesh is an unindexed triangle list, so vertex count over three is the triangle
			// count.
			artLog.LogInfo($"Essence artwork installed: {item.gameObject.name} ({art.Mesh.vertexCount / 3} triangles).");
		}
		catch (Exception exception) { if (EssenceArtFailures.Add(skin)) artLog.LogWarning("Essence artwork skipped for " + skin + ": " + exception.Message); }
	}

	/// <summary>
	/// E.g. (1.2, 0.6) gives 2, while (1, 0) gives 1 instead of dividing by zero.
	/// </summary>
	static float SafeScale(float rootScale, float parentScale) => Math.Abs(parentScale) <= 0.0001f ? 1 : rootScale / parentScale;

	/// <summary>
	/// One sprite per skin from icons/&lt;skin&gt;.png; a read failure throws before caching, so
	/// the next call tries again.
	/// </summary>
	static Sprite GetEssenceIcon(string skin)
	{
		if (EssenceIcons.TryGetValue(skin, out Sprite cached)) return cached;
		Texture2D texture = ReadTexture("icons", skin + ".png", false);
		Sprite icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100, 0, SpriteMeshType.FullRect);
		EssenceIcons.Add(skin, icon);
		artLog.LogInfo("Essence icon installed: " + skin + ".");
		return icon;
	}

	/// <summary>
	/// Builds and caches the mesh and material for a skin; any exception leaves the cache unchanged
	/// and reaches ApplyEssenceArt, which records the failure.
	/// </summary>
	static EssenceArt GetEssenceArt(string skin, Material original)
	{
		if (EssenceArtCache.TryGetValue(skin, out EssenceArt cached)) return cached;
		MeshFile file = JsonUtility.FromJson<MeshFile>(File.ReadAllText(Path.Combine(essenceArtPath, "models", skin + ".json")));
		int vertexCount = file.vertices.Length / 3;
		// The file must be a plain triangle list: at least one triangle, at most 10200 vertices, a
		// count divisible by three, exact float counts. Example: 306 position floats give 102
		// vertices, 34 triangles, and need 204 uv floats; 300 floats give 100 vertices and are
		// rejected.
		if (vertexCount < 3 || vertexCount > 10200 || vertexCount % 3 != 0 || file.vertices.Length != vertexCount * 3 || file.uv.Length != vertexCount * 2) throw new InvalidDataException("Inconsistent mesh dimensions.");
		Vector3[] vertices = new Vector3[vertexCount];
		Vector2[] uvs = new Vector2[vertexCount];
		int[] triangles = new int[vertexCount];
		for (int index = 0; index < vertexCount; index++)
		{
			vertices[index] = new Vector3(file.vertices[index * 3], file.vertices[index * 3 + 1], file.vertices[index * 3 + 2]);
			uvs[index] = new Vector2(file.uv[index * 2], file.uv[index * 2 + 1]);
			// Index i points at vertex i, so each consecutive three vertices form one triangle.
			triangles[index] = index;
		}
		// Bounds are computed before UploadMeshData(true) drops the CPU copy, so art.Mesh.bounds
		// stays usable for the collider in ApplyEssenceArt.
		Mesh mesh = new Mesh { name = skin + " Essence", vertices = vertices, uv = uvs, triangles = triangles }; mesh.RecalculateNormals(); mesh.RecalculateBounds(); mesh.UploadMeshData(true);
		Shader standard = Shader.Find("Standard");
		// Prefers a new Standard material, falls back to a copy of the item's own, and throws if
		// neither exists.
		Material material = standard != null && standard.isSupported ? new Material(standard) : original != null ? new Material(original) : null;
		if (material == null) throw new InvalidOperationException("No supported material on the original item.");
		material.name = skin + " Essence";
		Texture2D color = ReadTexture("textures", skin + ".png", true);
		if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", color);
		if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", color);
		if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
		if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
		// Legendary is more metallic (0.36 against 0.12) and, below, glows brighter (2 against
		// 1.55).
		if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", skin == "Legendary" ? .36f : .12f);
		if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .43f);
		// Give the dark binary texture its own authored emissive lines instead of blowing out the whole item.
		if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", ReadTexture("textures", skin + "-Emission.png", true));
		if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.white * (skin == "Legendary" ? 2f : 1.55f));
		material.EnableKeyword("_EMISSION");
		EssenceArt art = new EssenceArt { Mesh = mesh, Material = material };
		artLog.LogInfo("Essence material for " + skin + ": " + material.shader.name + ".");
		EssenceArtCache.Add(skin, art);
		return art;
	}

	/// <summary>
	/// Reads a PNG into a new texture, throwing if missing or undecodable. Icons, without mipmaps,
	/// become non-readable during loading; model textures stay readable so Compress can work on the
	/// CPU copy, then Apply uploads them and releases it.
	/// </summary>
	static Texture2D ReadTexture(string folder, string file, bool mipmaps)
	{
		Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps) { name = file, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
		if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(essenceArtPath, folder, file)), !mipmaps)) throw new InvalidDataException("Cannot load texture: " + file);
		if (mipmaps) { texture.Compress(false); texture.Apply(false, true); }
		return texture;
	}

	/// <summary>
	/// Builds the pools from the embedded UniqueItems.tsv, resolves the game members the patches
	/// need and installs the patches; a failed check throws before the Harmony instance exists,
	/// leaving the game unpatched.
	/// </summary>
	void Awake()
	{
		using (var reader = new StreamReader(typeof(UniqueGearCycle).Assembly.GetManifestResourceStream("UniqueItems.tsv")))
		{
			// Skips the header row.
			reader.ReadLine();
			var rows = new List<string[]>(); string line;
			// Column 0 is the biome and column 1 the prefab. These two are dropped here and
			// re-added only through the Legendary pool, so EssenceByItem.Add below does not hit a
			// duplicate key.
			while ((line = reader.ReadLine()) != null) { var columns = line.Split('\t'); if (columns[1] != "Absolcalibur" && columns[1] != "CultivationGuide") rows.Add(columns); }
			gear = new HashSet<string>(rows.Select(row => row[1]), StringComparer.Ordinal);
			pools = rows.GroupBy(row => row[0]).ToDictionary(group => group.Key, group => group.Select(row => row[1]).ToArray());
			// gear and rows both at 102 means no prefab repeats in the table; eight keys confirm
			// the biome count.
			if (gear.Count != 102 || rows.Count != 102 || pools.Count != 8) throw new InvalidDataException("Expected 102 WildWeapons prefabs across eight ULC biomes.");
			// Legendary is the only pool containing the two names filtered out above.
			pools.Add("Legendary", new[] { "Absolcalibur", "CultivationGuide", "UniqueWeapons_Katana003", "UniqueWeapons_DeathSentence", "UniqueWeapons_Yongrin", "UniqueWeapons_Boundary" });
			// A prefab listed in two pools would make Add throw.
			foreach (KeyValuePair<string, string[]> pool in pools) foreach (string item in pool.Value) EssenceByItem.Add(item, EssencePrefix + pool.Key);
			// The restored Absolcalibur is in no pool but still counts as Legendary gear.
			EssenceByItem.Add("AbsolcaliburRestored", EssencePrefix + "Legendary");
			Type incinerator = AccessTools.Inner(typeof(Incinerator), "IncineratorConversion");
			attemptCraft = AccessTools.DeclaredMethod(incinerator, "AttemptCraft", new[] { typeof(Inventory), typeof(List<ItemDrop>) });
			conversionResult = AccessTools.Field(incinerator, "m_result");
			upgrader = AccessTools.Field(typeof(CraftingStation), "m_upgrader");
			MethodInfo resolveOutput = AccessTools.DeclaredMethod(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) });
			MethodInfo doCrafting = AccessTools.DeclaredMethod(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) });
			if (attemptCraft == null || conversionResult == null || upgrader == null || doCrafting == null || resolveOutput == null) throw new MissingMemberException("Unique Gear Cycle requires the tested Valheim crafting API.");
			Harmony harmony = new Harmony(Id);
			harmony.Patch(resolveOutput, prefix: Patch(nameof(ResolveOutput)), postfix: Patch(nameof(ObserveAddedUpgrade)));
			// The finalizer runs even when DoCrafting throws or BeginCraft skips it, so the
			// watched upgrade is settled and the pending order cleared.
			harmony.Patch(doCrafting, prefix: Patch(nameof(BeginCraft)), finalizer: Patch(nameof(EndCraft)));
			harmony.Patch(AccessTools.DeclaredMethod(typeof(InventoryGui), "UpdateRecipeList", new[] { typeof(List<Recipe>) }), prefix: Patch(nameof(FilterRestorationUpgrade)));
			// Keep the visible cost of the Legendary 4->5 upgrade at 3.
			harmony.Patch(AccessTools.DeclaredMethod(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount), new[] { typeof(int) }), postfix: new HarmonyMethod(typeof(UniqueGearCycle), nameof(ExactLegendaryUpgradeCost)) { priority = Priority.Last });
			harmony.Patch(attemptCraft, prefix: Patch(nameof(BeginConversion)), postfix: Patch(nameof(FinishConversion)));
			InstallSockets(harmony); InstallEssenceVisuals(harmony);
			Logger.LogInfo("Loaded 102 WildWeapons items and eight biome pools.");
		}
	}
	static HarmonyMethod Patch(string name) => new HarmonyMethod(typeof(UniqueGearCycle), name);

	/// <summary>
	/// On the upgrade side (InCraftTab false) hides the restoration recipe by swapping in a
	/// filtered copy; the caller's list is never changed in place.
	/// </summary>
	static void FilterRestorationUpgrade(InventoryGui __instance, ref List<Recipe> __0)
	{
		if (__0 == null || (bool)InCraftTab.Invoke(__instance, null)) return;
		if (__0.Exists(recipe => recipe != null && recipe.name == RestorationRecipe)) __0 = __0.FindAll(recipe => recipe == null || recipe.name != RestorationRecipe);
	}
	/// <summary>
	/// Forces 3 only for quality argument 4 with result 4, the Legendary essence, and a requirement
	/// object belonging to one of four named recipes; matching by reference leaves that essence's
	/// amount in other recipes alone.
	/// </summary>
	static void ExactLegendaryUpgradeCost(Piece.Requirement __instance, int __0, ref int __result)
	{
		if (__0 != 4 || __result != 4 || __instance.m_resItem == null || __instance.m_resItem.gameObject.name != EssencePrefix + "Legendary" || ObjectDB.instance == null) return;
		foreach (Recipe recipe in ObjectDB.instance.m_recipes)
		{
			if (recipe == null || (recipe.name != "ULC_AbsolcaliburRestoredUpgrade" && recipe.name != "ULC_UniqueWeapons_YongrinUpgrade" && recipe.name != "ULC_UniqueWeapons_BoundaryUpgrade" && recipe.name != "ULC_UniqueWeapons_DeathSentenceUpgrade")) continue;
			if (Array.Exists(recipe.m_resources, resource => resource == __instance)) { __result = 3; return; }
		}
	}

	/// <summary>
	/// DoCrafting prefix; false cancels the craft. For cycle gear upgrades it lets the gemcutter
	/// through, blocks Absolcalibur, the restoration recipe, quality 4 or more and stations with
	/// the upgrader flag, and otherwise starts an UpgradeWatch. Forge orders are verified and their
	/// pool item picked in advance.
	/// </summary>
	static bool BeginCraft(Player __0, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem)
	{
		ItemDrop output = ___m_craftRecipe?.m_item;
		if (output == null) return true;
		string targetPrefab = output.gameObject.name;
		CraftingStation station = __0.GetCurrentCraftingStation();
		if (EssenceByItem.ContainsKey(targetPrefab) && ___m_craftUpgradeItem != null)
		{
			if (IsSocketStation(station)) return true;
			if (targetPrefab == "Absolcalibur" || ___m_craftRecipe.name == RestorationRecipe) return false;
			if (___m_craftUpgradeItem.m_quality >= 4 || (station != null && (bool)upgrader.GetValue(station))) return false;
			WatchUpgrade(__0, ___m_craftUpgradeItem, targetPrefab);
		}
		if (!targetPrefab.StartsWith(OrderPrefix, StringComparison.Ordinal)) return true;
		string essence = targetPrefab.Substring(OrderPrefix.Length);
		Piece.Requirement[] recipe = ___m_craftRecipe.m_resources;
		string[] pool;
		// An order runs only as a fresh forge craft of one item from a single requirement: its own
		// essence, 2 for Legendary, 3 otherwise. Example: ULC_Reforge_Plains needs exactly three
		// ULC_Essence_Plains; any mismatch cancels.
		if (___m_craftUpgradeItem != null || station == null || station.m_name != "$piece_forge" || ___m_craftRecipe.m_amount != 1 || recipe.Length != 1 || recipe[0].m_resItem == null || recipe[0].m_resItem.gameObject.name != EssencePrefix + essence || recipe[0].m_amount != (essence == "Legendary" ? 2 : 3) || !pools.TryGetValue(essence, out pool) || ObjectDB.instance == null) return false;
		// Legendary drops entries missing from ObjectDB or lacking ItemDrop; a biome pool with any
		// missing prefab cancels instead.
		if (essence == "Legendary") pool = pool.Where(item => ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() != null).ToArray();
		else if (!pool.All(item => ObjectDB.instance.GetItemPrefab(item) != null)) return false;
		if (pool.Length == 0) return false;
		// The int overload of Random.Range excludes the upper bound, so each index 0..Length-1 is
		// equally likely.
		current = new CraftOutput { Inventory = __0.GetInventory(), Order = targetPrefab, Prefab = pool[UnityEngine.Random.Range(0, pool.Length)] };
		return true;
	}
	static void EndCraft() { RecordUpgrade(); current = null; }

	/// <summary>
	/// AddItem prefix. An order name becomes the chosen prefab only when it matches the pending
	/// order for this inventory with both following integers equal to 1; otherwise the add is
	/// skipped, so an order item never enters an inventory. Clearing current makes the order
	/// single-use.
	/// </summary>
	static bool ResolveOutput(Inventory __instance, ref string __0, int __1, int __2)
	{
		if (!(__0?.StartsWith(OrderPrefix, StringComparison.Ordinal) ?? false)) return true;
		if (current == null || !ReferenceEquals(current.Inventory, __instance) || current.Order != __0 || __1 != 1 || __2 != 1) return false;
		__0 = current.Prefab;
		current = null;
		return true;
	}

	/// <summary>
	/// Before an incinerator conversion into an essence, lists inventory items of that essence's
	/// pool with a nonzero Spent so FinishConversion can refund those consumed; skipped during
	/// repeats so refunds count once.
	/// </summary>
	static void BeginConversion(object __instance, Inventory __0, out List<ItemDrop.ItemData> __state)
	{
		__state = null;
		if (repeating) return;
		ItemDrop result = (ItemDrop)conversionResult.GetValue(__instance);
		if (result == null || !result.gameObject.name.StartsWith(EssencePrefix, StringComparison.Ordinal)) return;
		string essence = result.gameObject.name;
		__state = __0.GetAllItems().Where(item => Spent(item) > 0 && EssenceByItem.TryGetValue(PrefabName(item), out string originalEssence) && originalEssence == essence).ToList();
	}

	static void FinishConversion(object __instance, Inventory __0, List<ItemDrop> __1, ref int __result, List<ItemDrop.ItemData> __state)
	{
		if (repeating || __result <= 0) return;
		ItemDrop result = (ItemDrop)conversionResult.GetValue(__instance);
		if (result == null || !result.gameObject.name.StartsWith(EssencePrefix, StringComparison.Ordinal) || !pools.TryGetValue(result.gameObject.name.Substring(EssencePrefix.Length), out string[] pool)) return;
		repeating = true;
		// A successful conversion is followed by up to pool size minus one more, stopping at the
		// first that yields nothing; e.g. a 13-item pool allows 13 in one press.
		try { for (int attempts = pool.Length - 1; attempts > 0; attempts--) { int next = (int)attemptCraft.Invoke(__instance, new object[] { __0, __1 }); if (next <= 0) break; __result += next; } }
		finally { repeating = false; }
		if (__state == null) return;
		// An item captured before but absent now was consumed; e.g. Spent 2 adds two more results.
		foreach (ItemDrop.ItemData item in __state.Where(item => !__0.ContainsItem(item))) { int amount = Spent(item); for (int index = 0; index < amount; index++) __1.Add(result); __result += amount; }
	}


	/// <summary>
	/// Empty for a null item or one without a drop prefab, so lookups simply miss.
	/// </summary>
	static string PrefabName(ItemDrop.ItemData item) => item?.m_dropPrefab == null ? "" : item.m_dropPrefab.name;
	/// <summary>
	/// Missing or unparsable data counts as 0; e.g. "9" reads as 6 and "-2" as 0.
	/// </summary>
	static int Spent(ItemDrop.ItemData item) => item.m_customData.TryGetValue(EssenceSpent, out string raw) && int.TryParse(raw, out int value) ? Math.Max(0, Math.Min(6, value)) : 0;

	/// <summary>
	/// Upgrade snapshot: target quality, essence display name and its count before crafting,
	/// earlier Spent total; ObserveAddedUpgrade fills Result.
	/// </summary>
	sealed class UpgradeWatch { internal Inventory Inventory; internal ItemDrop.ItemData Result; internal string Prefab, ResourceName; internal int Quality, Before, PreviouslySpent; }
	[ThreadStatic] static UpgradeWatch upgrade;
	/// <summary>
	/// The caller has already checked the prefab is a key; an essence missing from ObjectDB leaves
	/// the upgrade untracked.
	/// </summary>
	static void WatchUpgrade(Player player, ItemDrop.ItemData item, string prefab)
	{
		ItemDrop essence = ObjectDB.instance?.GetItemPrefab(EssenceByItem[prefab])?.GetComponent<ItemDrop>(); if (essence == null) return;
		Inventory inventory = player.GetInventory(); string name = essence.m_itemData.m_shared.m_name;
		upgrade = new UpgradeWatch { Inventory = inventory, Prefab = prefab, Quality = item.m_quality + 1, ResourceName = name, Before = inventory.CountItems(name, -1, true), PreviouslySpent = Spent(item) };
	}
	/// <summary>
	/// AddItem postfix capturing the item created for the watched upgrade, matched by inventory,
	/// prefab and target quality.
	/// </summary>
	static void ObserveAddedUpgrade(Inventory __instance, string __0, int __2, ItemDrop.ItemData __result)
	{
		if (upgrade != null && ReferenceEquals(upgrade.Inventory, __instance) && upgrade.Prefab == __0 && upgrade.Quality == __2) upgrade.Result = __result;
	}
	/// <summary>
	/// Consumed essences count only when they equal target quality minus one; e.g. reaching quality
	/// 3 must use exactly 2, turning Spent 1 into 3. Other differences add nothing; totals cap at
	/// 6, and nothing is written without an observed result.
	/// </summary>
	static void RecordUpgrade()
	{
		UpgradeWatch completed = upgrade; upgrade = null; if (completed?.Result == null) return;
		int spent = completed.Before - completed.Inventory.CountItems(completed.ResourceName, -1, true);
		int total = completed.PreviouslySpent + (spent == completed.Quality - 1 ? spent : 0);
		if (total > 0) completed.Result.m_customData[EssenceSpent] = Math.Min(6, total).ToString();
	}

	/// <summary>
	/// Runs only with Jewelcrafting loaded; a missing member throws inside the try and is logged,
	/// leaving sockets unpatched.
	/// </summary>
	void InstallSockets(Harmony harmony)
	{
		if (!Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.jewelcrafting")) return;
		try
		{
			Type gemStones = AccessTools.TypeByName("Jewelcrafting.GemStones");
			MethodInfo sacrifice = AccessTools.DeclaredMethod(AccessTools.Inner(gemStones, "AddSocketToItem"), "Prefix", new[] { typeof(InventoryGui) });
			MethodInfo canAddMoreSockets = AccessTools.DeclaredMethod(gemStones, "CanAddMoreSockets", new[] { typeof(ItemDrop.ItemData) });
			Type socketable = AccessTools.TypeByName("Jewelcrafting.Socketable");
			gemcuttersTable = AccessTools.Field(AccessTools.TypeByName("Jewelcrafting.BuildingPiecesSetup"), "gemcuttersTable");
			// One exact reference identifies the item to break during a real socket operation.
			socketRecipeTarget = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
			socketList = AccessTools.Field(socketable, "socketedGems");
			itemData = AccessTools.DeclaredMethod(AccessTools.TypeByName("ItemDataManager.ItemExtensions"), "Data", new[] { typeof(ItemDrop.ItemData) });
			// Builds Get<Socketable> on the type Data returns, so socketed gems can be read from
			// an item.
			getSocketable = itemData?.ReturnType.GetMethods().SingleOrDefault(method => method.Name == "Get" && method.IsGenericMethodDefinition && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(string))?.MakeGenericMethod(socketable);
			if (canAddMoreSockets == null || sacrifice == null || socketList == null || getSocketable == null || socketRecipeTarget == null || gemcuttersTable == null) throw new MissingMemberException("Jewelcrafting socket API");
			harmony.Patch(canAddMoreSockets, postfix: Patch(nameof(LimitSockets)));
			harmony.Patch(sacrifice, prefix: Patch(nameof(BeforeSocket)), postfix: Patch(nameof(AfterSocket)));
			Logger.LogInfo("Jewelcrafting socket limits and break refunds enabled.");
		}
		catch (Exception exception) { Logger.LogWarning("Jewelcrafting integration unavailable: " + exception.Message); }
	}
	/// <summary>
	/// Matches the station's prefab name against Jewelcrafting's gemcutter prefab; false while that
	/// field is unresolved.
	/// </summary>
	static bool IsSocketStation(CraftingStation station) => station != null && gemcuttersTable?.GetValue(null) is GameObject cutter && Utils.GetPrefabName(station.gameObject) == cutter.name;
	/// <summary>
	/// AbsolcaliburExpired never accepts a socket and non-cycle items have no limit; cycle gear
	/// allows 2 gems, Legendary 1, with no socket data counting as 0.
	/// </summary>
	static bool WithinSocketLimit(ItemDrop.ItemData item) { string prefab = PrefabName(item); if (prefab == "AbsolcaliburExpired" || !EssenceByItem.TryGetValue(prefab, out string essence)) return prefab != "AbsolcaliburExpired"; object data = itemData.Invoke(null, new object[] { item }); object socketed = getSocketable.Invoke(data, new object[] { "" }); return (socketed == null ? 0 : ((System.Collections.IList)socketList.GetValue(socketed)).Count) < (essence == EssencePrefix + "Legendary" ? 1 : 2); }
	/// <summary>
	/// Can only turn true into false, keeping Jewelcrafting's own refusals.
	/// </summary>
	static void LimitSockets(ItemDrop.ItemData __0, ref bool __result) { if (__result) __result = WithinSocketLimit(__0); }
	/// <summary>
	/// Prefix on Jewelcrafting's own prefix. At the gemcutter it refuses over-limit items by
	/// skipping it with a false result, and remembers held cycle gear for AfterSocket.
	/// </summary>
	static bool BeforeSocket(InventoryGui __0, out ItemDrop.ItemData __state, ref bool __result) { __state = null; Player player = Player.m_localPlayer; if (player == null || !IsSocketStation(player.GetCurrentCraftingStation()) || socketRecipeTarget.GetValue(__0) is not ItemDrop.ItemData item) return true; if (!WithinSocketLimit(item)) { __result = false; return false; } if (EssenceByItem.ContainsKey(PrefabName(item)) && player.GetInventory().ContainsItem(item)) __state = item; return true; }
	/// <summary>
	/// A remembered item gone after socketing was destroyed: Absolcalibur returns one
	/// AbsolcaliburExpired, other gear 1 plus Spent of its essence, e.g. Spent 3 returns four.
	/// Refunds that do not fit drop above the player.
	/// </summary>
	static void AfterSocket(ItemDrop.ItemData __state, bool __runOriginal) { Player player = Player.m_localPlayer; if (!__runOriginal || __state == null || player == null || player.GetInventory().ContainsItem(__state)) return; string original = PrefabName(__state), refundPrefab = original == "Absolcalibur" ? "AbsolcaliburExpired" : EssenceByItem[original]; int amount = original == "Absolcalibur" ? 1 : 1 + Spent(__state); var refund = ObjectDB.instance?.GetItemPrefab(refundPrefab); if (refund == null) return; Inventory inventory = player.GetInventory(); for (int i = 0; i < amount; i++) if (!inventory.AddItem(refund, 1)) ItemDrop.DropItem(refund.GetComponent<ItemDrop>().m_itemData, 1, player.transform.position + Vector3.up, Quaternion.identity); }
}
