/*
 * Checks BerechnungsService's trench figures on HaltungData whose numbers are strings with comma
 * decimals.
 */
using KanalEigenueberwachung.Models;
using KanalEigenueberwachung.Services;
using Xunit;

namespace KanalEigenueberwachung.Tests;

public class BerechnungsServiceTests
{
    [Fact]
    public void Ueberdeckungshoehe_ReadsCommaDecimals_AndOrdersTheEnds()
    {
        var h = new HaltungData { KdVon = "3,60", KsVon = "1,15", KdBis = "3,50", KsBis = "1,20", DaAussen = "315" };

        // The expected values equal ground minus sole minus the 0.315 m outer diameter: 3,50 −
        // 1,20 − 0,315 = 1,985 and 3,60 − 1,15 − 0,315 = 2,135, the lower returned first.
        var (tiefer, hoeher) = BerechnungsService.Ueberdeckungshoehe(h);

        Assert.Equal(1.985, tiefer, 6);
        Assert.Equal(2.135, hoeher, 6);
    }

    /// <summary>
    /// Each expected width is the 0.315 m outer diameter plus an allowance for the inner DN: 0.40,
    /// 0.70, 0.85, 1.00 and 1.40 m.
    /// </summary>
    [Theory]
    [InlineData("400", 0.715)]
    [InlineData("800", 1.015)]
    [InlineData("1200", 1.165)]
    [InlineData("2000", 1.315)]
    [InlineData("2100", 1.715)]
    public void Aushubbreite_AddsTheAllowanceOfTheInnerDnStep(string dn, double erwartet)
    {
        var h = new HaltungData { DnInnen = dn, DaAussen = "315" };

        Assert.Equal(erwartet, BerechnungsService.Aushubbreite(h), 6);
    }

    [Fact]
    public void Bettung_RoundsBAwayFromZero_AndRoundsAUpToTen()
    {
        var h = new HaltungData { DaAussen = "310" };

        Assert.Equal(47, BerechnungsService.BettungObenB(h));
        Assert.Equal(50, BerechnungsService.BettungUntenA(h));
    }

    [Fact]
    public void Gefaelle_IsPercent_AndNullWithoutLength()
    {
        var h = new HaltungData { KsVon = "1,00", KsBis = "1,05", HaltungslaengeM = "50" };
        // A rise of 0,05 m over 50 m is 0.1 percent; an empty length must yield null.
        Assert.Equal(0.1, BerechnungsService.Gefaelle(h)!.Value, 6);

        h.HaltungslaengeM = "";
        Assert.Null(BerechnungsService.Gefaelle(h));
    }
}
