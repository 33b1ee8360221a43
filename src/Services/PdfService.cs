/*
 * Builds a PDF protocol with two A4 pages per HaltungData entry: page C is a table of installation
 * requirements and page D is a levelling-check sheet. ErstellePdf calls ZeichneSeiteC and then
 * ZeichneSeiteD for each entry and saves the file once at the end. Both page methods share the
 * static fonts, brushes and pen, and stamp a watermark letter. They lay out content top-down with
 * a running y coordinate in points, and put the signature lines and footer at fixed positions.
 * Calculated values come from BerechnungsService, and the Safe* wrappers turn failures there into
 * zeros. Tables go through DrawTabelle, which wraps cell text with WrapText and returns the y
 * below the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KanalEigenueberwachung.Models;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace KanalEigenueberwachung.Services;

public static class PdfService
{
    // A4 Hochformat (595 x 842 pt) — maßgebend für alle Zeichenoperationen
    private const double PageW   = 595;
    private const double PageH   = 842;
    private const double MarginL = 40;
    private const double MarginR = 40;
    /// <summary>
    /// 595 - 40 - 40 = 515. Every table on both pages uses column widths that add up to this value,
    /// and the footer rectangle uses it as its width.
    /// </summary>
    private const double ContentW = PageW - MarginL - MarginR;   // 515 pt

    // Schriftarten
    private static readonly XFont FontH1           = new("Arial", 17, XFontStyle.Bold);
    private static readonly XFont FontH1Sub        = new("Arial", 10, XFontStyle.Regular);
    private static readonly XFont FontH2           = new("Arial", 13, XFontStyle.Bold);
    private static readonly XFont FontLabel        = new("Arial",  9, XFontStyle.Regular);
    private static readonly XFont FontValue        = new("Arial",  9.5, XFontStyle.Bold);
    private static readonly XFont FontTableHeader  = new("Arial",  8.5, XFontStyle.Bold);
    private static readonly XFont FontTableCell    = new("Arial",  8.5, XFontStyle.Regular);
    private static readonly XFont FontTableCellBold = new("Arial", 8.5, XFontStyle.Bold);
    private static readonly XFont FontSmall        = new("Arial",  7.5, XFontStyle.Regular);
    private static readonly XFont FontWatermark    = new("Arial", 72, XFontStyle.Bold);
    private static readonly XFont FontFooter       = new("Arial",  8.5, XFontStyle.Bold);

    /// <summary>
    /// The colours are given as ARGB. Alpha 60 on the watermark brush makes the letter pale and
    /// see-through over the content.
    /// </summary>
    private static readonly XSolidBrush BrushBlack      = new(XColor.FromArgb(255, 17, 24, 39));
    private static readonly XSolidBrush BrushGray       = new(XColor.FromArgb(255, 107, 114, 128));
    private static readonly XSolidBrush BrushHeaderFill = new(XColor.FromArgb(255, 229, 231, 235));
    private static readonly XSolidBrush BrushWatermark  = new(XColor.FromArgb(60, 209, 213, 219));
    private static readonly XPen        PenBorder       = new(XColor.FromArgb(255, 0, 0, 0), 0.75);

    /// <summary>
    /// Throws before any document is created, so an empty list never produces a file. Protocol
    /// numbers start at 1 (C-1, D-1, and so on). The firma text only affects the footer line.
    /// </summary>
    public static void ErstellePdf(List<HaltungData> haltungen, string filePath, string firma = "")
    {
        if (haltungen.Count == 0)
            throw new InvalidOperationException("Keine Haltungsdaten vorhanden.");

        // Disposed when the method returns, which is after Save has written the file.
        using var document = new PdfDocument();
        document.Info.Title = "Sammelprotokoll_Eigenueberwachung";

        for (int i = 0; i < haltungen.Count; i++)
        {
            var h = haltungen[i];
            // Pro Haltung zwei Seiten: zuerst Leitfaden (C), dann Kontrollnivellement (D)
            ZeichneSeiteC(document, h, i + 1, firma);
            // The pages end up in the order C1, D1, C2, D2, and so on, because each entry adds its
            // two pages before the next entry starts.
            ZeichneSeiteD(document, h, i + 1, firma);
        }

        document.Save(filePath);
    }

    private static string GuetesicherungText(string firma)
    {
        // A null, empty or whitespace-only firma gives just the base text. Otherwise the name is
        // added after one space, so "X" gives "Gütesicherung Kanalbau X".
        return string.IsNullOrWhiteSpace(firma) ? "Gütesicherung Kanalbau" : $"Gütesicherung Kanalbau {firma}";
    }

    // -----------------------------------------------------------------------
    // Seite C — Einbaudokumentation (Mindestumfang der Eigenüberwachung)
    // -----------------------------------------------------------------------
    private static void ZeichneSeiteC(PdfDocument document, HaltungData h, int protokollIndex, string firma)
    {
        var page = document.AddPage();
        // Sets the page size in points so the PageW/PageH constants match the real page used for
        // all coordinates.
        page.Width  = XUnit.FromPoint(PageW);
        page.Height = XUnit.FromPoint(PageH);

        using var gfx = XGraphics.FromPdfPage(page);
        // y is the text baseline. The local functions below capture it: Zeile moves it forward,
        // but ZeichneLabelWert only reads it.
        double y = 40;
        double col1L = 40;
        double col2L = 320;

        // Wasserzeichen
        DrawWatermark(gfx, "C");

        // Überschrift
        gfx.DrawString("Leitfaden für die Eigenüberwachung AK",
            FontH1, BrushBlack, new XPoint(MarginL, y));
        y += 18;
        gfx.DrawString("Einbaubedingungen, Lastannahmen",
            FontH1Sub, BrushGray, new XPoint(MarginL, y));
        y += 20;

        gfx.DrawString("Einbaudokumentation (Mindestumfang der Eigenüberwachung)",
            FontH2, BrushBlack, new XPoint(MarginL, y));
        gfx.DrawLine(PenBorder,
            MarginL, y + 3,
            MarginL + gfx.MeasureString("Einbaudokumentation (Mindestumfang der Eigenüberwachung)", FontH2).Width, y + 3);
        y += 22;

        // Places the value right after the measured label width plus a 6 pt gap, so a longer label
        // pushes its value further right. Does not move y.
        void ZeichneLabelWert(double labelX, string label, string wert)
        {
            gfx.DrawString(label, FontLabel, BrushGray, new XPoint(labelX, y));
            double wertX = labelX + gfx.MeasureString(label, FontLabel).Width + 6;
            gfx.DrawString(wert, FontValue, BrushBlack, new XPoint(wertX, y));
        }

        // Kopfzeile links
        void Zeile(string l1, string v1, string l2, string v2)
        {
            ZeichneLabelWert(col1L, l1, v1);
            ZeichneLabelWert(col2L, l2, v2);
            y += 16;
        }

        Zeile("Bauvorhaben:", h.Bauvorhaben, "Protokoll Nr.:", $"C-{protokollIndex}");
        Zeile("Haltung Nr.:", h.Haltung, "von Schacht:", h.SchachtVon);
        Zeile("bis Schacht:", h.SchachtBis, "Rohrwerkstoff:", h.Werkstoff);
        Zeile("Rohrdurchmesser innen:", $"{h.DnInnen} mm (di), (DN)", "Rohrdurchmesser außen:", $"{h.DaAussen} mm (da), (OD)");
        y += 4;

        // Checkboxen Statik
        bool statikJa = h.StatikStandard == "ja";
        bool statikNein = h.StatikStandard == "nein";
        DrawCheckbox(gfx, 40, y, statikJa);
        // The baseline sits at y+8 so the text lines up with the 10 pt checkbox drawn from y.
        gfx.DrawString("Statische Berechnung - Standardeinbaufall o. günstiger*: ja", FontValue, BrushBlack, new XPoint(54, y + 8));
        DrawCheckbox(gfx, 340, y, statikNein);
        gfx.DrawString("nein, gesonderte statische", FontLabel, BrushBlack, new XPoint(354, y + 8));
        gfx.DrawString("Berechnung", FontLabel, BrushBlack, new XPoint(354, y + 19));
        y += 30;

        // Haupttabelle: Spalten
        double[] colWidths = [190, 55, 175, 95];
        // If the calculation throws, the table shows "min. 0 / max. 0" formatted by FormatM2
        // instead of stopping the whole PDF.
        var uebN = SafeUeberdeckung(h);
        double aushub = SafeAushub(h);

        string hauptProcText = $"({BerechnungsService.TypLabel(h.HauptTyp)})";
        string leitProcText  = $"({BerechnungsService.TypLabel(h.LeitungTyp)})";
        string sohleProcText = $"({BerechnungsService.TypLabel(h.SohleTyp)})";

        // isHeader rows get a grey background and the header font. fillRow rows become one
        // full-width grey band that shows only the first cell.
        var rows = new List<(string[] cells, bool isHeader, bool fillRow)>
        {
            (new[] { "Parameter / Einbausituation", "Wert-Typ", "Soll-Vorgabe", "Ausgeführt" }, true, false),
            (new[] { "Überdeckungshöhe [m]:", "-", $"min. {BerechnungsService.FormatM2(uebN.min)} / max. {BerechnungsService.FormatM2(uebN.max)}", "_______ m" }, false, false),
            (new[] { "Aushubbreite [m]:", "-", $"{BerechnungsService.FormatM2(aushub)} m", "_______ m" }, false, false),
            (new[] { "Verdichtungsanforderungen", "", "", "" }, false, true),
            (new[] { " Hauptverfüllung", h.HauptTyp, $"{h.HauptWert} {hauptProcText}", "Prot. Nr.: _______" }, false, false),
            (new[] { " Leitungszone", h.LeitungTyp, $"{h.LeitungWert} {leitProcText}", "Prot. Nr.: _______" }, false, false),
            (new[] { " Grabensohle", h.SohleTyp, $"{h.SohleWert} {sohleProcText}", "Prot. Nr.: _______" }, false, false),
        };

        // 15.5 is only the minimum row height, because rows grow to fit wrapped text. The return
        // value is the bottom edge of the last row, and the legend below is placed from it.
        y = DrawTabelle(gfx, MarginL, y, colWidths, rows, 15.5, true);
        gfx.DrawString("Wert: 1: Verdichtungsgrad Dpr [%]  |  2: Verformungsmodul Evd [MN/m²]  |  3: Verformungsmodul Ev2 [MN/m²]  |  4: Schlagzahl N10 [-]",
            FontSmall, BrushGray, new XPoint(40, y + 9));
        y += 20;

        // GW + Bedingungen
        Zeile("max. Grundwasserstand über Rohrsohle (h) [m]:", h.GwStand, "Überschüttungsbedingungen A1 bis A4:", h.BedingungA);
        // Zeile on the line above has already moved y down 16 pt, so this third pair sits alone in
        // the right column on the next line.
        ZeichneLabelWert(col2L, "Einbettungsbedingungen B1 bis B4:", h.BedingungB);
        y += 20;

        // Bettung + Bettungsobergrenze
        double[] bettColW = [130, 190, 120, 75];
        // Trim removes the stray space when either the type or the grain size is empty.
        string mhTyp = $"{h.MatHauptTyp} {h.MatHauptKoernung}".Trim();
        string mhKoerp = $"{mhTyp}";
        string mstTyp = $"{h.MatSeitenTyp} {h.MatSeitenKoernung}".Trim();
        string mstKoerp = $"{mstTyp}";
        double bObenVal = BerechnungsService.BettungObenB(h);
        double bUntenVal = BerechnungsService.BettungUntenA(h);

        var bettRows = new List<(string[] cells, bool isHeader, bool fillRow)>
        {
            (new[] { "Bauteil", "Beschreibung", "Soll-Vorgabe", "Ausgeführt" }, true, false),
            (new[] { "Hauptverfüllung", "Material/Körnung:", mhKoerp, "_______" }, false, false),
            (new[] { "Abdeckung c", "Dicke c [mm]:", $"{h.DickeC} mm — {mhKoerp}", "_______ mm" }, false, false),
            (new[] { "Seitenverfüllung", "Material/Körnung Seitenverfüllung und Abdeckung:", mstKoerp, "_______" }, false, false),
            (new[] { "Auflagerwinkel 2α", "Auflagerwinkel 2α [°]:", $"{h.Auflagerwinkel}°", "_______ °" }, false, false),
            (new[] { "obere Bettungsschicht b", "Dicke b [mm]:", $"{BerechnungsService.FormatMm0(bObenVal)}   {mstKoerp}", "_______ mm" }, false, false),
            (new[] { "untere Bettungsschicht a", "Dicke a [mm]:", $"{BerechnungsService.FormatMm0(bUntenVal)}   {mstKoerp}", "_______ mm" }, false, false),
        };

        // A 20 pt minimum row height gives this table taller rows than the main table.
        y = DrawTabelle(gfx, 40, y, bettColW, bettRows, 20, true);
        y += 14;

        gfx.DrawString("Bemerkungen:", FontValue, BrushBlack, new XPoint(40, y));
        y += 12;
        for (int i = 1; i <= 6; i++)
            gfx.DrawLine(PenBorder, 40, y + i * 12, PageW - MarginR, y + i * 12);

        // The signature block is fixed at 762 pt and does not depend on y, so it stays in the same
        // place whatever the content above it.
        double yFoot = 762;
        gfx.DrawString("Datum: ............................................  /  Polier (Unterschrift): ............................................",
            FontLabel, BrushBlack, new XPoint(40, yFoot));
        yFoot += 18;
        gfx.DrawString("Datum: ............................................  /  Prüfer (Unterschrift): ............................................",
            FontLabel, BrushBlack, new XPoint(40, yFoot));

        // Right-aligned inside a 20 pt band starting at 812 pt, so the footer ends at the right
        // margin.
        gfx.DrawString(GuetesicherungText(firma), FontFooter, BrushBlack,
            new XRect(MarginL, 812, ContentW, 20), XStringFormats.CenterRight);
    }

    /// <summary>
    /// Any exception from the calculation returns (0, 0), so bad input data still gives a page.
    /// </summary>
    private static (double min, double max) SafeUeberdeckung(HaltungData h)
    {
        try { return BerechnungsService.Ueberdeckungshoehe(h); }
        catch { return (0, 0); }
    }

    /// <summary>
    /// Any exception returns 0, so the table shows a width of zero instead of failing the page.
    /// </summary>
    private static double SafeAushub(HaltungData h)
    {
        try { return BerechnungsService.Aushubbreite(h); }
        catch { return 0; }
    }

    // -----------------------------------------------------------------------
    // Seite D — Kontrollnivellement
    // -----------------------------------------------------------------------
    private static void ZeichneSeiteD(PdfDocument document, HaltungData h, int protokollIndex, string firma)
    {
        var page = document.AddPage();
        page.Width  = XUnit.FromPoint(PageW);
        page.Height = XUnit.FromPoint(PageH);

        using var gfx = XGraphics.FromPdfPage(page);
        double y = 40;

        DrawWatermark(gfx, "D");

        gfx.DrawString("Einbaudokumentation (Mindestumfang der", FontH1, BrushBlack, new XPoint(40, y));
        y += 20;
        gfx.DrawString("Eigenüberwachung)", FontH1, BrushBlack, new XPoint(40, y));
        y += 22;
        gfx.DrawString("Kontrollnivellement", FontH2, BrushBlack, new XPoint(40, y));
        gfx.DrawLine(PenBorder, 40, y + 3, 40 + gfx.MeasureString("Kontrollnivellement", FontH2).Width, y + 3);
        y += 24;

        gfx.DrawString("Bauvorhaben:", FontLabel, BrushGray, new XPoint(40, y));
        // The value uses a fixed x of 135 here, unlike ZeichneLabelWert on page C, which measures
        // the label.
        gfx.DrawString(h.Bauvorhaben, FontValue, BrushBlack, new XPoint(135, y));
        gfx.DrawString("Protokoll Nr.:", FontLabel, BrushGray, new XPoint(360, y));
        gfx.DrawString($"D-{protokollIndex}", FontValue, BrushBlack, new XPoint(440, y));
        y += 26;

        double[] colW = [100, 140, 140, 135];
        double rowH = 46;
        double x0 = MarginL;

        // Header
        DrawFilledRect(gfx, x0, y, ContentW, 18, BrushHeaderFill);
        double hx = x0;
        string[] hdrs = { "Schacht Nr.", "Schachtsohle [NN]", "Haltungslänge [m]", "Gefälle [%]" };
        for (int c = 0; c < 4; c++)
        {
            gfx.DrawRectangle(PenBorder, hx, y, colW[c], 18);
            gfx.DrawString(hdrs[c], FontTableHeader, BrushBlack, new XRect(hx + 4, y, colW[c] - 8, 18), XStringFormats.CenterLeft);
            hx += colW[c];
        }
        y += 18;

        // Schachtzeilen
        var schaechte = new List<SchachtZeile>
        {
            new(h.SchachtVon, h.KsVon,
                string.IsNullOrWhiteSpace(h.HaltungslaengeM) ? "" : $"{h.HaltungslaengeM} m",
                BerechnungsService.Gefaelle(h) is var g && g.HasValue ? $"{BerechnungsService.FormatM2(g)} %" : ""),
            new(h.SchachtBis, h.KsBis, "", ""),
        };

        for (int r = 0; r < schaechte.Count; r++)
        {
            // Each row is 46 pt tall and starts at the table top plus its index times the row
            // height.
            double ry = y + r * rowH;
            hx = x0;

            // Zelle 1: Schacht Nr. (fett)
            gfx.DrawRectangle(PenBorder, hx, ry, colW[0], rowH);
            gfx.DrawString(schaechte[r].SchachtNr, FontTableCellBold, BrushBlack,
                new XRect(hx + 4, ry, colW[0] - 8, rowH), XStringFormats.CenterLeft);
            hx += colW[0];

            // Zelle 2: Schachtsohle NN
            DrawSollIstZelle(gfx, hx, ry, colW[1], rowH, schaechte[r].SchachtsohleSoll, "", "");
        }

        // verbundene Sp.3+4 über alle Zeilen (Haltungslänge, Gefälle)
        double x3 = x0 + colW[0] + colW[1];
        double spanH = rowH * schaechte.Count;
        DrawSollIstZelleZentriert(gfx, x3, y, colW[2], spanH, schaechte[0].HaltungslaengeSoll);
        x3 += colW[2];
        DrawSollIstZelleZentriert(gfx, x3, y, colW[3], spanH, schaechte[0].GefaelleSoll);

        // Moves y below both rows plus a 14 pt gap before the remarks block.
        y += rowH * schaechte.Count + 14;

        // Kontrollmessung & Bemerkungen
        gfx.DrawString("Kontrollmessung & Bemerkungen:", FontValue, BrushBlack, new XPoint(40, y));
        y += 12;
        for (int i = 1; i <= 5; i++)
            gfx.DrawLine(PenBorder, 40, y + i * 12, PageW - MarginR, y + i * 12);

        double yFoot = 762;
        gfx.DrawString("Datum: ............................................  /  Polier (Unterschrift): ............................................",
            FontLabel, BrushBlack, new XPoint(40, yFoot));
        yFoot += 18;
        gfx.DrawString("Datum: ............................................  /  Prüfer (Unterschrift): ............................................",
            FontLabel, BrushBlack, new XPoint(40, yFoot));

        gfx.DrawString(GuetesicherungText(firma), FontFooter, BrushBlack,
            new XRect(MarginL, 812, ContentW, 20), XStringFormats.CenterRight);
    }

    /// <summary>
    /// Holds one row of strings for page D. Only the first instance carries the length and slope
    /// values.
    /// </summary>
    private record SchachtZeile(string SchachtNr, string SchachtsohleSoll, string HaltungslaengeSoll, string GefaelleSoll);

    private static void DrawSollIstZelle(XGraphics gfx, double x, double y, double w, double h,
        string soll, string sollSuffix, string istSuffix)
    {
        gfx.DrawRectangle(PenBorder, x, y, w, h);
        // In a 46 pt row the Soll baseline sits at 15 pt and the Ist baseline at 34 pt from the
        // top.
        gfx.DrawString($"Soll: {soll}", FontTableCellBold, BrushBlack, new XPoint(x + 4, y + 15));
        gfx.DrawString("Ist: _____________", FontTableCell, BrushBlack, new XPoint(x + 4, y + 34));
    }

    private static void DrawSollIstZelleZentriert(XGraphics gfx, double x, double y, double w, double h,
        string soll)
    {
        gfx.DrawRectangle(PenBorder, x, y, w, h);
        // The two lines are placed around the vertical centre. For the 92 pt merged cell, cy is
        // y+46, so the baselines are at y+42 and y+61.
        double cy = y + h / 2;
        gfx.DrawString($"Soll: {soll}", FontTableCellBold, BrushBlack, new XPoint(x + 4, cy - 4));
        gfx.DrawString("Ist: _____________", FontTableCell, BrushBlack, new XPoint(x + 4, cy + 15));
    }

    private static void DrawWatermark(XGraphics gfx, string letter)
    {
        // A top-right box from x 485 to 565, inside the 595 pt page width. Its text is anchored at
        // the top left.
        var rect = new XRect(485, 20, 80, 90);
        gfx.DrawString(letter, FontWatermark, BrushWatermark, rect, XStringFormats.TopLeft);
    }

    private static void DrawCheckbox(XGraphics gfx, double x, double y, bool checkedState)
    {
        // A 10×10 pt box. The X is drawn at x+1.5, y+9 so it sits inside the box.
        gfx.DrawRectangle(PenBorder, x, y, 10, 10);
        if (checkedState)
            gfx.DrawString("X", new XFont("Arial", 9, XFontStyle.Bold), BrushBlack, new XPoint(x + 1.5, y + 9));
    }

    private static void DrawFilledRect(XGraphics gfx, double x, double y, double w, double h, XSolidBrush brush)
    {
        gfx.DrawRectangle(brush, x, y, w, h);
    }

    /// <summary>
    /// Draws rows top-down from y and returns the y below the last row. Each row may have at most
    /// as many cells as colWidths has entries, because widths are looked up by cell index.
    /// </summary>
    private static double DrawTabelle(XGraphics gfx, double x0, double y, double[] colWidths,
        List<(string[] cells, bool isHeader, bool fillRow)> rows, double rowHeight, bool headerFill)
    {
        foreach (var (cells, isHeader, fillRow) in rows)
        {
            if (fillRow)
            {
                // A fill row spans the sum of all column widths and skips wrapping. Only the first
                // cell's text is shown, on one line centred vertically.
                double totalW = colWidths.Sum();
                DrawFilledRect(gfx, x0, y, totalW, rowHeight, BrushHeaderFill);
                gfx.DrawRectangle(PenBorder, x0, y, totalW, rowHeight);
                gfx.DrawString(cells[0], FontTableHeader, BrushBlack,
                    new XRect(x0 + 4, y, totalW - 8, rowHeight), XStringFormats.CenterLeft);
                y += rowHeight;
                continue;
            }

            // Zeilenhöhe: dynamisch nach wrappedem Text
            var wrapped = new List<List<string>>(cells.Length);
            int maxLines = 1;
            for (int c = 0; c < cells.Length; c++)
            {
                // Body rows use bold text in the first column only. Header rows use the header
                // font in every column.
                var font = isHeader ? FontTableHeader : (c == 0 ? FontTableCellBold : FontTableCell);
                var lines = WrapText(gfx, cells[c], font, colWidths[c] - 8);
                wrapped.Add(lines);
                maxLines = Math.Max(maxLines, lines.Count);
            }

            double lineH = 10.5;
            // Row height is the larger of the minimum and the wrapped lines × 10.5 + 6. For
            // example, 3 lines with a 20 pt minimum gives 37.5. One line with a 15.5 minimum gives
            // 16.5, and with a 20 minimum gives 20.
            double thisRowH = Math.Max(rowHeight, maxLines * lineH + 6);

            if (isHeader)
            {
                DrawFilledRect(gfx, x0, y, colWidths.Sum(), thisRowH, BrushHeaderFill);
            }

            double cx = x0;
            for (int c = 0; c < cells.Length; c++)
            {
                gfx.DrawRectangle(PenBorder, cx, y, colWidths[c], thisRowH);
                var font = isHeader ? FontTableHeader : (c == 0 ? FontTableCellBold : FontTableCell);
                // Text starts 3 pt below the row top, and each baseline sits 8 pt below its line's
                // top.
                double lineY = y + 3;

                foreach (var line in wrapped[c])
                {
                    gfx.DrawString(line, font, BrushBlack, new XPoint(cx + 4, lineY + lineH - 2.5));
                    lineY += lineH;
                }
                cx += colWidths[c];
            }

            y += thisRowH;
        }
        return y;
    }

    /// <summary>
    /// Greedy word wrap: words are added to the current line until the measured width would exceed
    /// maxWidth. Text is split on single spaces only. A word wider than maxWidth is kept whole on
    /// its own line, because an empty current line always accepts the next word.
    /// </summary>
    private static List<string> WrapText(XGraphics gfx, string text, XFont font, double maxWidth)
    {
        // Null or empty text gives one empty line, so the cell still counts as one line when the
        // row height is worked out.
        if (string.IsNullOrEmpty(text))
            return [""];

        var words = text.Split(' ');
        var lines = new List<string>();
        string current = "";

        foreach (var word in words)
        {
            string test = current.Length == 0 ? word : current + " " + word;
            if (current.Length == 0 || gfx.MeasureString(test, font).Width <= maxWidth)
            {
                current = test;
            }
            else
            {
                lines.Add(current);
                current = word;
            }
        }

        if (current.Length > 0)
            lines.Add(current);

        // Text made only of spaces ends with no lines, so this falls back to one empty line and
        // callers can always rely on at least one entry.
        return lines.Count > 0 ? lines : [""];
    }
}
