using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Serialization;
using CydeTec.Models;

namespace CydeTec.Services
{
    /// <summary>
    /// Factory presets held in code plus the user's presets, kept in presets.json beside the
    /// settings. User presets are read on first use and written after each change.
    /// </summary>
    public class PresetManager
    {
        public static PresetManager Instance { get; } = new PresetManager();

        public event Action? OnPresetsChanged;

        private static readonly JsonSerializerOptions _readOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private static readonly JsonSerializerOptions _writeOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// The first one is the default. Each name starts with a marker that DspProcessorWindow
        /// strips when it suggests a name for a copy.
        /// </summary>
        private static readonly List<DspPreset> _factoryPresets = new List<DspPreset>
        {
            new DspPreset
            {
                Name = "📻 Radio FM",
                Description = "Sonido de radio FM: graves y brillo realzados, AGC y limitador activos.",
                IsFactory = true,
                HighPass = true,
                HighPassFreq = 30f,
                EqEnabled = true,
                BassGainDb = 3.0f,
                WarmthGainDb = 1.5f,
                MidGainDb = 2.0f,
                TrebleGainDb = 2.5f,
                AgcEnabled = true,
                AgcDrive = 1.3f,
                LimiterEnabled = true,
                LimiterCeilingDb = -0.5f
            },
            new DspPreset
            {
                Name = "⚪ Plano (sin procesamiento)",
                Description = "Señal original sin filtros, ecualización, AGC ni limitador.",
                IsFactory = true,
                HighPass = false,
                HighPassFreq = 30f,
                EqEnabled = false,
                AgcEnabled = false,
                AgcDrive = 1.0f,
                LimiterEnabled = false,
                LimiterCeilingDb = -0.5f
            }
        };

        private readonly object _lock = new object();
        private List<DspPreset>? _userPresets;

        private static string PresetsFile => Path.Combine(AppSettings.SettingsFolder, "presets.json");

        public List<DspPreset> GetAllPresets()
        {
            lock (_lock)
            {
                return _factoryPresets.Concat(UserPresets).ToList();
            }
        }

        public DspPreset? FindPresetByName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return GetAllPresets().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public DspPreset GetDefaultPreset() => _factoryPresets[0];

        public void SaveOrUpdateUserPreset(DspPreset preset)
        {
            lock (_lock)
            {
                StoreUserPreset(preset);
            }
            OnPresetsChanged?.Invoke();
        }

        /// <summary>
        /// Only user presets are searched, so a factory preset is never removed.
        /// </summary>
        public void DeleteUserPreset(string name)
        {
            lock (_lock)
            {
                if (UserPresets.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) == 0) return;
                WriteUserPresets();
            }
            OnPresetsChanged?.Invoke();
        }

        /// <summary>
        /// The body of a .titanpreset file.
        /// </summary>
        public static string ExportPresetToJson(DspPreset preset) => JsonSerializer.Serialize(preset, _writeOptions);

        /// <summary>
        /// Reads what ExportPresetToJson writes, or XML with the same element names under a
        /// DspPreset root, and stores it as a user preset. Anything else throws.
        /// </summary>
        public DspPreset ImportPreset(string content, out string message)
        {
            string text = (content ?? "").Trim();
            DspPreset? preset;
            if (text.StartsWith("<"))
            {
                using var reader = new StringReader(text);
                preset = (DspPreset?)new XmlSerializer(typeof(DspPreset)).Deserialize(reader);
            }
            else
            {
                preset = JsonSerializer.Deserialize<DspPreset>(text, _readOptions);
            }
            if (preset == null) throw new InvalidDataException("El archivo no contiene un preset válido.");

            preset.Name = string.IsNullOrWhiteSpace(preset.Name) ? "Preset importado" : preset.Name.Trim();
            // Un nombre de fábrica se renombra para no ocultar el preset original
            if (_factoryPresets.Any(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
            {
                preset.Name += " (Importado)";
            }

            lock (_lock)
            {
                StoreUserPreset(preset);
            }
            OnPresetsChanged?.Invoke();

            message = $"¡Preset \"{preset.Name}\" importado correctamente!";
            return preset;
        }

        /// <summary>
        /// Callers must hold _lock. A user preset of the same name (ignoring case) is replaced in
        /// place; otherwise the preset is added at the end.
        /// </summary>
        private void StoreUserPreset(DspPreset preset)
        {
            preset.IsFactory = false;
            int idx = UserPresets.FindIndex(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) UserPresets[idx] = preset;
            else UserPresets.Add(preset);
            WriteUserPresets();
        }

        /// <summary>
        /// Callers must hold _lock. A missing or unreadable file gives no user presets.
        /// </summary>
        private List<DspPreset> UserPresets
        {
            get
            {
                if (_userPresets == null)
                {
                    try
                    {
                        _userPresets = File.Exists(PresetsFile)
                            ? JsonSerializer.Deserialize<List<DspPreset>>(File.ReadAllText(PresetsFile), _readOptions)
                            : null;
                    }
                    catch { }
                    _userPresets ??= new List<DspPreset>();
                }
                return _userPresets;
            }
        }

        private void WriteUserPresets()
        {
            Directory.CreateDirectory(AppSettings.SettingsFolder);
            File.WriteAllText(PresetsFile, JsonSerializer.Serialize(UserPresets, _writeOptions));
        }
    }
}
