using System;
using System.IO;
using EasyVideoCompressor.Models;
using Xunit;

namespace EasyVideoCompressor.Tests
{
    public class AppSettingsTests : IDisposable
    {
        private readonly string _home = Path.Combine(Path.GetTempPath(), "evc-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can put it back; when it was unset this is null, and setting null
        /// removes the variable again.
        /// </summary>
        private readonly string _old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public AppSettingsTests()
        {
            // AppPaths.DataDir lies under the user's ApplicationData folder, which on Linux
            // follows XDG_CONFIG_HOME when that folder exists.
            Directory.CreateDirectory(_home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);
            Directory.Delete(_home, true);
        }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            // Confirms the redirect took hold before saving, so the test never writes the user's
            // real settings.
            Assert.StartsWith(_home, AppPaths.DataDir);
            new AppSettings { Language = "en", Theme = ThemeManager.Claude }.Save();

            var Loaded = AppSettings.Load();
            Assert.Equal("en", Loaded.Language);
            Assert.Equal(ThemeManager.Claude, Loaded.Theme);
        }

        [Fact]
        public void MalformedFileGivesDefaults()
        {
            // Cut off mid-object, so parsing fails and Load has to fall back to the defaults.
            File.WriteAllText(Path.Combine(AppPaths.DataDir, "settings.json"), "{ \"language\": ");

            var Loaded = AppSettings.Load();
            Assert.Equal(AppSettings.DefaultLanguage, Loaded.Language);
            Assert.Equal(ThemeManager.Default, Loaded.Theme);
        }
    }
}
