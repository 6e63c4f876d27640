/*
 * Checks that settings survive Save then Load, and that a missing or truncated settings file gives
 * the defaults. It also checks that the vault matches a registered host whatever its scheme, case
 * or spacing, and that start-with-Windows reports failure where there is no registry. The settings
 * file lives under ApplicationData, which the test support points at a temporary folder.
 */
using CydeTec.Models;
using CydeTec.Services;
using Xunit;

namespace CydeTec.Tests
{
    public class SettingsTests
    {
        private static string SettingsFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CydeTec", "settings.json");

        [Fact]
        public void ServerAndEncoderSettingsSurviveSaveThenLoad()
        {
            var settings = new AppSettings
            {
                ServerHost = "radio.test",
                ServerType = "Shoutcast",
                Port = 8010,
                Mountpoint = "/live",
                Password = "dj:secret",
                Codec = "OPUS",
                Channels = "Mono",
                Bitrate = 64,
                SampleRate = 48000,
                DspAgc = false
            };
            settings.Save();

            var loaded = AppSettings.Load();

            Assert.Equal(("radio.test", "Shoutcast", 8010, "/live", "dj:secret"),
                (loaded.ServerHost, loaded.ServerType, loaded.Port, loaded.Mountpoint, loaded.Password));
            Assert.Equal(("OPUS", "Mono", 64, 48000, false),
                (loaded.Codec, loaded.Channels, loaded.Bitrate, loaded.SampleRate, loaded.DspAgc));
        }

        [Fact]
        public void MissingOrBrokenSettingsFileGivesTheDefaults()
        {
            // The folder is created first because File.Delete throws on a missing directory, while
            // a missing file alone is ignored.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.Delete(SettingsFile);
            var missing = AppSettings.Load();
            // Truncated JSON, so Load must fall back to the defaults instead of throwing.
            File.WriteAllText(SettingsFile, "{ \"Port\": ");
            var broken = AppSettings.Load();

            foreach (var s in new[] { missing, broken })
            {
                Assert.Equal(("Icecast2", 8000, "/stream", "MP3", 128, 44100), (s.ServerType, s.Port, s.Mountpoint, s.Codec, s.Bitrate, s.SampleRate));
                Assert.True(s.AutoReconnect && s.DspHighPass && s.DspWarmth && s.DspAgc && s.DspLimiter);
            }
        }

        [Fact]
        public void SecureVaultAuthorisesOnlyRegisteredHostsInAnyOfTheirForms()
        {
            SecureVault.RegisterAuthorizedServer("https://Vault.Test/");

            foreach (var form in new[] { "vault.test", " http://VAULT.test/ ", "https://vault.test", "icy://vault.test" })
            {
                Assert.True(SecureVault.IsServerAuthorized(form), form);
            }
            Assert.False(SecureVault.IsServerAuthorized("other.test"));
            // A blank registration must not make blank names authorised.
            SecureVault.RegisterAuthorizedServer("  ");
            Assert.False(SecureVault.IsServerAuthorized(""));
            Assert.False(SecureVault.IsServerAuthorized("  "));
        }

        [Fact]
        public void StartWithWindowsReportsFailureWhereThereIsNoRegistry()
        {
            // With no registry, both enabling autostart and querying it are expected to return
            // false.
            Assert.False(WindowsStartupService.SetAutoStart(true, true));
            Assert.False(WindowsStartupService.IsAutoStartEnabled());
        }
    }
}
