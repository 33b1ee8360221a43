/*
 * Checks that PdfService.ErstellePdf writes two pages for each section record and refuses an empty
 * list.
 */
using KanalEigenueberwachung.Models;
using KanalEigenueberwachung.Services;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace KanalEigenueberwachung.Tests;

public class PdfServiceTests
{
    [Fact]
    public void ErstellePdf_WritesTwoSheetsPerSection()
    {
        // A GUID in the temp file name keeps runs apart, and the finally block deletes the file
        // even when an assertion fails.
        var pfad = Path.Combine(Path.GetTempPath(), $"protokoll-{Guid.NewGuid():N}.pdf");
        // The second record holds only names, so the page count shows that an almost empty record
        // still gets both sheets.
        var haltungen = new List<HaltungData>
        {
            new() { Bauvorhaben = "Musterstraße", Haltung = "1", SchachtVon = "S1", SchachtBis = "S2", KdVon = "3,5", KsVon = "1,2",
                    KdBis = "3,4", KsBis = "1,25", DnInnen = "300", DaAussen = "444", HaltungslaengeM = "50", StatikStandard = "ja" },
            new() { Bauvorhaben = "Musterstraße", Haltung = "2", SchachtVon = "S2", SchachtBis = "S3" }
        };
        try
        {
            PdfService.ErstellePdf(haltungen, pfad, "Muster GmbH");

            using var dokument = PdfReader.Open(pfad, PdfDocumentOpenMode.ReadOnly);
            Assert.Equal(4, dokument.PageCount);
        }
        finally
        {
            File.Delete(pfad);
        }
    }

    [Fact]
    public void ErstellePdf_RefusesAnEmptyList_AndWritesNoFile()
    {
        var pfad = Path.Combine(Path.GetTempPath(), $"leer-{Guid.NewGuid():N}.pdf");

        // The empty list must throw before any file appears at the path.
        Assert.Throws<InvalidOperationException>(() => PdfService.ErstellePdf(new List<HaltungData>(), pfad));
        Assert.False(File.Exists(pfad));
    }
}
