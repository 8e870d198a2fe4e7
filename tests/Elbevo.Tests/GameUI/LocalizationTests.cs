/*
 * Checks the language packs through the static Localization service. Each test gets a fresh
 * temporary data folder with its own PlayerPrefs, and the language is reloaded from it, so every
 * test starts in English. One test switches the language and checks both the text and the stored
 * choice; the other checks that both packs define the same keys.
 */
using System.IO;
using System.Linq;
using Elbevo.Services;
using UnityEngine;
using Xunit;

namespace Elbevo.Tests.GameUI
{
    public class LocalizationTests
    {
        /// <summary>
        /// Sets the data path before starting the driver so that Reload reads the language from
        /// empty PlayerPrefs.
        /// </summary>
        public LocalizationTests()
        {
            Driver.DataPath = Path.Combine(Path.GetTempPath(), "elbevo-gameui-" + Path.GetRandomFileName());
            Driver.Start();
            Localization.Reload();
        }

        [Fact]
        public void SwitchingTheLanguageSwitchesAKeysText()
        {
            Assert.Equal("en", Localization.CurrentLanguageCode);
            Assert.Equal("Cancel", Localization.Get("ui.cancel"));

            Localization.CurrentLanguageCode = "de";

            Assert.Equal("Abbrechen", Localization.Get("ui.cancel"));
            // The setter also writes the choice to PlayerPrefs, which lets a later start come back
            // in the same language.
            Assert.Equal("de", PlayerPrefs.GetString("settings.language.code", null));
        }

        [Fact]
        public void BothPacksHoldTheSameKeys()
        {
            // Sorting both key lists makes the comparison ignore order, but a key listed twice
            // still makes them differ. Single throws if a code is missing or listed twice.
            var en = Localization.Languages.Single(l => l.code == "en").entries.Select(e => e.key).OrderBy(k => k);
            var de = Localization.Languages.Single(l => l.code == "de").entries.Select(e => e.key).OrderBy(k => k);
            Assert.Equal(en, de);
        }
    }
}
