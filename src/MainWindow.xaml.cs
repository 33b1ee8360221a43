/*
 * Main window of a WPF form that records sewer sections one at a time, keeps them in an in-memory
 * list and exports the list as one PDF. Each form state is captured by SammleAktuelleDaten into a
 * HaltungData and written back by LadeHaltungInFormular. The save, back and next handlers share
 * _haltungen, _pruefIndex and _inArbeitHaltung to switch between normal entry and a review mode
 * that steps through saved sections. Typing a pipe material selects a reference table that can
 * fill the diameters. Every diameter or level change refreshes the cover-depth and trench-width
 * preview computed by BerechnungsService.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KanalEigenueberwachung.Data;
using KanalEigenueberwachung.Models;
using KanalEigenueberwachung.Services;
using Microsoft.Win32;

namespace KanalEigenueberwachung;

public partial class MainWindow : Window
{
    /// <summary>
    /// Saved sections in entry order. Review mode overwrites entries in place by index, and the PDF
    /// export works on a copy of this list plus the current form.
    /// </summary>
    private readonly List<HaltungData> _haltungen = new();
    /// <summary>
    /// Section number shown for the form. It goes up by one per save, is reread from the loaded
    /// entry's Haltung text in review mode, and is used as Haltung when HaltungBox is blank.
    /// </summary>
    private int _aktuelleHaltungsNummer = 1;
    /// <summary>
    /// Table chosen from the material text; Keine hides the reference table and makes
    /// AutoBerechneDa do nothing.
    /// </summary>
    private RohrTabellen.TabellenTyp _aktuelleTabelle = RohrTabellen.TabellenTyp.Keine;
    /// <summary>
    /// Form contents stashed on the first step back from normal entry. They are restored once
    /// forward navigation passes the last saved entry, and PDF export uses them as the unsaved
    /// section.
    /// </summary>
    private HaltungData? _inArbeitHaltung;
    /// <summary>
    /// -1 means normal entry; any other value is the index in _haltungen of the saved section
    /// currently shown for review.
    /// </summary>
    private int _pruefIndex = -1;
    /// <summary>
    /// Tag of the chosen water type, or null for an empty tag; it is only used as a suffix of the
    /// PDF file name.
    /// </summary>
    private string? _gewaesserArt;

    private const string Entwickler = "Muster&Partner";
    /// <summary>
    /// Used both as the mailto target and in the clipboard fallback of SupportButton_Click.
    /// </summary>
    private const string SupportAdresse = "support@kanalsoftware.example";

    public MainWindow()
    {
        // Change handlers can already fire while the XAML loads, so several of them return early
        // when a control they touch is still null.
        InitializeComponent();

        WerkstoffBox.ItemsSource = RohrTabellen.WerkstoffVorschlaege;
        MatHauptKoernungBox.ItemsSource = RohrTabellen.KoernungsGroessen;
        MatSeitenKoernungBox.ItemsSource = RohrTabellen.KoernungsGroessen;
        // The counter starts at 1, so the first section defaults to number 1 until the user types
        // another.
        HaltungBox.Text = _aktuelleHaltungsNummer.ToString();
        AktualisiereGespeicherteListe();
        AktualisiereBerechnungsPreview();

        // Bisherige Firmenangabe aus der Aktivierung übernehmen (lässt sich überschreiben)
        var aktivierung = ActivationService.LoadLocalActivation();
        // Only a non-blank company name is copied, so a blank one leaves the box as the XAML set
        // it.
        if (aktivierung is not null && !string.IsNullOrWhiteSpace(aktivierung.CompanyName))
            FirmaBox.Text = aktivierung.CompanyName;

        ZeigeLizenzAmpel(aktivierung);

        VersionText.Text = $"Kanal Eigenüberwachung – Version {UpdateCheckService.GetCurrentVersion()} · Entwickler: {Entwickler} · {SupportAdresse}";
        // Started without awaiting so the window opens at once; any update prompt appears later on
        // the UI thread.
        _ = PruefeAufUpdateAsync();
    }

    /// <summary>Lizenz-Ampel neben dem Lizenztext: grün, gelb oder rot je nach Lizenzstatus.</summary>
    private void ZeigeLizenzAmpel(ActivationRecord? aktivierung)
    {
        var status = ActivationService.GetLizenzStatus(aktivierung);
        // Gruen and Gelb get their own brushes; every other value, including unforeseen ones,
        // falls to the red brush.
        LizenzPunkt.Fill = status.Ampel switch
        {
            LizenzAmpel.Gruen => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)),
            LizenzAmpel.Gelb => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)),
            _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38))
        };
        // A green status shows only a short label, other states show the status text itself; the
        // tooltip always has the full text plus the expiry.
        LizenzText.Text = status.Ampel == LizenzAmpel.Gruen ? "Lizenz" : status.Text;
        LizenzText.ToolTip = $"{status.Text} (gültig bis {ActivationService.AblaufdatumText(aktivierung)})";
    }

    /// <summary>Prüft, ob eine neuere Version vorliegt, und bietet ggf. das Herunterladen an.</summary>
    private async Task PruefeAufUpdateAsync()
    {
        var info = await UpdateCheckService.CheckForUpdateAsync();
        // No result or a result without a version means there is nothing to offer, so the check
        // ends silently.
        if (info?.Version is null) return;

        // Release notes are appended after a blank line only when they contain text.
        var hinweis = string.IsNullOrWhiteSpace(info.Notes) ? "" : $"\n\n{info.Notes}";
        var antwort = MessageBox.Show(
            $"Eine neue Version ist verfügbar: {info.Version} (aktuell installiert: {UpdateCheckService.GetCurrentVersion()}).{hinweis}\n\nJetzt herunterladen?",
            "Update verfügbar", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (antwort != MessageBoxResult.Yes) return;

        // The wait cursor overrides the whole application during the download and is reset before
        // the result is checked.
        Mouse.OverrideCursor = Cursors.Wait;
        var vorherigerVersionstext = VersionText.Text;
        VersionText.Text = "Update wird heruntergeladen …";
        var ergebnis = await UpdateCheckService.DownloadAndInstallUpdateAsync(info);
        Mouse.OverrideCursor = null;

        if (!ergebnis.Success)
        {
            // Puts back the version line that was replaced by the download message.
            VersionText.Text = vorherigerVersionstext;
            MessageBox.Show(ergebnis.ErrorMessage!, "Update fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // On success the application closes without further prompt, so sections kept only in
        // _haltungen are lost.
        Application.Current.Shutdown();
    }

    private void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        var version = UpdateCheckService.GetCurrentVersion();
        var betreff = $"Kanal Eigenüberwachung – Supportanfrage (Version {version})";
        // The two empty lines leave room for the user's text above the marked block of technical
        // data.
        var body = new System.Text.StringBuilder();
        body.AppendLine("Bitte beschreiben Sie hier Ihre Frage oder das Problem:");
        body.AppendLine();
        body.AppendLine();
        body.AppendLine("-- Bitte stehen lassen, das hilft bei der Bearbeitung --");
        body.AppendLine($"Version    : {version}");
        body.AppendLine($"Windows    : {Environment.OSVersion.VersionString}");
        var aktivierung = ActivationService.LoadLocalActivation();
        body.AppendLine($"Lizenz     : {(aktivierung is null ? "nicht aktiviert" : aktivierung.CompanyName)}");
        body.AppendLine($"Bauvorhaben: {BauvorhabenBox.Text}");
        var text = body.ToString();

        try
        {
            // Subject and body are escaped with Uri.EscapeDataString so spaces, line breaks and
            // umlauts survive in the mailto URI. UseShellExecute hands the URI to the registered
            // mail handler instead of starting it as a program.
            Process.Start(new ProcessStartInfo($"mailto:{SupportAdresse}?subject={Uri.EscapeDataString(betreff)}&body={Uri.EscapeDataString(text)}") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Clipboard errors are swallowed so the message box below still appears and names the
            // support address.
            try { Clipboard.SetText($"An: {SupportAdresse}\r\nBetreff: {betreff}\r\n\r\n{text}"); } catch { }
            MessageBox.Show(
                $"Es ließ sich kein Mailprogramm öffnen ({ex.Message}).\n\n" +
                $"Bitte schreiben Sie an {SupportAdresse} – Betreff und technische Angaben " +
                $"liegen in der Zwischenablage.",
                "Kanal Eigenüberwachung – Support", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // ============================================================
    // Events
    // ============================================================

    private void FirmaBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Live-Vorschau im Titel
        Title = string.IsNullOrWhiteSpace(FirmaBox.Text)
            ? "Kanal Eigenüberwachung"
            : $"Kanal Eigenüberwachung — {FirmaBox.Text}";
    }

    private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so both unchecked and indeterminate choose the light
        // theme.
        var isDarkChecked = ThemeToggleButton.IsChecked == true;
        var source = isDarkChecked ? "Themes/DarkTheme.xaml" : "Themes/LightTheme.xaml";

        var newDict = new ResourceDictionary { Source = new Uri(source, UriKind.Relative) };
        // Clearing drops every merged application dictionary, so after a switch the selected theme
        // is the only merged one.
        Application.Current.Resources.MergedDictionaries.Clear();
        Application.Current.Resources.MergedDictionaries.Add(newDict);
    }

    private void GewaesserArtBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GewaesserArtBox is null) return;
        var tag = GetComboTag(GewaesserArtBox);
        // An empty tag becomes null so the PDF file name gets no suffix.
        _gewaesserArt = string.IsNullOrEmpty(tag) ? null : tag;
    }

    private void WerkstoffBox_TextChanged(object sender, TextChangedEventArgs e) => PruefeRohrwerkstoff();

    private void PruefeRohrwerkstoff()
    {
        // Runs on every keystroke, so the table and its panel follow the material text live.
        var txt = WerkstoffBox.Text ?? "";
        _aktuelleTabelle = RohrTabellen.FindeTabelle(txt);

        if (_aktuelleTabelle == RohrTabellen.TabellenTyp.Keine)
        {
            RefTablePanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            RefTablePanel.Visibility = Visibility.Visible;
            RefTableTitle.Text = TitelFuer(_aktuelleTabelle);
            RefTableGrid.ItemsSource = BuildRows(_aktuelleTabelle);
            // Plastic tables carry the inside diameter in the fourth column; the concrete table
            // carries wall thickness there.
            RefTableSpalte4.Header = RohrTabellen.IstKunststoff(_aktuelleTabelle) ? "Innen Ø di (mm)" : "Wandstärke (mm)";
        }

        // Re-runs the outside-diameter lookup because a new table can give a different value for
        // the same DN.
        AutoBerechneDa();
    }

    /// <summary>
    /// Heading above the reference grid; Keine or any unlisted type gives an empty title.
    /// </summary>
    private static string TitelFuer(RohrTabellen.TabellenTyp typ) => typ switch
    {
        RohrTabellen.TabellenTyp.Stahlbeton => "Stahlbetonrohre — Glockenmuffenrohre DIN EN 1916 und DIN V 1201, Typ 2, Druckfestigkeitsklasse C 40/50",
        RohrTabellen.TabellenTyp.Robust => "SB \"Robust\" — ROBUST®-Rohrsystem",
        RohrTabellen.TabellenTyp.PP => "PP — Wavin Acaro PP (SN 8 / SN 10 / SN 12 / SN 16), DN/OD = Außendurchmesser",
        RohrTabellen.TabellenTyp.PvcU => "PVC-U — Funke Gruppe HS-Kanalrohrsystem (SN 8 / SN 10 / SN 12 / SN 16), DN/OD = Außendurchmesser",
        RohrTabellen.TabellenTyp.Kg => "KG — Ostendorf Kunststoffe KG 2000 (SN 8 / SN 10 / SN 12 / SN 16), DN/OD = Außendurchmesser",
        _ => ""
    };

    /// <summary>
    /// Builds grid rows for one table; Keine gives an empty list. Plastic nominal sizes are outside
    /// diameters, so Dn is copied into Da and the fourth column holds the inside diameter,
    /// formatted invariantly with one decimal. Concrete rows take Da from the table and show wall
    /// thickness; Robust rows have no wall value and show a dash.
    /// </summary>
    private static List<RefRow> BuildRows(RohrTabellen.TabellenTyp typ)
    {
        var rows = new List<RefRow>();
        switch (typ)
        {
            case RohrTabellen.TabellenTyp.Stahlbeton:
                foreach (var z in RohrTabellen.Stahlbeton)
                    rows.Add(new RefRow { System = "SB", Dn = z.Dn, Da = z.Da, WandstaerkeText = z.S.ToString(), Info = $"Baulänge {z.L:0.00} m · Gewicht {z.Gewicht} kg/m · Muffentiefe {z.T2} mm" });
                break;
            case RohrTabellen.TabellenTyp.Robust:
                foreach (var z in RohrTabellen.Robust)
                    rows.Add(new RefRow { System = "SB \"Robust\"", Dn = z.Dn, Da = z.Da, WandstaerkeText = "–" });
                break;
            case RohrTabellen.TabellenTyp.PP:
                foreach (var z in RohrTabellen.PP)
                    rows.Add(new RefRow { System = "PP", Klasse = z.Klasse, Dn = z.Dn, Da = z.Dn, WandstaerkeText = z.Innen.ToString("0.0", CultureInfo.InvariantCulture) });
                break;
            case RohrTabellen.TabellenTyp.PvcU:
                foreach (var z in RohrTabellen.PvcU)
                    rows.Add(new RefRow { System = "PVC-U", Klasse = z.Klasse, Dn = z.Dn, Da = z.Dn, WandstaerkeText = z.Innen.ToString("0.0", CultureInfo.InvariantCulture) });
                break;
            case RohrTabellen.TabellenTyp.Kg:
                foreach (var z in RohrTabellen.Kg)
                    rows.Add(new RefRow { System = "KG", Klasse = z.Klasse, Dn = z.Dn, Da = z.Dn, WandstaerkeText = z.Innen.ToString("0.0", CultureInfo.InvariantCulture) });
                break;
        }
        return rows;
    }

    /// <summary>
    /// Fills the diameter boxes from the chosen reference row. For plastic the row's DN goes to the
    /// outside box and the fourth column to the inside box; for concrete the DN goes to the inside
    /// box and the table Da to the outside box.
    /// </summary>
    private void RefTableGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RefTableGrid.SelectedItem is RefRow row)
        {
            if (RohrTabellen.IstKunststoff(_aktuelleTabelle))
            {
                DaAussenBox.Text = row.Dn.ToString(CultureInfo.InvariantCulture);
                DnInnenBox.Text = row.WandstaerkeText;
            }
            else
            {
                // DnInnenBox is written before DaAussenBox, so the row's outside diameter is the
                // final value even if a text change recomputes it.
                DnInnenBox.Text = row.Dn.ToString(CultureInfo.InvariantCulture);
                DaAussenBox.Text = row.DaText;
            }
        }
    }

    private void DnInnenBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        AutoBerechneDa();
        AktualisiereBerechnungsPreview();
    }

    private void AutoBerechneDa()
    {
        if (_aktuelleTabelle == RohrTabellen.TabellenTyp.Keine) return;
        // Only whole-number DN parse, so "300" triggers a lookup while "176.6" copied from a
        // plastic row leaves the outside box unchanged.
        if (!int.TryParse(DnInnenBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dn)) return;

        var da = RohrTabellen.FindeDa(_aktuelleTabelle, dn);
        // A null lookup result keeps whatever the user typed. The format drops a zero fraction:
        // 360.0 gives "360.0", then "360.", then "360", while 355.5 stays "355.5".
        if (da is not null)
            DaAussenBox.Text = da.Value.ToString("0.0", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }

    private void MatHauptTypBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MatHauptKoernungBox is null) return;
        // The grain size can only be picked once a material type with a tag is chosen.
        var hasSelection = !string.IsNullOrEmpty(GetComboTag(MatHauptTypBox));
        MatHauptKoernungBox.IsEnabled = hasSelection;
        // Clearing the grain size keeps an orphan value from reaching SammleAktuelleDaten, which
        // then stores "".
        if (!hasSelection) MatHauptKoernungBox.SelectedItem = null;
    }

    private void MatSeitenTypBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MatSeitenKoernungBox is null) return;
        var hasSelection = !string.IsNullOrEmpty(GetComboTag(MatSeitenTypBox));
        MatSeitenKoernungBox.IsEnabled = hasSelection;
        if (!hasSelection) MatSeitenKoernungBox.SelectedItem = null;
    }

    private void BerechnungsRelevant_TextChanged(object sender, TextChangedEventArgs e) => AktualisiereBerechnungsPreview();

    private void AktualisiereBerechnungsPreview()
    {
        // Guard for change events raised while the XAML is still loading and the preview blocks
        // are not yet assigned.
        if (UeberdeckungPreview is null || AushubPreview is null) return;

        // Temporary record holding only the fields the calculation methods read; nothing is saved
        // here.
        var vorhanden = new HaltungData
        {
            KdVon = KdVonBox.Text, KsVon = KsVonBox.Text,
            KdBis = KdBisBox.Text, KsBis = KsBisBox.Text,
            DaAussen = DaAussenBox.Text, DnInnen = DnInnenBox.Text,
            HaltungslaengeM = HaltungslaengeBox.Text
        };

        // Cover depth needs both shafts' levels and the outside diameter to parse; the parsed
        // numbers are discarded and only their validity counts.
        var kotenOk = BerechnungsService.TryParseDouble(KdVonBox.Text, out _)
                   && BerechnungsService.TryParseDouble(KsVonBox.Text, out _)
                   && BerechnungsService.TryParseDouble(KdBisBox.Text, out _)
                   && BerechnungsService.TryParseDouble(KsBisBox.Text, out _)
                   && BerechnungsService.TryParseDouble(DaAussenBox.Text, out _);
        if (kotenOk)
        {
            var (min, max) = BerechnungsService.Ueberdeckungshoehe(vorhanden);
            UeberdeckungPreview.Text =
                $"min. {BerechnungsService.FormatM2(min)} / max. {BerechnungsService.FormatM2(max)} m";
        }
        else
        {
            UeberdeckungPreview.Text = "— wird automatisch aus den Schachtwerten ermittelt";
        }

        // Trench width and bedding need only the two diameters.
        var rohrOk = BerechnungsService.TryParseDouble(DaAussenBox.Text, out _)
                   && BerechnungsService.TryParseDouble(DnInnenBox.Text, out _);
        if (rohrOk)
        {
            var breite = BerechnungsService.Aushubbreite(vorhanden);
            var oben = BerechnungsService.BettungObenB(vorhanden);
            var unten = BerechnungsService.BettungUntenA(vorhanden);
            AushubPreview.Text = $"{BerechnungsService.FormatM2(breite)} m " +
                $"(Bettung: ob. {BerechnungsService.FormatMm0(oben)} mm / unt. {BerechnungsService.FormatMm0(unten)} mm)";
        }
        else
        {
            AushubPreview.Text = "— werden automatisch berechnet";
        }
    }

    // ============================================================
    // Combobox-Hilfsfunktionen
    // ============================================================

    private static string GetComboTag(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    private static void SetComboByTag(ComboBox box, string tag)
    {
        // Items without a tag match an empty or null tag. If no item matches, the first item is
        // selected, which also serves as the default.
        foreach (var raw in box.Items)
            if (raw is ComboBoxItem item && (item.Tag as string ?? "") == (tag ?? ""))
            {
                box.SelectedItem = item;
                return;
            }
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Snapshot of every form field as strings and combo tags, with no validation. Grain sizes are
    /// read as the selected string, or "" when none is chosen.
    /// </summary>
    private HaltungData SammleAktuelleDaten() => new()
    {
        Bauvorhaben = BauvorhabenBox.Text,
        Haltung = string.IsNullOrWhiteSpace(HaltungBox.Text) ? _aktuelleHaltungsNummer.ToString() : HaltungBox.Text,
        SchachtVon = SchachtVonBox.Text,
        KdVon = KdVonBox.Text,
        KsVon = KsVonBox.Text,
        SchachtBis = SchachtBisBox.Text,
        KdBis = KdBisBox.Text,
        KsBis = KsBisBox.Text,
        Werkstoff = WerkstoffBox.Text,
        DnInnen = DnInnenBox.Text,
        DaAussen = DaAussenBox.Text,
        StatikStandard = GetComboTag(StatikStandardBox),
        HaltungslaengeM = HaltungslaengeBox.Text,
        GwStand = GwStandBox.Text,
        DickeC = DickeCBox.Text,
        Auflagerwinkel = GetComboTag(AuflagerwinkelBox),
        MatHauptTyp = GetComboTag(MatHauptTypBox),
        MatHauptKoernung = (MatHauptKoernungBox.SelectedItem as string) ?? "",
        MatSeitenTyp = GetComboTag(MatSeitenTypBox),
        MatSeitenKoernung = (MatSeitenKoernungBox.SelectedItem as string) ?? "",
        BedingungA = GetComboTag(BedingungABox),
        BedingungB = GetComboTag(BedingungBBox),
        HauptTyp = GetComboTag(HauptTypBox),
        HauptWert = HauptWertBox.Text,
        LeitungTyp = GetComboTag(LeitungTypBox),
        LeitungWert = LeitungWertBox.Text,
        SohleTyp = GetComboTag(SohleTypBox),
        SohleWert = SohleWertBox.Text
    };

    /// <summary>
    /// Writes a stored section back into the form. Each grain size is set after its type combo,
    /// because a type change can clear the grain box. The water type is not part of the record and
    /// stays as it is.
    /// </summary>
    private void LadeHaltungInFormular(HaltungData d)
    {
        BauvorhabenBox.Text = d.Bauvorhaben;
        HaltungBox.Text = d.Haltung;
        SchachtVonBox.Text = d.SchachtVon;
        KdVonBox.Text = d.KdVon;
        KsVonBox.Text = d.KsVon;
        SchachtBisBox.Text = d.SchachtBis;
        KdBisBox.Text = d.KdBis;
        KsBisBox.Text = d.KsBis;
        WerkstoffBox.Text = d.Werkstoff;
        DnInnenBox.Text = d.DnInnen;
        DaAussenBox.Text = d.DaAussen;
        SetComboByTag(StatikStandardBox, d.StatikStandard);
        HaltungslaengeBox.Text = d.HaltungslaengeM;
        GwStandBox.Text = d.GwStand;
        DickeCBox.Text = d.DickeC;
        SetComboByTag(AuflagerwinkelBox, d.Auflagerwinkel);
        SetComboByTag(MatHauptTypBox, d.MatHauptTyp);
        MatHauptKoernungBox.SelectedItem = d.MatHauptKoernung;
        SetComboByTag(MatSeitenTypBox, d.MatSeitenTyp);
        MatSeitenKoernungBox.SelectedItem = d.MatSeitenKoernung;
        SetComboByTag(BedingungABox, d.BedingungA);
        SetComboByTag(BedingungBBox, d.BedingungB);
        SetComboByTag(HauptTypBox, d.HauptTyp);
        HauptWertBox.Text = d.HauptWert;
        SetComboByTag(LeitungTypBox, d.LeitungTyp);
        LeitungWertBox.Text = d.LeitungWert;
        SetComboByTag(SohleTypBox, d.SohleTyp);
        SohleWertBox.Text = d.SohleWert;

        // Called explicitly because TextChanged does not fire when the material text is unchanged.
        // Its lookup can replace the loaded outside diameter with the table value when the DN is a
        // whole number found in the table.
        PruefeRohrwerkstoff();
        AktualisiereBerechnungsPreview();
    }

    /// <summary>
    /// Prepares the form after a save. The end shaft's name and levels become the new start, and
    /// only end values and length are cleared; material, diameters and bedding carry over. After
    /// saving section 3 ending at shaft S4, the form shows section 4 starting at S4.
    /// </summary>
    private void LeereFormularFuerNaechsteHaltung()
    {
        // Nachfolgende Haltung übernimmt Zielschacht → Startschacht
        SchachtVonBox.Text = SchachtBisBox.Text;
        KdVonBox.Text = KdBisBox.Text;
        KsVonBox.Text = KsBisBox.Text;

        SchachtBisBox.Text = "";
        KdBisBox.Text = "";
        KsBisBox.Text = "";
        HaltungslaengeBox.Text = "";

        _aktuelleHaltungsNummer++;
        HaltungsCounterText.Text = $"Haltung {_aktuelleHaltungsNummer}";
        HaltungBox.Text = _aktuelleHaltungsNummer.ToString();
    }

    private void AktualisiereGespeicherteListe()
    {
        // Display strings are rebuilt from scratch, so list position i always matches
        // _haltungen[i].
        GespeicherteHaltungenList.ItemsSource = _haltungen
            .Select(h => $"Haltung {h.Haltung}: {h.SchachtVon} → {h.SchachtBis}")
            .ToList();
        KeineHaltungenHint.Visibility = _haltungen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// In review mode it writes the shown edits back and moves forward, restoring the stashed form
    /// after the last entry. In normal mode it appends the form to the list and prepares the next
    /// section.
    /// </summary>
    private void NaechsterSchachtButton_Click(object sender, RoutedEventArgs e)
    {
        var aktuell = SammleAktuelleDaten();

        // Modus "Protokoll prüfen" (geladen → zurückgeschaltet)
        if (_pruefIndex >= 0)
        {
            _haltungen[_pruefIndex] = aktuell;
            // With three saved sections and the review at index 1, two clicks save indexes 1 and
            // 2; the index then reaches 3, the count, and the stashed form returns.
            _pruefIndex++;

            if (_pruefIndex < _haltungen.Count)
            {
                LadeHaltungInFormular(_haltungen[_pruefIndex]);
                // A Haltung text that is not a whole number falls back to the position plus one.
                _aktuelleHaltungsNummer = int.TryParse(_haltungen[_pruefIndex].Haltung, out var nr) ? nr : _pruefIndex + 1;
                HaltungsCounterText.Text = $"Haltung {_aktuelleHaltungsNummer} (Kontrolle)";
            }
            else if (_inArbeitHaltung is not null)
            {
                LadeHaltungInFormular(_inArbeitHaltung);
                _aktuelleHaltungsNummer = int.TryParse(_inArbeitHaltung.Haltung, out var nr) ? nr : _aktuelleHaltungsNummer;
                HaltungsCounterText.Text = $"Haltung {_aktuelleHaltungsNummer}";
                _inArbeitHaltung = null;
                // Review ends here, so the next click saves normally again.
                _pruefIndex = -1;
            }
            else
            {
                _pruefIndex = -1;
                LeereFormularFuerNaechsteHaltung();
            }

            AktualisiereGespeicherteListe();
            return;
        }

        // Normalmodus: Haltung sichern, neue Eingabe starten
        _haltungen.Add(aktuell);
        AktualisiereGespeicherteListe();

        MessageBox.Show($"Haltung {aktuell.Haltung} erfolgreich gesichert.", "Kanal Eigenüberwachung", MessageBoxButton.OK, MessageBoxImage.Information);
        LeereFormularFuerNaechsteHaltung();
    }

    /// <summary>
    /// Steps one saved section back. From normal entry it stashes the form and shows the last saved
    /// section. In review it first writes the shown edits back, then moves one step back.
    /// </summary>
    private void ZurueckButton_Click(object sender, RoutedEventArgs e)
    {
        if (_pruefIndex < 0)
        {
            if (_haltungen.Count == 0)
            {
                MessageBox.Show("Keine vorherige Haltung zum Zurückschalten vorhanden.", "Kanal Eigenüberwachung", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _inArbeitHaltung = SammleAktuelleDaten();
            // The count was checked above, so this index is at least 0.
            _pruefIndex = _haltungen.Count - 1;
        }
        else
        {
            _haltungen[_pruefIndex] = SammleAktuelleDaten();
            // The edits at index 0 are already saved, so the warning only stops the step back.
            if (_pruefIndex == 0)
            {
                MessageBox.Show("Keine vorherige Haltung zum Zurückschalten vorhanden.", "Kanal Eigenüberwachung", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _pruefIndex--;
        }

        LadeHaltungInFormular(_haltungen[_pruefIndex]);
        // Same numbering fallback as in forward navigation: a non-numeric Haltung becomes position
        // plus one.
        _aktuelleHaltungsNummer = int.TryParse(_haltungen[_pruefIndex].Haltung, out var nr) ? nr : _pruefIndex + 1;
        HaltungsCounterText.Text = $"Haltung {_aktuelleHaltungsNummer} (Kontrolle)";
        AktualisiereGespeicherteListe();
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        var res = MessageBox.Show(
            "Alle Eingaben und gesicherten Haltungen dieses Protokolls werden verworfen.\n\nWirklich neu beginnen?",
            "Zurücksetzen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (res != MessageBoxResult.Yes) return;

        // Clears all saved sections and leaves both navigation modes. The company box and the
        // theme are left unchanged.
        _haltungen.Clear();
        _pruefIndex = -1;
        _inArbeitHaltung = null;
        _gewaesserArt = null;
        _aktuelleHaltungsNummer = 1;

        BauvorhabenBox.Text = "";
        HaltungBox.Text = "1";
        SchachtVonBox.Text = ""; KdVonBox.Text = ""; KsVonBox.Text = "";
        SchachtBisBox.Text = ""; KdBisBox.Text = ""; KsBisBox.Text = "";
        WerkstoffBox.Text = ""; DnInnenBox.Text = ""; DaAussenBox.Text = "";
        HaltungslaengeBox.Text = ""; GwStandBox.Text = ""; DickeCBox.Text = "";
        // The first entry of each combo box is the reset state, the same default SetComboByTag
        // uses.
        AuflagerwinkelBox.SelectedIndex = 0;
        HauptWertBox.Text = ""; LeitungWertBox.Text = ""; SohleWertBox.Text = "";

        StatikStandardBox.SelectedIndex = 0;
        MatHauptTypBox.SelectedIndex = 0;
        MatSeitenTypBox.SelectedIndex = 0;
        BedingungABox.SelectedIndex = 0;
        BedingungBBox.SelectedIndex = 0;
        HauptTypBox.SelectedIndex = 0;
        LeitungTypBox.SelectedIndex = 0;
        SohleTypBox.SelectedIndex = 0;
        GewaesserArtBox.SelectedIndex = 0;

        HaltungsCounterText.Text = "Haltung 1";
        AktualisiereGespeicherteListe();
        // Hides the reference table, since the material text is now empty, and resets both
        // previews to their placeholder texts.
        PruefeRohrwerkstoff();
        AktualisiereBerechnungsPreview();
    }

    private void DokumentErstellenButton_Click(object sender, RoutedEventArgs e)
    {
        var aktuell = SammleAktuelleDaten();
        // In review mode the form shows a saved section: its edits are written back, and the
        // unsaved form kept at the first step back is the one that may be appended.
        if (_pruefIndex >= 0)
        {
            _haltungen[_pruefIndex] = aktuell;
            aktuell = _inArbeitHaltung ?? aktuell;
            AktualisiereGespeicherteListe();
        }
        // A copy, so the section appended for export is not stored in _haltungen.
        var alle = new List<HaltungData>(_haltungen);
        // The form is appended unless the last saved entry has the same start shaft. Last saved at
        // S3 with the form at S4 adds the form; equal or both empty start shafts do not.
        if (alle.Count == 0 || alle[^1].SchachtVon != aktuell.SchachtVon)
            alle.Add(aktuell);

        // Export stops when no entry has a project name or a start shaft.
        if (alle.Count == 0 || alle.All(h => string.IsNullOrWhiteSpace(h.Bauvorhaben) && string.IsNullOrWhiteSpace(h.SchachtVon)))
        {
            MessageBox.Show("Es sind noch keine Haltungsdaten erfasst.", "Kanal Eigenüberwachung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var bau = alle[0].Bauvorhaben;
        // The first entry's project name becomes the file name, e.g. "Neubau A/B" gives "Neubau
        // A_B". The water type tag and the date as year-month-day follow, each after an
        // underscore.
        var dateinameBasis = string.IsNullOrWhiteSpace(bau) ? "Sammelprotokoll_Eigenueberwachung" : SanitizeDateiname(bau);
        // Gewässerart und Datum im Dateinamen ergänzen
        var artZusatz = string.IsNullOrWhiteSpace(_gewaesserArt) ? "" : $"_{_gewaesserArt}";
        var datum = DateTime.Now.ToString("yyyy-MM-dd");

        var dlg = new SaveFileDialog
        {
            FileName = $"{dateinameBasis}{artZusatz}_{datum}.pdf",
            Filter = "PDF-Datei (*.pdf)|*.pdf",
            DefaultExt = ".pdf"
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // The company name comes from the box, not from the activation. Exceptions from
            // creating the PDF or opening it end in the error message below.
            PdfService.ErstellePdf(alle, dlg.FileName, FirmaBox.Text);

            var antwort = MessageBox.Show(
                $"PDF wurde erstellt:\n{dlg.FileName}\n\nJetzt öffnen?",
                "Kanal Eigenüberwachung", MessageBoxButton.YesNo, MessageBoxImage.Information);

            if (antwort == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("PDF konnte nicht erstellt werden:\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Every character the file system forbids becomes an underscore, and outer whitespace is
    /// trimmed. A name made only of forbidden characters becomes underscores, not empty.
    /// </summary>
    private static string SanitizeDateiname(string name)
    {
        var ungueltig = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => ungueltig.Contains(c) ? '_' : c).ToArray()).Trim();
    }
}
