/*
 * Asks an update server whether a newer version exists and, on request, downloads the offered file
 * to the temp folder, checks its SHA-256 hash and opens it. CheckForUpdateAsync sends the version
 * from GetCurrentVersion and passes on only a usable UpdateInfo, which
 * DownloadAndInstallUpdateAsync then consumes. Both methods report failures as return values
 * instead of throwing. Two shared HttpClient instances, told apart by their timeouts, serve the
 * short metadata request and the long download.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KanalEigenueberwachung.Services;

/// <summary>
/// Prüft auf neue Versionen und installiert sie auf Wunsch.
/// Bewusst nicht-blockierend: das Programm kann immer normal starten, auch
/// wenn der Server gerade nicht erreichbar ist.
/// </summary>
public static class UpdateCheckService
{
    /// <summary>
    /// Read on every access, so setting the environment variable changes the server from the next
    /// request on.
    /// </summary>
    private static string ServerBaseUrl => Environment.GetEnvironmentVariable("KANAL_UPDATE_SERVER") ?? "https://lizenzserver.example";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
    private static readonly HttpClient DownloadHttp = new() { Timeout = TimeSpan.FromMinutes(30) };
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Liest die Version dieses laufenden Programms aus dem Assembly.</summary>
    public static string GetCurrentVersion()
    {
        try
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unbekannt";
        }
        catch
        {
            return "unbekannt";
        }
    }

    /// <summary>
    /// Fragt den Server nach einer neuen Version. Gibt <c>null</c> zurück, wenn
    /// keine Verbindung möglich ist oder bereits die aktuelle Version läuft.
    /// </summary>
    public static async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            var current = GetCurrentVersion();
            var url = $"{ServerBaseUrl.TrimEnd('/')}/update/latest?currentVersion={Uri.EscapeDataString(current)}";
            var info = await Http.GetFromJsonAsync<UpdateInfo>(url, JsonOpts);
            // A null body, UpdateAvailable set to false or a blank Version all yield null, the
            // same as a network or parse failure caught below.
            return info is { UpdateAvailable: true } && !string.IsNullOrWhiteSpace(info.Version) ? info : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lädt die in <paramref name="info"/> angegebene Update-Datei in den
    /// Temp-Ordner herunter, prüft die Prüfsumme (ohne sie bricht es ab) und
    /// startet anschließend das Installationsprogramm.
    /// </summary>
    public static async Task<UpdateInstallResult> DownloadAndInstallUpdateAsync(UpdateInfo info)
    {
        // Both a link and a checksum are required before anything is downloaded.
        if (string.IsNullOrWhiteSpace(info.DownloadUrl) || string.IsNullOrWhiteSpace(info.FileName))
            return UpdateInstallResult.Fail("Der Server hat keinen gültigen Download-Link geliefert.");
        if (string.IsNullOrWhiteSpace(info.Sha256))
            return UpdateInstallResult.Fail("Der Server hat keine Prüfsumme geliefert. Das Update wurde sicherheitshalber abgebrochen.");

        // GetFileName drops any directory part, so "../setup.exe" becomes "setup.exe"; "." and
        // ".." are rejected because they name no file.
        var fileName = Path.GetFileName(info.FileName);
        if (string.IsNullOrWhiteSpace(fileName) || fileName is "." or "..")
            return UpdateInstallResult.Fail("Der Server hat keinen gültigen Dateinamen geliefert.");

        var tempDir = Path.GetFullPath(Path.GetTempPath());
        var tempPath = Path.GetFullPath(Path.Combine(tempDir, fileName));
        // The resolved path must sit directly in the temp folder. Comparing the parent directories
        // with trailing separators removed rejects any name that still resolves somewhere else.
        if (!string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetDirectoryName(tempPath) ?? ""),
                Path.TrimEndingDirectorySeparator(tempDir),
                StringComparison.OrdinalIgnoreCase))
            return UpdateInstallResult.Fail("Der Server hat keinen gültigen Dateinamen geliefert.");
        try
        {
            // The response and both streams are disposed at the end of this block, so the file is
            // closed before it is reopened for hashing below. File.Create also overwrites an older
            // file of the same name.
            using (var response = await DownloadHttp.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = File.Create(tempPath);
                await source.CopyToAsync(target);
            }

            string actualHash;
            await using (var stream = File.OpenRead(tempPath))
            {
                // The hash is lower-case hex and is compared case-insensitively, so the server may
                // send it in either case.
                actualHash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream))
                    .ToLowerInvariant();
            }
            if (!string.Equals(actualHash, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(tempPath);
                return UpdateInstallResult.Fail("Die Prüfsumme der heruntergeladenen Datei stimmt nicht überein. Das Update wurde sicherheitshalber abgebrochen.");
            }

            // UseShellExecute lets the operating system open the file with the program registered
            // for its type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
            return UpdateInstallResult.Ok();
        }
        catch (Exception ex)
        {
            // Removes a partial or unverified download; the exception text is passed on in the
            // user message.
            TryDeleteFile(tempPath);
            return UpdateInstallResult.Fail($"Update konnte nicht heruntergeladen werden: {ex.Message}");
        }
    }

    /// <summary>
    /// Cleanup errors are swallowed so that they never replace the failure result already being
    /// returned.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { /* macht nichts */ }
    }
}

/// <summary>Antwort des Servers auf <c>/update/latest</c>.</summary>
public record UpdateInfo(
    [property: JsonPropertyName("updateAvailable")] bool UpdateAvailable,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("fileName")] string? FileName,
    [property: JsonPropertyName("downloadUrl")] string? DownloadUrl,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("notes")] string? Notes);

/// <summary>Ergebnis eines Update-Downloads samt Installationsstart.</summary>
public class UpdateInstallResult
{
    /// <summary>
    /// The private init setters mean instances come only from Ok and Fail, and ErrorMessage is set
    /// only on failure.
    /// </summary>
    public bool Success { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static UpdateInstallResult Ok() => new() { Success = true };

    public static UpdateInstallResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}
