/*
 * Checks ActivationService's licence logic: the traffic-light status and block it derives from a
 * record's expiry and last-seen times, and how activation and verification report a licence server
 * that cannot be reached.
 */
using KanalEigenueberwachung.Services;
using Xunit;

namespace KanalEigenueberwachung.Tests;

public class ActivationServiceTests
{
    /// <summary>
    /// Builds a record whose expiry and last-seen stamps lie the given number of days from now, in
    /// round-trip "O" format; null leaves the stamp out.
    /// </summary>
    private static ActivationRecord Record(double? ablaufInTagen, double? zuletztInTagen = null) => new(
        "ABCDEFGHIJKLMNO", "Muster GmbH", "M", DateTime.UtcNow.ToString("O"),
        ablaufInTagen is null ? null : DateTime.UtcNow.AddDays(ablaufInTagen.Value).ToString("O"),
        LastSeenUtc: zuletztInTagen is null ? null : DateTime.UtcNow.AddDays(zuletztInTagen.Value).ToString("O"));

    /// <summary>
    /// After expiry the remaining days count down instead of going negative: one day past gives 2
    /// and is not blocked, four days past gives 0 and blocks.
    /// </summary>
    [Theory]
    [InlineData(30.0, LizenzAmpel.Gruen, 30, false, false)]
    [InlineData(5.0, LizenzAmpel.Gelb, 5, false, false)]
    [InlineData(-1.0, LizenzAmpel.Rot, 2, true, false)]
    [InlineData(-4.0, LizenzAmpel.Rot, 0, true, true)]
    public void GetLizenzStatus_FollowsTheDaysToExpiry(double ablaufInTagen, LizenzAmpel ampel, int restTage, bool abgelaufen, bool gesperrt)
    {
        var status = ActivationService.GetLizenzStatus(Record(ablaufInTagen));

        Assert.Equal((ampel, restTage, abgelaufen, gesperrt), (status.Ampel, status.RestTage!.Value, status.Abgelaufen, status.Gesperrt));
        Assert.Equal(gesperrt, ActivationService.Gesperrt(Record(ablaufInTagen)));
    }

    [Fact]
    public void GetLizenzStatus_WithoutRecord_IsBlocked()
    {
        Assert.True(ActivationService.GetLizenzStatus(null).Gesperrt);
    }

    [Fact]
    public void Gesperrt_WhenTheClockStandsMoreThanADayBehindLastSeen()
    {
        // A last-seen stamp two days ahead means the clock stands more than a day behind it, which
        // blocks; half a day does not.
        Assert.True(ActivationService.Gesperrt(Record(30, zuletztInTagen: 2)));
        Assert.False(ActivationService.Gesperrt(Record(30, zuletztInTagen: 0.5)));
    }

    [Fact]
    public async Task ActivateAsync_FailsWhenTheLicenceServerIsOutOfReach()
    {
        // Relies on no licence server being reachable from the test run.
        var ergebnis = await ActivationService.ActivateAsync("ABCDE-FGHIJ-KLMNO", "Muster GmbH");

        Assert.False(ergebnis.Success);
        Assert.StartsWith("Keine Verbindung zum Aktivierungsserver", ergebnis.ErrorMessage);
    }

    [Fact]
    public async Task VerifyAsync_AnswersUnreachable_WhenTheLicenceServerIsOutOfReach()
    {
        var ergebnis = await ActivationService.VerifyAsync(Record(30));

        Assert.Equal(VerifyStatus.Unreachable, ergebnis.Status);
    }
}
