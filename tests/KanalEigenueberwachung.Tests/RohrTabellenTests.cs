/*
 * Checks how RohrTabellen maps material text to a pipe table and reads outer diameters and SN rows
 * from it.
 */
using KanalEigenueberwachung.Data;
using Xunit;

namespace KanalEigenueberwachung.Tests;

public class RohrTabellenTests
{
    /// <summary>
    /// Matching ignores case and surrounding spaces, SB Robust resolves to Robust rather than
    /// Stahlbeton, and an unknown material gives Keine.
    /// </summary>
    [Theory]
    [InlineData("SB Robust", RohrTabellen.TabellenTyp.Robust)]
    [InlineData("PVC-U", RohrTabellen.TabellenTyp.PvcU)]
    [InlineData(" sb ", RohrTabellen.TabellenTyp.Stahlbeton)]
    [InlineData("PP", RohrTabellen.TabellenTyp.PP)]
    [InlineData("KG", RohrTabellen.TabellenTyp.Kg)]
    [InlineData("Guss", RohrTabellen.TabellenTyp.Keine)]
    public void FindeTabelle_RecognisesTheMaterial(string werkstoff, RohrTabellen.TabellenTyp erwartet)
    {
        Assert.Equal(erwartet, RohrTabellen.FindeTabelle(werkstoff));
    }

    [Fact]
    public void FindeDa_TakesConcreteFromTheTable_AndPlasticDnAsItIs()
    {
        // Concrete DN 300 is looked up as 444, plastic DN comes back unchanged, and concrete DN
        // 350 or KG DN 630 gives null.
        Assert.Equal(444, RohrTabellen.FindeDa(RohrTabellen.TabellenTyp.Stahlbeton, 300));
        Assert.Equal(315, RohrTabellen.FindeDa(RohrTabellen.TabellenTyp.PP, 315));
        Assert.Null(RohrTabellen.FindeDa(RohrTabellen.TabellenTyp.Stahlbeton, 350));
        Assert.Null(RohrTabellen.FindeDa(RohrTabellen.TabellenTyp.Kg, 630));
    }

    [Fact]
    public void SnZeilen_LeaveOutClassesWithoutValue()
    {
        Assert.DoesNotContain(RohrTabellen.PP, z => z.Dn == 630 && z.Klasse == "SN 8");
        Assert.Contains(RohrTabellen.PP, z => z.Dn == 630 && z.Klasse == "SN 10" && z.Innen == 586.8);
        // Nine DN sizes times four classes, less the empty cell at DN 630 SN 8, leaves 35 rows.
        Assert.Equal(9 * 4 - 1, RohrTabellen.PP.Length);
    }
}
