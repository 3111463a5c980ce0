/*
 * Tests date handling in FileValidator.Validate. Each test uses the standard configuration with
 * its date format swapped in, and a single row built around the date under test. It also tests
 * InvoiceFileParser.HasTimePart, which decides from a format alone whether dates carry a time.
 */
using DevTool.Services;

namespace DevTool.Tests;

/// <summary>How the importer reads dates and moves them into the site's time zone.</summary>
public class DateTests
{
    /// <summary>
    /// Replaces only the standard date format string in the JSON; the rest of the configuration
    /// stays standard.
    /// </summary>
    private static string Config(string format) => StarterFiles.StandardConfigurationJson().Replace("\"yyyy-MM-dd\"", $"\"{format}\"");

    private static string File(string date) =>
        "Vendor,InvoiceNumber,InvoiceDate,Store,Item,Description,Quantity,Price,Size,PackSize\n" +
        $"V,1,{date},S1,A,Apples,1,1.00,EA,1 ct\n";

    [Fact]
    public void A_date_without_a_time_stays_on_its_day_in_the_zone_and_a_time_is_converted()
    {
        var dateOnly = FileValidator.Validate(File("2026-01-05"), Config("yyyy-MM-dd"), "America/New_York").Invoices.Single();
        // A date alone keeps midnight on its own day, at the zone's offset of -5.
        Assert.Equal(new DateTimeOffset(2026, 1, 5, 0, 0, 0, TimeSpan.FromHours(-5)), dateOnly.InvoiceDate);
        Assert.False(dateOnly.InvoiceDateHasTime);

        var withTime = FileValidator.Validate(File("2026-01-05 12:00:00"), Config("yyyy-MM-dd HH:mm:ss"), "America/New_York").Invoices.Single();
        // The time is converted into the zone: noon in the file becomes 07:00 at offset -5, a
        // shift of five hours.
        Assert.Equal(new DateTimeOffset(2026, 1, 5, 7, 0, 0, TimeSpan.FromHours(-5)), withTime.InvoiceDate);
        Assert.True(withTime.InvoiceDateHasTime);
    }

    [Fact]
    public void An_unknown_zone_is_reported_on_the_time_zone_setting()
    {
        var report = FileValidator.Validate(File("2026-01-05"), Config("yyyy-MM-dd"), "Nowhere/City");

        var issue = Assert.Single(report.Issues);
        // The unknown zone gives the only issue, and it is reported on the TimeZoneId setting
        // rather than on a row.
        Assert.Equal(("TimeZoneId", IssueSeverity.Error, "TimeZone not found for Nowhere/City"), (issue.Field, issue.Severity, issue.Message));
    }

    /// <summary>
    /// Quoted literals such as 'hours' do not count. The single-letter standard formats count by
    /// what they stand for: "d" is the short date, and "g" adds a short time.
    /// </summary>
    [Theory]
    [InlineData("yyyy-MM-dd HH:mm", true)]
    [InlineData("dd 'hours' MM yyyy", false)]
    [InlineData("d", false)]
    [InlineData("g", true)]
    public void A_format_has_a_time_when_it_names_a_time_part_outside_quotes(string format, bool hasTime)
    {
        Assert.Equal(hasTime, Integration.Services.InvoiceFileParser.HasTimePart("x", format));
    }
}
