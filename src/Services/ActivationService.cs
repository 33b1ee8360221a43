/*
 * Manages a machine-bound online licence: ActivateAsync sends the normalised key and a hashed
 * machine ID to the server and writes the answer into a DPAPI-protected local file.
 * LoadLocalActivation reads that file back and accepts it only for the same machine ID.
 * VerifyAsync re-checks the key online, and SpeichereGeprueft, VerankereAblauf and MerkeZeitpunkt
 * rewrite the same file with updated expiry and last-seen timestamps. GetLizenzStatus,
 * UhrZurueckgestellt and Gesperrt work from the record alone, so the status and clock-rollback
 * checks also work offline.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace KanalEigenueberwachung.Services;

/// <summary>
/// Body of a successful /activate reply. It is read leniently, so a missing or unreadable body
/// leaves expiry and key type null in the saved record.
/// </summary>
public record ActivateResponse(bool Success, string KeyType, string ExpiresAt);

/// <summary>
/// Timestamps are stored as round-trip ("O") strings and read through ParseUtc. A null or
/// unparseable ExpiresAtUtc counts as unlimited (green) in GetLizenzStatus.
/// </summary>
public record ActivationRecord(
    string Key,
    string CompanyName,
    string MachineId,
    string ActivatedAtUtc,
    string? ExpiresAtUtc = null,
    string? KeyType = null,
    string? LastSeenUtc = null);

/// <summary>
/// The setters are private init, so results are created only through Ok and Fail; ErrorMessage
/// stays null on success.
/// </summary>
public class ActivationResult
{
    public bool Success { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static ActivationResult Ok() => new() { Success = true };
    public static ActivationResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}

/// <summary>
/// Machine-locked Online-Aktivierung.
///
/// Ablauf:
/// 1) Aktivierung: POST /activate
/// 2) Lokale Datei: protected mit DPAPI, gebunden an die MachineId
/// 3) Prüfung: POST /verify mit (Key, MachineId) gegen den Server.
/// </summary>
public static class ActivationService
{
    public const string ServerBaseUrl = "https://keygen.example";
    /// <summary>
    /// Days before expiry from which the status turns yellow; see the worked numbers in
    /// GetLizenzStatus.
    /// </summary>
    public const int WarnungAbTagen = 10;
    /// <summary>
    /// Grace days after expiry during which the status is red but not yet blocked.
    /// </summary>
    public const int NachlaufTage = 3;

    private static readonly string ActivationFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "KanalEigenueberwachung",
        "activation.dat");

    /// <summary>
    /// One client shared by all calls, with a 15 s overall limit; VerifyAsync shortens this to 4 s
    /// through its own token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static string GetMachineId()
    {
        string raw;
        try
        {
            // If the key or value is missing, not a string, or the registry read throws, the
            // machine name is hashed instead.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch
        {
            raw = Environment.MachineName;
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // The 32 hex characters are the first 16 bytes of the SHA-256 hash. The ID is
        // deterministic, so LoadLocalActivation can compare it with the ID stored at activation.
        return Convert.ToHexString(hash).Substring(0, 32);
    }

    public static ActivationRecord? LoadLocalActivation()
    {
        try
        {
            if (!File.Exists(ActivationFilePath)) return null;

            var protectedBytes = File.ReadAllBytes(ActivationFilePath);
            // LocalMachine scope lets any account on this computer decrypt the file; a file copied
            // to another computer fails here and ends in the catch, returning null.
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
            var json = Encoding.UTF8.GetString(bytes);
            var record = JsonSerializer.Deserialize<ActivationRecord>(json);

            // A record whose machine ID differs from the current one is treated like no
            // activation.
            if (record is null || record.MachineId != GetMachineId()) return null;
            return record;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads and decrypts the file on every call; there is no cache.
    /// </summary>
    public static bool IsActivated() => LoadLocalActivation() is not null;

    public static void ClearLocalActivation()
    {
        // Errors while deleting are swallowed, so the file may still exist afterwards.
        try { if (File.Exists(ActivationFilePath)) File.Delete(ActivationFilePath); } catch { /* ignore */ }
    }

    private static void SaveLocalActivation(ActivationRecord record)
    {
        var dir = Path.GetDirectoryName(ActivationFilePath)!;
        Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(record);
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(json), null, DataProtectionScope.LocalMachine);
        // Overwrites the whole file; every updating method rewrites the complete record this way.
        File.WriteAllBytes(ActivationFilePath, protectedBytes);
    }

    // ----- UTC-Parsing -----
    private static DateTime? ParseUtc(string? iso)
    {
        // RoundtripKind erkennt das Offset (Z / +hh:mm) – daher AdjustToUniversal
        // vermeiden (würde bei Nicht-UTC-Strings fälschlich Lokalzeit geraten).
        if (!DateTime.TryParse(iso, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var d))
            return null;
        // Strings without an offset parse with kind Unspecified, and ToUniversalTime then treats
        // them as local time.
        return d.ToUniversalTime();
    }

    /// <summary>
    /// Merges a successful server check into the record: null values keep the stored expiry and key
    /// type. Unlike MerkeZeitpunkt, it sets LastSeenUtc to now even when now is earlier than the
    /// stored value.
    /// </summary>
    public static ActivationRecord SpeichereGeprueft(ActivationRecord record, string? expiresAtUtc, string? keyType)
    {
        var aktualisiert = record with
        {
            ExpiresAtUtc = expiresAtUtc ?? record.ExpiresAtUtc,
            KeyType = keyType ?? record.KeyType,
            LastSeenUtc = DateTime.UtcNow.ToString("O"),
        };
        SaveLocalActivation(aktualisiert);
        return aktualisiert;
    }

    /// <summary>
    /// Rückwärtskompatibilität: ältere Aktivierungen (ohne verankerten Ablauf)
    /// nutzen den heutigen Zeitpunkt als Startpunkt – Ablauf und Nachlauf
    /// gelten ab sofort. Kein rückwirkender Ablauf.
    /// </summary>
    public static ActivationRecord VerankereAblauf(ActivationRecord record)
    {
        // An unparseable ExpiresAtUtc string counts as missing and is replaced.
        if (ParseUtc(record.ExpiresAtUtc) is not null) return record;
        // With expiry set to now, GetLizenzStatus immediately reports red with the NachlaufTage
        // grace period running.
        var aktualisiert = record with { ExpiresAtUtc = DateTime.UtcNow.ToString("O") };
        SaveLocalActivation(aktualisiert);
        return aktualisiert;
    }

    /// <summary>
    /// Uhr-Manipulations-Schutz: setzt LastSeenUtc auf jetzt, sofern die
    /// aktuelle Zeit hinter dem zuletzt gemerkten Zeitpunkt liegt
    /// (LastSeenUtc wächst nur monoton).
    /// </summary>
    public static void MerkeZeitpunkt(ActivationRecord record)
    {
        // The updated record is only written to disk and not returned, so the caller's instance
        // keeps the old LastSeenUtc.
        var zuletzt = ParseUtc(record.LastSeenUtc);
        if (zuletzt is not null && DateTime.UtcNow <= zuletzt) return;

        var aktualisiert = record with { LastSeenUtc = DateTime.UtcNow.ToString("O") };
        SaveLocalActivation(aktualisiert);
    }

    /// <summary>
    /// Betrugs-Erkennung: System-Uhr um mehr als einen Tag hinter
    /// LastSeenUtc zurückgestellt → gesperrt (auch offline, aus lokaler
    /// Referenz).
    /// </summary>
    public static bool UhrZurueckgestellt(ActivationRecord record)
    {
        // Example: a clock 25 hours behind LastSeenUtc returns true, 23 hours behind returns
        // false; a missing or unreadable LastSeenUtc never blocks.
        var zuletzt = ParseUtc(record.LastSeenUtc);
        return zuletzt is not null
            && DateTime.UtcNow < zuletzt.Value.AddDays(-1);
    }

    public static bool Gesperrt(ActivationRecord record)
        => UhrZurueckgestellt(record) || GetLizenzStatus(record).Gesperrt;

    public static LizenzStatus GetLizenzStatus(ActivationRecord? record)
    {
        // The remaining arguments are the ampel colour, the day count, two flags and the display
        // text.
        if (record is null)
            return new LizenzStatus(LizenzAmpel.Rot, null, true, true, "Keine Lizenz");

        var ablauf = ParseUtc(record.ExpiresAtUtc);
        if (ablauf is null)
            return new LizenzStatus(LizenzAmpel.Gruen, null, false, false, "Lizenz aktiv");

        // Ceiling rounds partial days up: 10.2 days gives 11, which is green; exactly 10.0 gives
        // 10, which is yellow; 0.5 gives 1, "morgen".
        var tageBisAblauf = (int)Math.Ceiling((ablauf.Value - DateTime.UtcNow).TotalDays);
        if (tageBisAblauf > WarnungAbTagen)
            return new LizenzStatus(LizenzAmpel.Gruen, tageBisAblauf, false, false, "Lizenz aktiv");

        if (tageBisAblauf > 0)
            return new LizenzStatus(LizenzAmpel.Gelb, tageBisAblauf, false, false,
                tageBisAblauf == 1 ? "Lizenz läuft morgen ab" : $"Lizenz läuft in {tageBisAblauf} Tagen ab");

        // Reached once expiry is at most zero days away. Example: 0.5 days past expiry gives
        // ceil(2.5) = 3 usable days; 2.5 days past gives 1, "heute letzter Tag"; 3 or more days
        // past falls through to blocked.
        var tageBisSperre = (int)Math.Ceiling((ablauf.Value.AddDays(NachlaufTage) - DateTime.UtcNow).TotalDays);
        if (tageBisSperre > 0)
            return new LizenzStatus(LizenzAmpel.Rot, tageBisSperre, true, false,
                tageBisSperre == 1 ? "! Lizenz abgelaufen – heute letzter Tag" : $"! Lizenz abgelaufen – noch {tageBisSperre} Tage nutzbar");

        return new LizenzStatus(LizenzAmpel.Rot, 0, true, true, "Lizenz abgelaufen");
    }

    public static string AblaufdatumText(ActivationRecord? record)
    {
        var d = ParseUtc(record?.ExpiresAtUtc);
        // Converted to local time before formatting, so the shown date can differ by one day from
        // the UTC date.
        return d is null ? "unbekannt" : d.Value.ToLocalTime().ToString("dd.MM.yyyy");
    }

    public static async Task<ActivationResult> ActivateAsync(string key, string companyName)
    {
        // Example: "abcd-ef 12" becomes "ABCDEF12"; this normalised form is sent to the server and
        // stored as Key.
        var normalizedKey = key.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
        var machineId = GetMachineId();

        try
        {
            var response = await Http.PostAsJsonAsync(
                ServerBaseUrl.TrimEnd('/') + "/activate",
                new { key = normalizedKey, companyName, machineId, appVersion = UpdateCheckService.GetCurrentVersion() });

            if (response.IsSuccessStatusCode)
            {
                // The body is read leniently; activation succeeds on any 2xx status even when the
                // body is missing or not JSON.
                var payload = await TryReadJson<ActivateResponse>(response);
                var record = new ActivationRecord(
                    normalizedKey,
                    companyName,
                    machineId,
                    DateTime.UtcNow.ToString("O"),
                    payload?.ExpiresAt,
                    payload?.KeyType,
                    DateTime.UtcNow.ToString("O"));

                SaveLocalActivation(record);
                return ActivationResult.Ok();
            }

            // The reason is read before the status checks, but 404 is tested first, so it wins
            // over any reason; then "deactivated", "expired", 409, and finally a generic message.
            var reason = await TryReadReason(response);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return ActivationResult.Fail("Der eingegebene Lizenzschlüssel wurde nicht gefunden. Bitte prüfen Sie die Eingabe.");
            if (reason == "deactivated")
                return ActivationResult.Fail("Dieser Lizenzschlüssel wurde deaktiviert. Bitte wenden Sie sich an Muster&Partner (support@muster-partner.example).");
            if (reason == "expired")
                return ActivationResult.Fail("Dieser Lizenzschlüssel ist abgelaufen. Bitte wenden Sie sich an Muster&Partner (support@muster-partner.example) für eine Verlängerung.");
            if (response.StatusCode == HttpStatusCode.Conflict)
                return ActivationResult.Fail("Dieser Lizenzschlüssel ist bereits auf einem anderen Gerät aktiviert. Bitte wenden Sie sich an Muster&Partner (support@muster-partner.example), um den Schlüssel zurückzusetzen.");
            return ActivationResult.Fail($"Aktivierung fehlgeschlagen (Serverfehler {response.StatusCode}).");
        }
        catch (Exception ex)
        {
            // Network errors and the 15 s client timeout both end here, with the exception message
            // shown to the user.
            return ActivationResult.Fail(
                "Keine Verbindung zum Aktivierungsserver möglich.\n\n" +
                "Bitte Internetverbindung prüfen und erneut versuchen.\n\n" +
                "Details: " + ex.Message);
        }
    }

    public static async Task<VerifyResult> VerifyAsync(ActivationRecord record)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var response = await Http.PostAsJsonAsync(
                ServerBaseUrl.TrimEnd('/') + "/verify",
                new { key = record.Key, machineId = record.MachineId, appVersion = UpdateCheckService.GetCurrentVersion() },
                cts.Token);

            // Non-success status codes count as unreachable rather than invalid, so server errors
            // do not invalidate a licence.
            if (!response.IsSuccessStatusCode)
                return VerifyResult.Unreachable();

            var payload = await response.Content.ReadFromJsonAsync<VerifyResponse>(cts.Token);
            if (payload is null)
                return VerifyResult.Unreachable();

            // A missing reason becomes "unknown", which TranslateInvalidReason maps to its default
            // text.
            return payload.Valid
                ? VerifyResult.Valid(payload.ExpiresAt, payload.KeyType)
                : VerifyResult.Invalid(payload.Reason ?? "unknown");
        }
        catch
        {
            return VerifyResult.Unreachable();
        }
    }

    /// <summary>
    /// Any code not listed here, including "unknown", gets the generic "nicht mehr gültig" text.
    /// </summary>
    public static string TranslateInvalidReason(string reason) => reason switch
    {
        "deactivated" => "Der Lizenzschlüssel wurde deaktiviert.",
        "expired" => "Der Lizenzschlüssel ist abgelaufen.",
        "reset" => "Der Lizenzschlüssel wurde zurückgesetzt.",
        "machine_mismatch" => "Der Lizenzschlüssel ist inzwischen auf einem anderen Gerät aktiv.",
        "not_found" => "Der Lizenzschlüssel wurde nicht gefunden.",
        _ => "Der Lizenzschlüssel ist nicht mehr gültig."
    };

    /// <summary>
    /// Returns null for a non-JSON body, a missing "reason" property, or a non-string value,
    /// because GetString throws in that case and the catch absorbs it.
    /// </summary>
    private static async Task<string?> TryReadReason(HttpResponseMessage response)
    {
        try
        {
            var json = await response.Content.ReadFromJsonAsync<JsonDocument>();
            if (json is not null && json.RootElement.TryGetProperty("reason", out var r))
                return r.GetString();
        }
        catch { /* ignore */ }
        return null;
    }

    private static async Task<T?> TryReadJson<T>(HttpResponseMessage response) where T : class
    {
        try { return await response.Content.ReadFromJsonAsync<T>(); } catch { return null; }
    }
}
