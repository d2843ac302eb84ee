/*
 * Checks Jewelcrafting sockets at the gemcutter. Each Socket call crafts the item's ULC upgrade
 * recipe there and adds one gem. Break sets breakChance to 1 for one call. Tracked gear stops at
 * two gems and legendary gear at one, while other items keep their own limit. A broken item gives
 * its essence back, and what does not fit drops above the player.
 */
using System.Linq;
using ItemDataManager;
using Jewelcrafting;
using Xunit;

public class SocketTests
{
	static int Gems(ItemDrop.ItemData item) => item.Data().Get<Socketable>()?.socketedGems.Count ?? 0;
	static void Socket(ItemDrop.ItemData item) => World.Gui.Craft(Game.Recipe("ULC_" + item.m_dropPrefab.name + "Upgrade"), item);

	static void Break(ItemDrop.ItemData item)
	{
		BuildingPiecesSetup.breakChance = 1;
		try { Socket(item); }
		finally { BuildingPiecesSetup.breakChance = 0; }
	}

	[Fact]
	public void TrackedGearTakesTwoGemsAndLegendaryGearOne()
	{
		Game.Reset(World.Gemcutter);
		ItemDrop.ItemData gear = Game.Give("UniqueWeapons_Swamp01"), legendary = Game.Give("UniqueWeapons_Yongrin");
		for (int attempt = 0; attempt < 3; attempt++) { Socket(gear); Socket(legendary); }
		Assert.Equal((2, 1), (Gems(gear), Gems(legendary)));
	}

	[Fact]
	public void BrokenGearGivesItsEssenceBack()
	{
		Game.Reset(World.Gemcutter);
		// A swamp piece with a recorded spend of 2 returns 1 + 2 = 3 essences. Absolcalibur
		// returns AbsolcaliburExpired.
		Break(Game.Give("UniqueWeapons_Swamp01", spent: "2"));
		Break(Game.Give("Absolcalibur"));
		Assert.Equal(new[] { "ULC_Essence_Swamp", "ULC_Essence_Swamp", "ULC_Essence_Swamp", "AbsolcaliburExpired" }, Game.Held());
	}

	[Fact]
	public void UntrackedItemsKeepTheirLimitAndExpiredTakesNone()
	{
		Game.Reset(World.Gemcutter);
		ItemDrop.ItemData untracked = Game.Give("ULC_Essence_Swamp");
		for (int attempt = 0; attempt < 3; attempt++) Socket(untracked);
		Assert.Equal(3, Gems(untracked));
		Assert.False(GemStones.CanAddMoreSockets(Game.Give("AbsolcaliburExpired")));
	}

	[Fact]
	public void SurvivingItemRefundsNothingAndARefundThatDoesNotFitDropsAboveThePlayer()
	{
		Game.Reset(World.Gemcutter);
		ItemDrop.ItemData gear = Game.Give("UniqueWeapons_Swamp01", spent: "2");
		Socket(gear);
		Assert.Equal(new[] { "UniqueWeapons_Swamp01" }, Game.Held());
		// Fills the bag until Give returns null. After the break, 1 of the 3 essences fits in the
		// bag and 2 drop at y = 1.
		while (Game.Give("UniqueWeapons_Plains01") != null) { }
		ItemDrop.Dropped.Clear();
		Break(gear);
		Assert.Equal(1, Game.Count("ULC_Essence_Swamp"));
		Assert.Equal(2, ItemDrop.Dropped.Count(drop => drop.m_itemData.m_dropPrefab.name == "ULC_Essence_Swamp" && drop.transform.position.y == 1));
	}
}
