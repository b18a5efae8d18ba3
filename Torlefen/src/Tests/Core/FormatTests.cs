/*
 * Checks the Italian text formatting helpers against exact strings: money, percentages,
 * quantities, relative dates in the Rome time zone, percentage shares and log-line redaction.
 */
using Torlefen.Core;

namespace Torlefen.Tests.Core;

public class FormatTests
{
    /// <summary>
    /// The zone is looked up by IANA id so that short dates are worked out in Rome local time.
    /// </summary>
    private static readonly TimeZoneInfo Rome = TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome");

    [Fact]
    public void Signed_amounts_use_plus_and_the_unicode_minus()
    {
        // DiaryView colours exactly "[+−]digits[ €$]"; a rounding to zero carries no sign.
        Assert.Equal("+1.234,50\u00A0€", Format.Money(1234.5m, "EUR", sign: true));
        // At one decimal, -0.49 rounds to -0.5 and keeps the minus sign even without sign: true.
        Assert.Equal("−0,5\u00A0$", Format.Money(-0.49m, "USD", decimals: 1));
        // -0.001 rounds to 0.00, which is printed without a sign.
        Assert.Equal("0,00\u00A0€", Format.Money(-0.001m, "EUR", true));
        // The overview shortens a threshold by replacing the literal ",00%".
        Assert.Equal("−10,00%", Format.Percent(-10m, 2));
        Assert.Equal("5%", Format.Percent(5m, 0, false));
        // Thousands take a dot and decimals a comma, and the trailing zero of 1000.50 is dropped.
        Assert.Equal("1.000,5", Format.Quantity(1000.50m));
    }

    [Fact]
    public void Short_dates_start_with_oggi_or_ieri_and_long_dates_end_with_the_year()
    {
        var now = new DateTimeOffset(2024, 5, 20, 22, 30, 0, TimeSpan.Zero); // 00:30 on the 21st in Rome
        // Twenty minutes back is 00:10 in Rome, still the same local day, so it is Oggi.
        Assert.Equal("Oggi 00:10", Format.ShortDate(now.AddMinutes(-20), now, Rome, time: true));
        // Two hours back is 22:30 of the previous local day, so it becomes Ieri.
        Assert.StartsWith("Ieri ", Format.ShortDate(now.AddHours(-2), now, Rome, true), StringComparison.Ordinal);
        Assert.Equal("3 maggio", Format.ShortDate(new DateTimeOffset(2024, 5, 3, 10, 0, 0, TimeSpan.Zero), now, Rome));
        Assert.Equal("2023", Format.LongDate(new DateOnly(2023, 12, 1)).Split(' ')[^1]);
    }

    [Fact]
    public void Shares_are_percentages_that_add_up_to_one_hundred()
    {
        var shares = Format.Shares([1m, 1m, 1m]);
        Assert.Equal(100m, shares.Sum());
        // 33.3 three times makes 99.9; the missing tenth goes to the first share, so the total is
        // exactly 100.
        Assert.Equal([33.4m, 33.3m, 33.3m], shares);
        // All-zero inputs give all-zero shares instead of dividing by a zero total.
        Assert.Equal([0m, 0m], Format.Shares([0m, 0m]));
    }

    [Fact]
    public void Redact_masks_a_registered_secret_in_a_log_line()
    {
        Redactor.Register("tok-9f3Kq2LxVb");
        var line = Redactor.Redact("Telegram: POST bot/tok-9f3Kq2LxVb/sendMessage non riuscito");
        Assert.DoesNotContain("9f3Kq2LxVb", line, StringComparison.Ordinal);
        // The registered value must disappear from inside the line, with Mask standing in its
        // place.
        Assert.Contains(Redactor.Mask, line, StringComparison.Ordinal);
    }
}
