/*
 * Edits the caller's AppSettings in a dialog. The constructor fills the controls from that object
 * and from the startup registry check. Save writes the checkbox and stream fields back into the
 * same object, persists it, and then updates the Windows startup entry. Values assigned before a
 * failure in Save stay in memory even though the dialog remains open. DialogResult is true only
 * after a completed Save, and Cancel sets it to false. A badge beside the auto-start checkbox
 * mirrors its state in green or muted colors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using CydeTec.Models;
using CydeTec.Services;

namespace CydeTec
{
    public partial class SettingsWindow : Window
    {
        private readonly AppSettings _settings;
        private readonly string _appDataFolder;

        // Colores para el badge de estado de auto-inicio
        private static readonly SolidColorBrush _greenBg = new SolidColorBrush(Color.FromRgb(22, 78, 57));
        /// <summary>
        /// These brushes are static, so one set is shared by every SettingsWindow that is opened.
        /// </summary>
        private static readonly SolidColorBrush _greenBorder = new SolidColorBrush(Color.FromRgb(16, 185, 129));
        private static readonly SolidColorBrush _greenFg = new SolidColorBrush(Color.FromRgb(52, 211, 153));
        private static readonly SolidColorBrush _mutedBg = new SolidColorBrush(Color.FromRgb(24, 32, 47));
        private static readonly SolidColorBrush _mutedBorder = new SolidColorBrush(Color.FromRgb(51, 65, 85));
        private static readonly SolidColorBrush _mutedFg = new SolidColorBrush(Color.FromRgb(100, 116, 139));

        public SettingsWindow(AppSettings settings)
        {
            InitializeComponent();
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            // Localizar la ruta de ApplicationData para AppSettings
            string roamingFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The roaming application-data folder plus CydeTec. This path is shown in the window
            // and opened by the folder button, which creates it if it is missing.
            _appDataFolder = Path.Combine(roamingFolder, "CydeTec");

            // Mostrar la ruta local en la UI
            TxtConfigPath.Text = _appDataFolder;

            // Cargar propiedades guardadas actuales
            LoadSettingsToUi();
        }

        /// <summary>
        /// Must run after InitializeComponent, since it writes to the named controls.
        /// </summary>
        private void LoadSettingsToUi()
        {
            // Leer estado real en el Registro de Windows
            bool actualAutoStartState = WindowsStartupService.IsAutoStartEnabled();

            // Si el servicio indica que no existe, pero la propiedad local dice true, sincronizar
            if (!actualAutoStartState && _settings.StartWithWindows)
            {
                // The checkbox therefore shows enabled when either the startup check or the stored
                // StartWithWindows flag is true.
                actualAutoStartState = true;
            }

            ChkStartWithWindows.IsChecked = actualAutoStartState;
            ChkStartMinimized.IsChecked = _settings.StartMinimized;
            ChkAutoConnectOnStartup.IsChecked = _settings.AutoConnectOnStartup;

            // Cargar datos del stream
            TxtStreamName.Text = _settings.StreamName ?? "";
            // Null stored values appear as empty boxes; Save later replaces blank boxes with
            // defaults.
            TxtStreamGenre.Text = _settings.StreamGenre ?? "";
            TxtStreamUrl.Text = _settings.StreamUrl ?? "";

            UpdateStartupBadge(actualAutoStartState);
        }

        private void OnStartWithWindowsChanged(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) state counts as off. Only the badge changes here; nothing is
            // stored until Save.
            bool isEnabled = ChkStartWithWindows.IsChecked ?? false;
            UpdateStartupBadge(isEnabled);
        }

        private void UpdateStartupBadge(bool isEnabled)
        {
            // Returns early if the badge elements are not yet connected, which can happen when the
            // checkbox event fires while InitializeComponent is still building the window.
            if (BadgeStartupStatus == null || TxtStartupStatus == null) return;

            if (isEnabled)
            {
                BadgeStartupStatus.Background = _greenBg;
                BadgeStartupStatus.BorderBrush = _greenBorder;
                TxtStartupStatus.Text = "AUTO-START ACTIVO";
                TxtStartupStatus.Foreground = _greenFg;
            }
            else
            {
                BadgeStartupStatus.Background = _mutedBg;
                BadgeStartupStatus.BorderBrush = _mutedBorder;
                TxtStartupStatus.Text = "DESACTIVADO";
                TxtStartupStatus.Foreground = _mutedFg;
            }
        }

        private void OnOpenFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder is created first so the shell has an existing path to open;
                // UseShellExecute lets the system open it in its file manager.
                if (!Directory.Exists(_appDataFolder))
                {
                    Directory.CreateDirectory(_appDataFolder);
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = _appDataFolder,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                // A failure in either folder creation or process start is reported without closing
                // the window.
                MessageBox.Show($"No se pudo abrir la carpeta del sistema:\n{ex.Message}",
                    "Ajustes TITAN", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Null checkbox states are saved as false.
                bool reqAutoStart = ChkStartWithWindows.IsChecked ?? false;
                bool reqMinimized = ChkStartMinimized.IsChecked ?? false;
                bool reqAutoConnect = ChkAutoConnectOnStartup.IsChecked ?? false;

                // Refrescar propiedades en memoria
                _settings.StartWithWindows = reqAutoStart;
                _settings.StartMinimized = reqMinimized;
                _settings.AutoConnectOnStartup = reqAutoConnect;

                // Capturar datos del stream
                string newName = TxtStreamName.Text.Trim();
                string newGenre = TxtStreamGenre.Text.Trim();
                string newUrl = TxtStreamUrl.Text.Trim();

                // Aplicar valores seguros con defaults
                _settings.StreamName = !string.IsNullOrWhiteSpace(newName) ? newName : "CydeTec";
                // A blank or whitespace-only name becomes CydeTec, and a blank genre becomes
                // Various.
                _settings.StreamGenre = !string.IsNullOrWhiteSpace(newGenre) ? newGenre : "Various";
                
                if (!string.IsNullOrWhiteSpace(newUrl))
                {
                    // Normalizar URL: forzar HTTPS
                    if (newUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        newUrl = "https://" + newUrl.Substring(7);
                    }
                    else if (!newUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        newUrl = "https://" + newUrl.TrimStart('/');
                    }
                    _settings.StreamUrl = newUrl;
                }
                else
                {
                    // An empty box resets the URL to this default.
                    _settings.StreamUrl = "https://streams.example";
                }

                // Guardar estado local en AppSettings
                _settings.Save();

                // Aplicar o desregistrar en el Registro de Windows
                bool registrySuccess = WindowsStartupService.SetAutoStart(reqAutoStart, reqMinimized);
                // The settings are already saved by this point, so a registry failure only
                // produces a warning, and only when enabling. A failed disable is silent, and the
                // dialog still closes with true.
                if (!registrySuccess && reqAutoStart)
                {
                    MessageBox.Show("Se guardaron las preferencias locales, pero Windows no permitió actualizar la clave de arranque del Registro.",
                        "Aviso de Inicio de Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Reached only if nothing above threw. Any exception goes to the catch below and
                // leaves the window open for another attempt.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al guardar los ajustes:\n{ex.Message}",
                    "Error al Guardar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Cancel leaves the AppSettings object untouched, because only OnSaveClick writes to
            // it.
            DialogResult = false;
            Close();
        }
    }
}
