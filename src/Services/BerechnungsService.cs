/*
 * Parses text input in either comma or dot decimal notation and derives sewer-section values from
 * a HaltungData record: cover depth at both ends, excavation width, bedding values and gradient.
 * Unparseable fields count as 0, so the results never throw on bad input but can come out as 0 or
 * negative.
 */
using System.Globalization;
using KanalEigenueberwachung.Models;

namespace KanalEigenueberwachung.Services;

public static class BerechnungsService
{
    public static double ParseDouble(string? s)
    {
        // Empty or unparseable input yields 0 instead of an error; TryParseDouble exists for
        // callers that need to tell these cases apart.
        if (string.IsNullOrWhiteSpace(s)) return 0;
        // Only a single decimal separator works: "1,5" gives 1.5, but "1.234,5" becomes "1.234.5"
        // and yields 0.
        s = s.Trim().Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    public static bool TryParseDouble(string? s, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim().Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public static (double tiefer, double hoeher) Ueberdeckungshoehe(HaltungData h)
    {
        var kdVon = ParseDouble(h.KdVon);
        var ksVon = ParseDouble(h.KsVon);
        var kdBis = ParseDouble(h.KdBis);
        var ksBis = ParseDouble(h.KsBis);
        var daM = ParseDouble(h.DaAussen) / 1000.0;

        // Example: KdVon 105.20, KsVon 103.00 and DaAussen 400 mm give 105.20 − 103.00 − 0.40 =
        // 1.80 m.
        var a = kdVon - ksVon - daM;
        var b = kdBis - ksBis - daM;

        return (Math.Min(a, b), Math.Max(a, b));
    }

    // Aushubbreite = da + Arbeitsraumzuschlag (gestuft nach innerem DN).
    // Bettung: B = 0,15 × da (gerundet), A = 0,15 × da auf 10 aufgerundet.
    public static double Aushubbreite(HaltungData h)
    {
        // Example: DnInnen 500 and DaAussen 560 give 0.56 + 0.7 = 1.26 m.
        var dnM = ParseDouble(h.DnInnen) / 1000.0; // Innendurchmesser
        return ParseDouble(h.DaAussen) / 1000.0 + AushubZuschlag(dnM);
    }

    /// <summary>
    /// Steps are inclusive upper bounds in metres, so exactly 0.4 still returns 0.4.
    /// </summary>
    private static double AushubZuschlag(double dnM)
    {
        if (dnM <= 0.4) return 0.4;
        if (dnM <= 0.8) return 0.7;
        if (dnM <= 1.2) return 0.85;
        if (dnM <= 2.0) return 1.0;
        return 1.4;
    }

    /// <summary>
    /// Example: DaAussen 250 gives 37.5, which rounds to 38.
    /// </summary>
    public static double BettungObenB(HaltungData h)
        => Math.Round(ParseDouble(h.DaAussen) * 0.15, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Example: DaAussen 250 gives 37.5 / 10 = 3.75, whose ceiling times 10 gives 40.
    /// </summary>
    public static double BettungUntenA(HaltungData h)
        => Math.Ceiling(ParseDouble(h.DaAussen) * 0.15 / 10.0) * 10.0;

    public static double? Gefaelle(HaltungData h)
    {
        var ksVon = ParseDouble(h.KsVon);
        var ksBis = ParseDouble(h.KsBis);
        var laenge = ParseDouble(h.HaltungslaengeM);

        if (laenge == 0) return null;
        // Example: KsVon 100.00, KsBis 99.50 over 50 m gives −1.0 %; falling sections are
        // negative.
        return ((ksBis - ksVon) / laenge) * 100.0;
    }

    public static string TypLabel(string typ) => typ switch
    {
        "1" => "% Dpr",
        "2" => "Evd [MN/m²]",
        "3" => "Ev2 [MN/m²]",
        "4" => "N10 [-]",
        _ => ""
    };

    public static string FormatM2(double? wert) =>
        wert is null ? "" : wert.Value.ToString("0.00", CultureInfo.InvariantCulture);

    public static string FormatMm0(double wert) =>
        wert.ToString("0", CultureInfo.InvariantCulture);
}
