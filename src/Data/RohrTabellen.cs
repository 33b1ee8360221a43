/*
 * Holds fixed pipe dimension tables for each material and turns a free-text material name into one
 * of them, then a nominal width into an outer diameter. FindeTabelle maps the text to a
 * TabellenTyp, FindeDa looks up that type's table by exact Dn, and IstKunststoff marks the three
 * tables built from stiffness-class rows. BuildSnZeilen flattens those plastic tables once, when
 * the type is initialized, from raw tuples that have one column per class.
 */
namespace KanalEigenueberwachung.Data;

/// <summary>
/// Row with only a nominal width and an outer diameter, used for the Robust table.
/// </summary>
public record EinfachZeile(int Dn, double Da);

/// <summary>
/// Stahlbeton-Glockenmuffenrohr: Außen-Ø Da, Wandstärke S, Muffen-Außen-Ø (mm),
/// Baulänge L (m), Muffentiefe T2 (mm), Gesamtlänge (m), Gewicht (kg/m).
/// </summary>
public record StahlbetonZeile(int Dn, double Da, double S, double MuffeDa, double L, double T2, double Gesamtlaenge, double Gewicht);

/// <summary>
/// One flattened plastic-pipe row: a nominal width, a class label such as "SN 10", and the value
/// taken from that class's raw tuple column.
/// </summary>
public record SnZeile(int Dn, string Klasse, double Innen);

/// <summary>
/// Tabellen für Stahlbeton, Beton Robust sowie die Kunststoff-Rohrarten
/// mit ihren Reihen SN 8/10/12/16.
/// </summary>
public static class RohrTabellen
{
    /// <summary>
    /// FindeDa matches this table on exact Dn only: DN 400 yields Da 550, while DN 450 yields null.
    /// </summary>
    public static readonly StahlbetonZeile[] Stahlbeton =
    {
        new(300, 444, 72, 560, 3, 80, 3.08, 200),
        new(400, 550, 75, 676, 3, 85, 3.085, 285),
        new(500, 660, 80, 800, 3, 90, 3.09, 350),
        new(600, 770, 85, 920, 3, 90, 3.09, 460),
        new(700, 880, 90, 1010, 3, 100, 3.1, 550),
        new(800, 990, 95, 1140, 3, 100, 3.1, 730),
        new(900, 1110, 105, 1280, 3, 100, 3.1, 840),
        new(1000, 1240, 120, 1430, 3, 100, 3.1, 1050),
        new(1200, 1460, 130, 1640, 3, 100, 3.1, 1470)
    };

    /// <summary>
    /// Uses the same exact-match lookup as Stahlbeton: DN 600 gives 850, and any width not listed
    /// gives null.
    /// </summary>
    public static readonly EinfachZeile[] Robust =
    {
        new(300, 520),
        new(400, 620),
        new(500, 730),
        new(600, 850),
        new(700, 970)
    };

    /// <summary>
    /// Außendurchmesser je Steifigkeitsklasse — Blöcke SN 8/10/12/16.
    /// </summary>
    private static readonly (int Dn, double Sn8, double Sn10, double Sn12, double Sn16)[] PpRaw =
    {
        (110, 103.6, 102.4, 101.4, 100),
        (125, 117.6, 116.4, 115.2, 113.6),
        (160, 150.6, 149.0, 147.6, 145.4),
        (200, 188.2, 186.2, 184.4, 181.8),
        (250, 235.4, 232.8, 230.6, 227.2),
        (315, 296.6, 293.4, 290.6, 286.2),
        (400, 376.6, 372.6, 369.0, 363.6),
        (500, 470.6, 465.6, 461.2, 454.4),
        (630, 0, 586.8, 581.2, 572.6)
    };

    /// <summary>
    /// Static initializers run in text order, so each raw array has to be declared above the field
    /// built from it; otherwise BuildSnZeilen would get null and throw on its foreach. The zero SN
    /// 8 entry for DN 630 is dropped, so PP has no SN 8 row for that width.
    /// </summary>
    public static readonly SnZeile[] PP = BuildSnZeilen(PpRaw);

    private static readonly (int Dn, double Sn8, double Sn10, double Sn12, double Sn16)[] PvcURaw =
    {
        (110, 103.6, 102.6, 103.0, 101.8),
        (125, 117.6, 116.6, 117.0, 115.8),
        (160, 150.6, 149.4, 149.8, 148.2),
        (200, 188.2, 186.8, 187.2, 185.2),
        (250, 235.4, 233.4, 234.0, 231.6),
        (315, 296.6, 294.2, 294.8, 291.8),
        (400, 376.6, 373.6, 374.4, 370.4),
        (500, 470.6, 467.0, 468.0, 463.0),
        (630, 593.2, 588.4, 589.6, 583.4),
        (800, 753.2, 747.2, 748.8, 740.8)
    };

    public static readonly SnZeile[] PvcU = BuildSnZeilen(PvcURaw);

