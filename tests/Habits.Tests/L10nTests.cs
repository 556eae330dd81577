/*
 * Checks that switching the shared L10n language with Use changes plain strings, plural forms and
 * date formats, and that PluralCategory gives Romanian three categories while German splits only
 * one and other.
 */
using Xunit;
using ZaldaDex.Core;

namespace ZaldaDex.Habits.Tests;

public class L10nTests
{
    [Fact]
    public void OtherCataloguesAreReadWithTheirOwnPluralForms()
    {
        // The language is global to the process, so the finally block puts English back for the
        // tests that follow.
        try
        {
            L10n.Use("ro");
            Assert.Equal("Azi", L10n.L("tab_today"));
            Assert.Equal(["1 zi la rând", "2 zile la rând", "19 zile la rând", "20 de zile la rând"],
                new[] { 1, 2, 19, 20 }.Select(n => L10n.P("streak_days", n)));
            Assert.Equal("14 dec. 2026", Ui.Day("2026-12-14"));
            L10n.Use("de");
            Assert.Equal(["1 Tag in Folge", "2 Tage in Folge"], new[] { 1, 2 }.Select(n => L10n.P("streak_days", n)));
            Assert.Equal("3 von 5 diese Woche", L10n.L("this_week", 3, 5));
        }
        finally { L10n.Use("en"); }
    }

    /// <summary>
    /// The data shows Romanian's rule: 0 and 2 to 19 are few, also after whole hundreds (102, 119);
    /// 1 is one; 20 and 120 are other.
    /// </summary>
    [Theory]
    [InlineData(0, "few")]
    [InlineData(1, "one")]
    [InlineData(2, "few")]
    [InlineData(19, "few")]
    [InlineData(20, "other")]
    [InlineData(102, "few")]
    [InlineData(119, "few")]
    [InlineData(120, "other")]
    public void RomanianPluralCategories(int n, string category) =>
        Assert.Equal(category, L10n.PluralCategory(n, "ro"));

    [Fact]
    public void OtherLanguagesSplitOnlyOneAndOther() =>
        Assert.Equal(["other", "one", "other"], new[] { 0, 1, 2 }.Select(n => L10n.PluralCategory(n, "de")));
}
