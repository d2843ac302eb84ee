/*
 * Burns two swamp pieces and one plains piece in the obliterator's inventory and counts the
 * essence that comes out. Only the second swamp piece carries a recorded spend.
 */
using Xunit;

public class BurnTests
{
	static Inventory Oven => World.Obliterator.m_inventory;

	static int Burn(string spent)
	{
		Game.Reset();
		Oven.GetAllItems().Clear();
		Game.Give("UniqueWeapons_Swamp01", inventory: Oven);
		Game.Give("UniqueWeapons_Swamp02", spent: spent, inventory: Oven);
		Game.Give("UniqueWeapons_Plains01", inventory: Oven);
		World.Obliterator.Incinerate();
		Assert.Equal(1, Game.Count("ULC_Essence_Plains", Oven));
		Assert.Equal(Oven.GetAllItems().Count, Game.Count("ULC_Essence_Swamp", Oven) + 1);
		return Game.Count("ULC_Essence_Swamp", Oven);
	}

	[Fact]
	public void ObliteratorTurnsTrackedGearIntoItsEssenceWithTheSpendOnUpgrades() => Assert.Equal(5, Burn("3"));

	/// <summary>
	/// A spend that is not a number counts as none, so 1 + 1 = 2. A spend of 9 is held to 6, so 1 +
	/// 1 + 6 = 8.
	/// </summary>
	[Theory]
	[InlineData("three", 2)]
	[InlineData("9", 8)]
	public void RecordedSpendRefundsOnlyANumberAndAtMostSix(string spent, int essences) => Assert.Equal(essences, Burn(spent));
}
