/*
 * Checks that the saved language choice round-trips through a file and that rows read in English.
 */
namespace LichTin.Tests;

public class LanguageTests
{
    [Fact]
    public void TheChoiceIsKeptAndRowsReadInEnglish()
    {
        // A fresh folder under the temp directory, so the file does not exist at first and the
        // first read gives false.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "language.txt");
        Assert.False(LanguageSettings.ReadEnglish(path));
        LanguageSettings.Save(path, true);
        Assert.True(LanguageSettings.ReadEnglish(path));
        LanguageSettings.Save(path, false);
        Assert.False(LanguageSettings.ReadEnglish(path));

        var at = Make.Utc(12, 4, 13, 30);
        // The last flag asks for English, where "+150.000" reads "+150,000" and the name carries
        // the month as 11/2026.
        var row = new EventRow(new Item(new Econ(at, "Nonfarm Payrolls (Mỹ)", "USD", "High", Actual: "+150.000"),
            FastReleases.Payroll, "u", "2026-11"), false, false, true);
        Assert.Equal(("+150,000", "High", "US nonfarm payrolls · 11/2026"), (row.Actual, row.Risk, row.Name));
        Assert.Equal("Actual source · BLS release", row.ActualInfo);
        // A row from the source named by ReleaseSources.AtlasName keeps its English title, and its
        // original line names both the feed and that source.
        var pipAtlas = new EventRow(new Item(new Econ(at, "German Prelim CPI m/m", "EUR", "Low", Actual: "0.1%"),
            ReleaseSources.AtlasName, "u"), false, false, true);
        Assert.Equal(("German Prelim CPI m/m", "Low", "German Prelim CPI m/m · Forex Factory via PipAtlas"),
            (pipAtlas.Name, pipAtlas.Risk, pipAtlas.Original));
    }
}
