/*
 * Checks the essence artwork that ItemUpdater.ApplyDefinition adds to an essence prefab from
 * ObjectDB: the icon, a mesh under attach, the old model's renderer and collider switched off, and
 * item-stand support. Applying twice must leave one mesh. A broken model file must be logged once
 * and leave the icon in place.
 */
using System;
using System.IO;
using BepInEx.Logging;
using RecipeManager;
using UnityEngine;
using Xunit;

public class ArtTests
{
	/// <summary>
	/// Returns the same prefab object that was changed, so later checks see its new children and
	/// components.
	/// </summary>
	static GameObject Apply(string essence)
	{
		GameObject prefab = ObjectDB.instance.GetItemPrefab(essence);
		ItemUpdater.ApplyDefinition(prefab, new ItemDefinition { Name = "$" + essence });
		return prefab;
	}

	static Transform Visual(GameObject prefab) => prefab.transform.Find("attach/ULC Essence Visual");

	[Fact]
	public void DefinitionGivesTheEssenceItsIconAndModel()
	{
		GameObject prefab = Apply("ULC_Essence_Swamp");
		Assert.Equal(64, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].texture.width);
		Assert.Equal(3, Visual(prefab).gameObject.GetComponent<MeshFilter>().sharedMesh.vertexCount);
		GameObject model = prefab.transform.Find("model").gameObject;
		Assert.False(model.GetComponent<MeshRenderer>().enabled || model.GetComponent<BoxCollider>().enabled);
		Vector3 size = prefab.GetComponent<BoxCollider>().size;
		Assert.Equal((.92f, .92f, 0f), (size.x, size.y, size.z));
	}

	[Fact]
	public void ItemStandTakesAnEssenceThatCarriesTheModel()
	{
		Game.Reset();
		Apply("ULC_Essence_Swamp");
		Assert.True(World.Stand.IsSupported(Game.Give("ULC_Essence_Swamp")));
		Assert.False(World.Stand.IsSupported(Game.Give("ULC_Essence_Mountain")));
	}

	[Fact]
	public void AshLandsGetsTheAshlandsArtOnce()
	{
		GameObject prefab = Apply("ULC_Essence_AshLands");
		Apply("ULC_Essence_AshLands");
		Assert.Equal("Ashlands Essence", Assert.Single(prefab.GetComponentsInChildren<MeshFilter>(true), filter => filter.sharedMesh != null).sharedMesh.name);
	}

	[Fact]
	public void BrokenModelIsLoggedOnceNeverRetriedAndTheIconStays()
	{
		string model = Path.Combine(AppContext.BaseDirectory, "EssenceVisuals", "models", "Ocean.json"), kept = File.ReadAllText(model);
		// Ten vertex numbers do not make whole triples. The file is put back in finally so that
		// later tests read the real model.
		File.WriteAllText(model, "{\"vertices\":[0,0,0,1,0,0,0,1,0,1],\"uv\":[0,0,1,0,0,1]}");
		GameObject prefab;
		try { prefab = Apply("ULC_Essence_Ocean"); }
		finally { File.WriteAllText(model, kept); }
		// A second apply must not retry or log again. The single matching log line below depends
		// on that.
		Apply("ULC_Essence_Ocean");
		Assert.Null(Visual(prefab));
		Assert.Single(ManualLogSource.Lines, line => line.Contains("Essence artwork skipped for Ocean"));
		Assert.Single(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons);
	}
}
