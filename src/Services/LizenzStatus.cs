/*
 * Declares a three-value enum and an immutable positional record grouping status values.
 */
namespace KanalEigenueberwachung.Services;

public enum LizenzAmpel { Gruen, Gelb, Rot }

/// <summary>
/// RestTage is nullable, so a status can carry no day count.
/// </summary>
public record LizenzStatus(
    LizenzAmpel Ampel,
    int? RestTage,
    bool Abgelaufen,
    bool Gesperrt,
    string Text);
