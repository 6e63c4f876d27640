/*
 * Exercises the shared preset manager. It covers saving, updating and deleting user presets,
 * checked through the change event and presets.json in the temporary ApplicationData folder. It
 * also covers the protection of factory presets and import and export through JSON and XML. Every
 * test works on the same Instance object.
 */
using System.Text.Json;
using CydeTec.Models;
using CydeTec.Services;
using Xunit;

namespace CydeTec.Tests
{
    public class PresetManagerTests
    {
        private static readonly PresetManager Presets = PresetManager.Instance;

        /// <summary>
        /// Reads the saved file straight from disk, so the assertions check what was written and
        /// not only the in-memory list.
        /// </summary>
        private static List<string> SavedNames()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CydeTec", "presets.json");
            return JsonSerializer.Deserialize<List<DspPreset>>(File.ReadAllText(file))!.Select(p => p.Name).ToList();
        }

        /// <summary>
        /// Builds a non-factory preset with a distinct value in every compared field, so a round
        /// trip that lost or swapped one of them would fail.
        /// </summary>
        private static DspPreset UserPreset(string name, float bass) => new DspPreset
        {
            Name = name, Description = "Prueba", HighPass = true, HighPassFreq = 80f, EqEnabled = true,
            BassGainDb = bass, WarmthGainDb = -1.5f, MidGainDb = 0.5f, TrebleGainDb = 4f,
            AgcEnabled = true, AgcDrive = 2.1f, LimiterEnabled = false, LimiterCeilingDb = -1f
        };

        [Fact]
        public void UserPresetIsListedAfterFactoryOnesUpdatedByNameAndDeleted()
        {
            int changes = 0;
            Action onChange = () => changes++;
            // The handler is removed in finally, so a failing assertion does not leave it counting
            // changes made by other tests.
            Presets.OnPresetsChanged += onChange;
            try
            {
                Presets.SaveOrUpdateUserPreset(UserPreset("Mi Emisora", 2f));
                var all = Presets.GetAllPresets();
                // At least two factory presets are expected first and the new user preset last.
                Assert.True(all.TakeWhile(p => p.IsFactory).Count() >= 2);
                Assert.Equal("Mi Emisora", all.SkipWhile(p => p.IsFactory).Last().Name);
                Assert.Contains("Mi Emisora", SavedNames());

                // Saving under the same name in another case is expected to update that preset in
                // place. Lookup ignores case, bass becomes 6, and both the list and the file keep
                // a single entry.
                Presets.SaveOrUpdateUserPreset(UserPreset("mi emisora", 6f));
                Assert.Equal(6f, Presets.FindPresetByName("MI EMISORA")!.BassGainDb);
                Assert.Single(Presets.GetAllPresets(), p => p.Name.Equals("mi emisora", StringComparison.OrdinalIgnoreCase));
                Assert.Single(SavedNames(), n => n.Equals("mi emisora", StringComparison.OrdinalIgnoreCase));

                // Deleting by the original casing must remove the preset now stored as mi emisora.
                Presets.DeleteUserPreset("Mi Emisora");
                Assert.Null(Presets.FindPresetByName("Mi Emisora"));
                Assert.DoesNotContain("mi emisora", SavedNames(), StringComparer.OrdinalIgnoreCase);
                // Three change events: the first save, the update and the delete.
                Assert.Equal(3, changes);
            }
            finally
            {
                Presets.OnPresetsChanged -= onChange;
            }
        }

        [Fact]
        public void FactoryPresetCannotBeDeletedAndUnknownNamesFindNothing()
        {
            var factory = Presets.GetDefaultPreset();
            // Deleting a factory preset is expected to do nothing, so the very same object is
            // still found under its upper-case name.
            Presets.DeleteUserPreset(factory.Name);

            Assert.Same(factory, Presets.FindPresetByName(factory.Name.ToUpperInvariant()));
            Assert.True(factory.IsFactory);
            Assert.Null(Presets.FindPresetByName(null));
            Assert.Null(Presets.FindPresetByName(" "));
            Assert.Null(Presets.FindPresetByName("No existe"));
        }

        [Fact]
        public void ExportThenImportGivesBackTheSameValuesAsJsonAndXml()
        {
            var original = UserPreset("Exportado", 3.5f);
            string json = PresetManager.ExportPresetToJson(original);
            // The XML holds the same values as the JSON export under another name. It has no
            // Description, and the comparison leaves that field out.
            string xml = $"<DspPreset><Name>Exportado XML</Name><HighPass>true</HighPass><HighPassFreq>80</HighPassFreq><EqEnabled>true</EqEnabled><BassGainDb>3.5</BassGainDb><WarmthGainDb>-1.5</WarmthGainDb><MidGainDb>0.5</MidGainDb><TrebleGainDb>4</TrebleGainDb><AgcEnabled>true</AgcEnabled><AgcDrive>2.1</AgcDrive><LimiterEnabled>false</LimiterEnabled><LimiterCeilingDb>-1</LimiterCeilingDb></DspPreset>";

            foreach (var (content, name) in new[] { (json, "Exportado"), (xml, "Exportado XML") })
            {
                var imported = Presets.ImportPreset(content, out string message);
                Assert.Contains(name, message);
                Assert.Equal(name, imported.Name);
                Assert.Equal(
                    (original.HighPass, original.HighPassFreq, original.EqEnabled, original.BassGainDb, original.WarmthGainDb, original.MidGainDb, original.TrebleGainDb, original.AgcEnabled, original.AgcDrive, original.LimiterEnabled, original.LimiterCeilingDb),
                    (imported.HighPass, imported.HighPassFreq, imported.EqEnabled, imported.BassGainDb, imported.WarmthGainDb, imported.MidGainDb, imported.TrebleGainDb, imported.AgcEnabled, imported.AgcDrive, imported.LimiterEnabled, imported.LimiterCeilingDb));
                Assert.False(Presets.FindPresetByName(name)!.IsFactory);
            }
        }

        [Fact]
        public void ImportKeepsFactoryPresetsNamesBlankOnesAndRefusesInvalidContent()
        {
            var factory = Presets.GetDefaultPreset();
            // Importing an exported factory preset is expected to add a user copy with the
            // (Importado) suffix and leave the factory preset in place. A blank name is expected
            // to become Preset importado.
            var renamed = Presets.ImportPreset(PresetManager.ExportPresetToJson(factory), out _);
            var unnamed = Presets.ImportPreset("{\"Name\": \"  \", \"BassGainDb\": 1}", out _);

            Assert.Equal(factory.Name + " (Importado)", renamed.Name);
            Assert.False(renamed.IsFactory);
            Assert.True(Presets.FindPresetByName(factory.Name)!.IsFactory);
            Assert.Equal("Preset importado", unnamed.Name);
            // Plain text, XML with another root element, and JSON null are each expected to throw.
            Assert.ThrowsAny<Exception>(() => Presets.ImportPreset("esto no es un preset", out _));
            Assert.ThrowsAny<Exception>(() => Presets.ImportPreset("<Otro><Name>x</Name></Otro>", out _));
            Assert.ThrowsAny<Exception>(() => Presets.ImportPreset("null", out _));
        }
    }
}
