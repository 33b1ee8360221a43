/*
 * Models a verification outcome with three states: valid with an optional expiry and key type,
 * invalid with a reason, or unreachable with no details.
 */
namespace KanalEigenueberwachung.Services;

public enum VerifyStatus { Valid, Invalid, Unreachable }

public record VerifyResponse(bool Valid, string? Reason, string? KeyType, string? ExpiresAt);

public class VerifyResult
{
    public VerifyStatus Status { get; private init; }
    public string? Reason { get; private init; }
    public string? ExpiresAtUtc { get; private init; }
    public string? KeyType { get; private init; }

    /// <summary>
    /// Each factory sets only the properties of its own state; the others stay null.
    /// </summary>
    public static VerifyResult Valid(string? expiresAtUtc = null, string? keyType = null) =>
        new() { Status = VerifyStatus.Valid, ExpiresAtUtc = expiresAtUtc, KeyType = keyType };

    public static VerifyResult Invalid(string reason) =>
        new() { Status = VerifyStatus.Invalid, Reason = reason };

    public static VerifyResult Unreachable() =>
        new() { Status = VerifyStatus.Unreachable };
}
