using System;
using System.IO;
using System.Text.Json;

namespace CydeTec.Models
{
    /// <summary>
    /// User settings, kept as settings.json in the roaming ApplicationData\CydeTec folder.
    /// </summary>
    public class AppSettings
    {
        // Servidor
        public string ServerHost { get; set; } = "";
        public string ServerType { get; set; } = "Icecast2";
        public int Port { get; set; } = 8000;
        public string Mountpoint { get; set; } = "/stream";
        public string Password { get; set; } = "";

        // Audio y codificador
        public string AudioDeviceName { get; set; } = "";
        public int AudioDeviceIndex { get; set; }
        public string Codec { get; set; } = "MP3";
        public string Channels { get; set; } = "Estéreo";
        public int Bitrate { get; set; } = 128;
        public int SampleRate { get; set; } = 44100;
        public float InputGainDb { get; set; }

        // DSP
        public string CurrentPresetName { get; set; } = "";
        public bool DspHighPass { get; set; } = true;
        public bool DspWarmth { get; set; } = true;
        public bool DspAgc { get; set; } = true;
        public bool DspLimiter { get; set; } = true;
        public float CustomBassDb { get; set; } = 3.0f;
        public float CustomWarmthDb { get; set; } = 1.5f;
        public float CustomMidDb { get; set; } = 2.0f;
        public float CustomTrebleDb { get; set; } = 2.5f;
        public float CustomAgcDrive { get; set; } = 1.3f;
        public float CustomHighPassFreq { get; set; } = 30.0f;

        // Metadatos y arranque
        public string MetadataFilePath { get; set; } = "";
        public bool AutoReconnect { get; set; } = true;
        public bool AutoConnectOnStartup { get; set; }
        public bool StartWithWindows { get; set; }
        public bool StartMinimized { get; set; }

        // Datos del stream
        public string StreamName { get; set; } = "CydeTec";
        public string StreamGenre { get; set; } = "Various";
        public string StreamUrl { get; set; } = "";
        public string StreamDescription { get; set; } = "";

        /// <summary>
        /// The roaming ApplicationData\CydeTec folder that SettingsWindow shows; presets live here too.
        /// </summary>
        internal static string SettingsFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CydeTec");

        private static string SettingsFile => Path.Combine(SettingsFolder, "settings.json");

        // Una sola instancia: System.Text.Json guarda en ella los metadatos del tipo
        private static readonly JsonSerializerOptions _writeOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// A missing or unreadable file gives the defaults, so start-up never fails on settings.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsFile)) ?? new AppSettings();
                }
            }
            catch { }
            return new AppSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(this, _writeOptions));
        }
    }
}
