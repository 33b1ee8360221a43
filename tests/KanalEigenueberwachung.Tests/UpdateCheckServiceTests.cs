using KanalEigenueberwachung.Services;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace KanalEigenueberwachung.Tests;

/// <summary>Runs the update check against the stand-in in stubs/UpdateServer.</summary>
public class UpdateCheckServiceTests
{
    /// <summary>
    /// Port 0 picks a free port; the first bound Url goes into the process-wide KANAL_UPDATE_SERVER
    /// variable, so each start replaces the previous server's address.
    /// </summary>
    private static async Task<WebApplication> StarteServer(string version, string fileName)
    {
        var datei = Path.Combine(Directory.CreateTempSubdirectory().FullName, fileName);
        await File.WriteAllTextAsync(datei, "Installationsprogramm");
        var server = await UpdateServer.Program.StartAsync("http://127.0.0.1:0", version, datei, "Neu");
        Environment.SetEnvironmentVariable("KANAL_UPDATE_SERVER", server.Urls.First());
        return server;
    }

    [Fact]
    public async Task CheckForUpdateAsync_OffersOnlyANewerVersion()
    {
        await using (await StarteServer("99.0.0", "Setup.exe"))
        {
            var info = await UpdateCheckService.CheckForUpdateAsync();
            Assert.Equal("99.0.0", info?.Version);
        }
        await using (await StarteServer(UpdateCheckService.GetCurrentVersion(), "Setup.exe"))
        {
            Assert.Null(await UpdateCheckService.CheckForUpdateAsync());
        }
    }

    [Fact]
    public async Task DownloadAndInstallUpdateAsync_RefusesAWrongOrMissingChecksumOrAMissingLink()
    {
        // A fresh file name per run lets the check below tell that the refused download left
        // nothing in the temp folder.
        var fileName = $"Setup-{Guid.NewGuid():N}.exe";
        await using var server = await StarteServer("99.0.0", fileName);
        var info = (await UpdateCheckService.CheckForUpdateAsync())!;

        // Copies of one offer vary a single field: a checksum not matching the served file, no
        // checksum and no link must each fail.
        var falsch = await UpdateCheckService.DownloadAndInstallUpdateAsync(info with { Sha256 = new string('0', 64) });
        Assert.False(falsch.Success);
        Assert.Contains("Prüfsumme", falsch.ErrorMessage);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), fileName)));

        var ohnePruefsumme = await UpdateCheckService.DownloadAndInstallUpdateAsync(info with { Sha256 = null });
        Assert.False(ohnePruefsumme.Success);
        Assert.Contains("Prüfsumme", ohnePruefsumme.ErrorMessage);

        var ohneLink = await UpdateCheckService.DownloadAndInstallUpdateAsync(info with { DownloadUrl = null });
        Assert.False(ohneLink.Success);
        Assert.Contains("Download-Link", ohneLink.ErrorMessage);
    }
}
