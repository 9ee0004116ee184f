/*
 * Checks that Localizer returns Italian text unchanged, translates it to English when English is
 * set, passes unknown text through, and restores the choice from Saved.
 */
namespace AutoStack.Tests;

public class LocalizerTests
{
    [Fact]
    public void TranslatesAndRemembersTheLanguage()
    {
        // Language is static state, so it is set back to Italian even if an assertion fails.
        try
        {
            Localizer.English = false;
            Assert.Equal("Annulla", Localizer.T("Annulla"));
            Assert.Equal("SER: dimensioni 3x4 non valide", L.F("SER: dimensioni {0}x{1} non valide", 3, 4));
            Localizer.English = true;
            Assert.Equal("Cancel", Localizer.T("Annulla"));
            Assert.Equal("SER: invalid size 3x4", L.F("SER: dimensioni {0}x{1} non valide", 3, 4));
            Assert.Equal("testo sconosciuto", L.T("testo sconosciuto"));

            Localizer.Saved = "en";
            Localizer.English = false;
            Localizer.Init();
            Assert.True(Localizer.English);
            Localizer.Saved = "it";
            Localizer.Init();
            Assert.False(Localizer.English);
        }
        finally { Localizer.English = false; }
    }
}