    private static readonly (int Dn, double Sn8, double Sn10, double Sn12, double Sn16)[] KgRaw =
    {
        (110, 103.6, 103.2, 102.8, 102.2),
        (125, 117.6, 117.2, 116.8, 116.0),
        (160, 150.6, 150.2, 149.6, 148.6),
        (200, 188.2, 187.6, 186.8, 185.6),
        (250, 235.4, 234.6, 233.4, 232.0),
        (315, 296.6, 295.6, 294.2, 292.2),
        (400, 376.6, 375.4, 373.6, 371.2),
        (500, 470.6, 469.4, 467.0, 464.0)
    };

    public static readonly SnZeile[] Kg = BuildSnZeilen(KgRaw);

    /// <summary>
    /// Emits all SN 8 rows first, then SN 10, SN 12 and SN 16, each block in raw row order, so the
    /// result is grouped by class rather than by width. A column value of zero or below counts as
    /// absent and is skipped, so the 9 PP tuples with one zero give 35 rows.
    /// </summary>
    private static SnZeile[] BuildSnZeilen((int Dn, double Sn8, double Sn10, double Sn12, double Sn16)[] raw)
    {
        var list = new System.Collections.Generic.List<SnZeile>();
        foreach (var t in raw)
        {
            if (t.Sn8 > 0) list.Add(new SnZeile(t.Dn, "SN 8", t.Sn8));
        }
        foreach (var t in raw)
        {
            if (t.Sn10 > 0) list.Add(new SnZeile(t.Dn, "SN 10", t.Sn10));
        }
        foreach (var t in raw)
        {
            if (t.Sn12 > 0) list.Add(new SnZeile(t.Dn, "SN 12", t.Sn12));
        }
        foreach (var t in raw)
        {
            if (t.Sn16 > 0) list.Add(new SnZeile(t.Dn, "SN 16", t.Sn16));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Each suggestion resolves through FindeTabelle to a different table: "SB" to Stahlbeton, "SB
    /// Robust" to Robust, "PP" to PP, "PVC-U" to PvcU and "KG" to Kg.
    /// </summary>
    public static readonly string[] WerkstoffVorschlaege =
    {
        "SB", "SB Robust", "PP", "PVC-U", "KG"
    };

    public static readonly string[] KoernungsGroessen =
    {
        "0/2", "0/5", "0/16", "0/20", "0/32", "0/45", "0/56", "0/100", "0/150",
        "8/16", "8/32", "16/32", "50/150"
    };

    /// <summary>
    /// Keine is returned for an unrecognised material, and FindeDa answers it with null.
    /// </summary>
    public enum TabellenTyp { Keine, Stahlbeton, Robust, PP, PvcU, Kg }

    public static TabellenTyp FindeTabelle(string? werkstoff)
    {
        // Null becomes empty text and ends in Keine; upper-casing makes the match
        // case-insensitive, and the substring tests also accept extra text around the material
        // code.
        var v = (werkstoff ?? "").Trim().ToUpperInvariant();
        // The order of these tests matters: "SB ROBUST" also contains "SB", so Robust has to be
        // tested before Stahlbeton.
        if (v.Contains("ROBUST")) return TabellenTyp.Robust;
        if (v.Contains("PVC")) return TabellenTyp.PvcU;
        if (v.Contains("KG")) return TabellenTyp.Kg;
        if (v.Contains("PP")) return TabellenTyp.PP;
        if (v.Contains("SB")) return TabellenTyp.Stahlbeton;
        return TabellenTyp.Keine;
    }

    /// <summary>
    /// Sucht den Außendurchmesser mit exakter Nennweiten-Übereinstimmung.
    /// </summary>
    public static double? FindeDa(TabellenTyp typ, int dn)
    {
        switch (typ)
        {
            case TabellenTyp.Stahlbeton:
            {
                // Array.Find returns null for a record type when no row matches, and r?.Da passes
                // that on as a null result.
                var r = Array.Find(Stahlbeton, z => z.Dn == dn);
                return r?.Da;
            }
            case TabellenTyp.Robust:
            {
                var r = Array.Find(Robust, z => z.Dn == dn);
                return r?.Da;
            }
            case TabellenTyp.PP:
            {
                // For plastic types the code only checks that the width appears in some class row,
                // and returns dn itself as the diameter. For example, PP with 630 returns 630 even
                // though SN 8 has no row for that width.
                var r = Array.Exists(PP, z => z.Dn == dn);
                return r ? dn : null;
            }
            case TabellenTyp.PvcU:
            {
                var r = Array.Exists(PvcU, z => z.Dn == dn);
                return r ? dn : null;
            }
            case TabellenTyp.Kg:
            {
                var r = Array.Exists(Kg, z => z.Dn == dn);
                return r ? dn : null;
            }
            default: return null;
        }
    }

    /// <summary>
    /// True exactly for the three tables that BuildSnZeilen builds.
    /// </summary>
    public static bool IstKunststoff(TabellenTyp typ) =>
        typ is TabellenTyp.PP or TabellenTyp.PvcU or TabellenTyp.Kg;
}
