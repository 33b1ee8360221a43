/*
 * Plain data holders: HaltungData carries every input of one pipe section as text, and RefRow is
 * one display row of reference pipe dimensions.
 */
namespace KanalEigenueberwachung.Models;

public class HaltungData
{
    public string Bauvorhaben { get; set; } = "";
    public string Haltung { get; set; } = "";
    public string SchachtVon { get; set; } = "";
    public string KdVon { get; set; } = "";
    public string KsVon { get; set; } = "";
    public string SchachtBis { get; set; } = "";
    public string KdBis { get; set; } = "";
    public string KsBis { get; set; } = "";
    public string Werkstoff { get; set; } = "";
    public string DnInnen { get; set; } = "";
    public string DaAussen { get; set; } = "";
    public string StatikStandard { get; set; } = "";
    public string HaltungslaengeM { get; set; } = "";
    public string GwStand { get; set; } = "";
    public string DickeC { get; set; } = "";
    public string Auflagerwinkel { get; set; } = "";
    public string MatHauptTyp { get; set; } = "";
    public string MatHauptKoernung { get; set; } = "";
    public string MatSeitenTyp { get; set; } = "";
    public string MatSeitenKoernung { get; set; } = "";
    public string BedingungA { get; set; } = "";
    public string BedingungB { get; set; } = "";
    /// <summary>
    /// The three Typ fields start as "1", while every other field starts empty.
    /// </summary>
    public string HauptTyp { get; set; } = "1";
    public string HauptWert { get; set; } = "";
    public string LeitungTyp { get; set; } = "1";
    public string LeitungWert { get; set; } = "";
    public string SohleTyp { get; set; } = "1";
    public string SohleWert { get; set; } = "";

    /// <summary>
    /// MemberwiseClone makes a shallow copy. That is enough here because every property is an
    /// immutable string, so editing the clone leaves the original unchanged.
    /// </summary>
    public HaltungData Clone() => (HaltungData)MemberwiseClone();
}

public class RefRow
{
    public int Dn { get; set; }
    public double Da { get; set; }
    /// <summary>
    /// Always formatted with one decimal and a dot, whatever the UI culture: 103.6 gives "103.6"
    /// and 550 gives "550.0".
    /// </summary>
    public string DaText => Da.ToString("0.0", global::System.Globalization.CultureInfo.InvariantCulture);
    public string System { get; set; } = "";
    public string Klasse { get; set; } = "";
    public string WandstaerkeText { get; set; } = "";
    public string Info { get; set; } = "";
}
