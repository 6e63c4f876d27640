/*
 * Lets the user choose, edit, save, delete, import and export DSP presets, and pushes every change
 * straight into the shared audio service and the app settings. Choosing a preset copies its values
 * into sliders, checkboxes and the high-pass combo, hands the whole preset to the service and
 * records it as the current preset. Slider, checkbox and combo handlers then adjust single service
 * properties live. The _isUpdatingUi flag is raised whenever code sets controls itself, so those
 * handlers return early instead of applying each intermediate value. Save-as uses an in-window
 * overlay, not a separate dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CydeTec.Models;
using CydeTec.Services;

namespace CydeTec
{
    public partial class DspProcessorWindow : Window
    {
        /// <summary>
        /// Audio service shared with the rest of the app. Gains and stage switches set here take
        /// effect on live audio.
        /// </summary>
        private readonly AudioMeterService _audioMeterService;
        /// <summary>
        /// Settings object that is saved to persist the current preset name, stage switches and
        /// custom values across sessions.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// True while code, not the user, is changing controls. Every change handler returns early
        /// while it is set.
        /// </summary>
        private bool _isUpdatingUi;

        /// <summary>
        /// Raised with the preset name after a preset has been applied to the service and saved as
        /// current.
        /// </summary>
        public event Action<string>? OnPresetApplied;

        public DspProcessorWindow(AudioMeterService audioMeterService, AppSettings settings)
        {
            _audioMeterService = audioMeterService;
            _settings = settings;
            // Kept true through InitializeComponent, so handlers fired as XAML sets initial
            // control values do nothing.
            _isUpdatingUi = true;

            InitializeComponent();

            _isUpdatingUi = false;
            // The preset list is filled only once the window has loaded, and the preset last saved
            // as current is preselected.
            Loaded += OnWindowLoaded;
        }

        private void OnWindowLoaded(object? sender, RoutedEventArgs e)
        {
            ReloadPresetList(_settings.CurrentPresetName);
        }

        /// <summary>
        /// Refills the combo and selects the preset named selectPresetName. If no name is given or
        /// none matches, it selects index 0. Matching ignores case. If several names match, the
        /// last one wins because the loop keeps overwriting selectedIndex.
        /// </summary>
        private void ReloadPresetList(string? selectPresetName = null)
        {
            _isUpdatingUi = true;
            try
            {
                CmbPresets.Items.Clear();
                var allPresets = PresetManager.Instance.GetAllPresets();
                
                int selectedIndex = 0;
                for (int i = 0; i < allPresets.Count; i++)
                {
                    var p = allPresets[i];
                    CmbPresets.Items.Add(p.Name);
                    
                    if (!string.IsNullOrEmpty(selectPresetName) && string.Equals(p.Name, selectPresetName, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                    }
                }

                if (CmbPresets.Items.Count > 0)
                {
                    // Setting SelectedIndex fires SelectionChanged, but the raised flag makes that
                    // handler skip. The preset is applied once, by the explicit call after the
                    // finally block.
                    CmbPresets.SelectedIndex = selectedIndex;
                }
            }
            finally
            {
                _isUpdatingUi = false;
            }

            // With an empty list nothing is selected, so this call returns without touching the
            // service.
            ApplyCurrentSelectionToUi();
        }

        private void OnPresetSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUi) return;
            ApplyCurrentSelectionToUi();
        }

        /// <summary>
        /// Loads the selected preset into the controls, applies it to the service, saves it as
        /// current and notifies listeners. Reset also calls it, so unsaved slider and switch edits
        /// are replaced by the preset's stored values.
        /// </summary>
        private void ApplyCurrentSelectionToUi()
        {
            string? selectedName = CmbPresets.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(selectedName)) return;

            var preset = PresetManager.Instance.FindPresetByName(selectedName);
            if (preset == null) return;

            _isUpdatingUi = true;
            try
            {
                TxtPresetDescription.Text = preset.Description;
                // Factory presets cannot be deleted, because the button stays disabled while one
                // is selected.
                BtnDeletePreset.IsEnabled = !preset.IsFactory;

                // Configurar sliders y etiquetas numéricas
                SliderBass.Value = preset.BassGainDb;
                SliderWarmth.Value = preset.WarmthGainDb;
                SliderMid.Value = preset.MidGainDb;
                SliderTreble.Value = preset.TrebleGainDb;
                SliderAgcDrive.Value = preset.AgcDrive;

                TxtBassValue.Text = FormatDb(preset.BassGainDb);
                TxtWarmthValue.Text = FormatDb(preset.WarmthGainDb);
                TxtMidValue.Text = FormatDb(preset.MidGainDb);
                TxtTrebleValue.Text = FormatDb(preset.TrebleGainDb);
                TxtAgcValue.Text = $"{preset.AgcDrive:0.0}x";

                // Configurar switches acústicos
                ChkHighPass.IsChecked = preset.HighPass;
                ChkAgc.IsChecked = preset.AgcEnabled;
                ChkLimiter.IsChecked = preset.LimiterEnabled;
                // Bypass is shown as on only when all four stage flags are off. Save writes all
                // four as false when bypass is checked, so a saved bypassed preset reloads with
                // bypass checked.
                ChkBypass.IsChecked = (!preset.EqEnabled && !preset.AgcEnabled && !preset.LimiterEnabled && !preset.HighPass);

                // Any stored frequency of 70 Hz or more picks index 1, which the handlers map back
                // to 80 Hz. Below 70 picks index 0, meaning 30 Hz. For example, 75 is shown as 80
                // and 50 as 30.
                CmbHpFreq.SelectedIndex = preset.HighPassFreq >= 70f ? 1 : 0;

                // Aplicar en el servicio DSP en tiempo real inmediato
                _audioMeterService.ApplyPreset(preset);
                _settings.CurrentPresetName = preset.Name;
                _settings.Save();

                OnPresetApplied?.Invoke(preset.Name);
            }
            finally
            {
                _isUpdatingUi = false;
            }
        }

        private void OnBandValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null checks let the handler return if a slider fires before the named controls
            // or fields are assigned.
            if (_isUpdatingUi || _audioMeterService == null || _settings == null || SliderBass == null) return;
            
            float bass = (float)SliderBass.Value;
            float warmth = (float)SliderWarmth.Value;
            float mid = (float)SliderMid.Value;
            float treble = (float)SliderTreble.Value;
            float drive = (float)SliderAgcDrive.Value;

            TxtBassValue.Text = FormatDb(bass);
            TxtWarmthValue.Text = FormatDb(warmth);
            TxtMidValue.Text = FormatDb(mid);
            TxtTrebleValue.Text = FormatDb(treble);
            TxtAgcValue.Text = $"{drive:0.0}x";

            _audioMeterService.BassGainDb = bass;
            _audioMeterService.WarmthGainDb = warmth;
            _audioMeterService.MidGainDb = mid;
            _audioMeterService.TrebleGainDb = treble;
            _audioMeterService.AgcDrive = drive;
            // Gains are copied to the service first, then UpdateFilters rebuilds the filters with
            // all five values together.
            _audioMeterService.UpdateFilters();

            _settings.CustomBassDb = bass;
            _settings.CustomWarmthDb = warmth;
            _settings.CustomMidDb = mid;
            _settings.CustomTrebleDb = treble;
            // These Custom values are written here without calling Save. They are persisted by the
            // next Save, for example in OnCloseClick.
            _settings.CustomAgcDrive = drive;
        }

        private void OnOptionToggled(object sender, RoutedEventArgs e)
        {
            // The settings keep the raw checkbox states, while the service gets each state ANDed
            // with not-bypassed. Warmth is not touched here.
            if (_isUpdatingUi || _audioMeterService == null || _settings == null) return;

            bool hp = ChkHighPass.IsChecked == true;
            bool agc = ChkAgc.IsChecked == true;
            bool lim = ChkLimiter.IsChecked == true;
            // Con bypass activo las etapas siguen apagadas; las casillas se guardan para cuando se quite
            bool live = ChkBypass.IsChecked != true;

            _audioMeterService.DspHighPass = hp && live;
            _audioMeterService.DspAgc = agc && live;
            _audioMeterService.DspLimiter = lim && live;

            _settings.DspHighPass = hp;
            _settings.DspAgc = agc;
            _settings.DspLimiter = lim;
            _settings.Save();
        }

        private void OnHpFreqChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingUi || _audioMeterService == null || _settings == null || CmbHpFreq == null) return;
            
            // There are only two choices: index 1 means 80 Hz, and anything else, including no
            // selection, means 30 Hz.
            float freq = CmbHpFreq.SelectedIndex == 1 ? 80f : 30f;
            _audioMeterService.HighPassFreq = freq;
            _audioMeterService.UpdateFilters();

            _settings.CustomHighPassFreq = freq;
            _settings.Save();
        }

        private void OnBypassToggled(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingUi || _audioMeterService == null || _settings == null) return;

            // Bypass also turns warmth off in both the service and the settings. UpdateFilters is
            // called only in the branch that leaves bypass.
            if (ChkBypass.IsChecked == true)
            {
                _audioMeterService.DspHighPass = false;
                _audioMeterService.DspWarmth = false;
                _audioMeterService.DspAgc = false;
                _audioMeterService.DspLimiter = false;
                _settings.DspWarmth = false;
            }
            else
            {
                // Leaving bypass restores the stages from the checkboxes, which OnOptionToggled
                // kept up to date while bypassed. Warmth is switched back on regardless of its
                // earlier state.
                _audioMeterService.DspHighPass = ChkHighPass.IsChecked == true;
                _audioMeterService.DspWarmth = true;
                _audioMeterService.DspAgc = ChkAgc.IsChecked == true;
                _audioMeterService.DspLimiter = ChkLimiter.IsChecked == true;
                _audioMeterService.UpdateFilters();

                _settings.DspWarmth = true;
                _settings.DspHighPass = ChkHighPass.IsChecked == true;
                _settings.DspAgc = ChkAgc.IsChecked == true;
                _settings.DspLimiter = ChkLimiter.IsChecked == true;
            }
            
            _settings.Save();
        }

        // --- GESTIÓN DE PRESETS (GUARDAR, GUARDAR COMO, BORRAR) ---

        private void OnSavePresetClick(object sender, RoutedEventArgs e)
        {
            string? selectedName = CmbPresets.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(selectedName)) return;

            var preset = PresetManager.Instance.FindPresetByName(selectedName);
            
            // Si el preset actual es de fábrica, abrir diálogo "Guardar Como" automáticamente
            if (preset != null && preset.IsFactory)
            {
                TxtNewPresetName.Text = preset.Name.Replace("📻 ", "").Replace("🎙\uFE0F ", "").Replace("🔊 ", "")
                                                    .Replace("✨ ", "").Replace("⚡ ", "").Replace("⚪ ", "") + " (Personal)";
                TxtNewPresetDesc.Text = "Ajuste personalizado derivado de " + preset.Name;
                OverlaySaveAs.Visibility = Visibility.Visible;
                TxtNewPresetName.Focus();
                return;
            }

            // Actualizar preset de usuario existente
            var updated = new DspPreset
            {
                Name = selectedName,
                Description = TxtPresetDescription.Text,
                IsFactory = false,
                BassGainDb = (float)SliderBass.Value,
                WarmthGainDb = (float)SliderWarmth.Value,
                MidGainDb = (float)SliderMid.Value,
                TrebleGainDb = (float)SliderTreble.Value,
                HighPass = ChkHighPass.IsChecked == true && ChkBypass.IsChecked != true,
                HighPassFreq = CmbHpFreq.SelectedIndex == 1 ? 80f : 30f,
                EqEnabled = ChkBypass.IsChecked != true,
                AgcEnabled = ChkAgc.IsChecked == true && ChkBypass.IsChecked != true,
                AgcDrive = (float)SliderAgcDrive.Value,
                LimiterEnabled = ChkLimiter.IsChecked == true && ChkBypass.IsChecked != true,
                LimiterCeilingDb = -0.5f
            };

            PresetManager.Instance.SaveOrUpdateUserPreset(updated);
            MessageBox.Show($"¡Preset \"{updated.Name}\" guardado correctamente!", "CydeTec", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnSaveAsPresetClick(object sender, RoutedEventArgs e)
        {
            // "Mi Radio FM" is used as the base name only when nothing is selected in the combo.
            string? baseName = CmbPresets.SelectedItem?.ToString() ?? "Mi Radio FM";
            
            TxtNewPresetName.Text = baseName.Replace("📻 ", "").Replace("🎙\uFE0F ", "").Replace("🔊 ", "")
                                            .Replace("✨ ", "").Replace("⚡ ", "").Replace("⚪ ", "") + " - Mi Radio";
            TxtNewPresetDesc.Text = "Configuración acústica personalizada para mi emisora.";
            OverlaySaveAs.Visibility = Visibility.Visible;
            TxtNewPresetName.Focus();
            // The whole suggested name is selected, so typing replaces it.
            TxtNewPresetName.SelectAll();
        }

        private void OnConfirmSaveAsClick(object sender, RoutedEventArgs e)
        {
            string name = TxtNewPresetName.Text.Trim();
            // A blank or whitespace-only name shows a warning and leaves the overlay open for
            // another try.
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Por favor escribe un nombre válido para el preset.", "CydeTec", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var newPreset = new DspPreset
            {
                Name = name,
                Description = string.IsNullOrWhiteSpace(TxtNewPresetDesc.Text) ? "Preset personalizado de usuario" : TxtNewPresetDesc.Text.Trim(),
                IsFactory = false,
                BassGainDb = (float)SliderBass.Value,
                WarmthGainDb = (float)SliderWarmth.Value,
                MidGainDb = (float)SliderMid.Value,
                TrebleGainDb = (float)SliderTreble.Value,
                HighPass = ChkHighPass.IsChecked == true && ChkBypass.IsChecked != true,
                HighPassFreq = CmbHpFreq.SelectedIndex == 1 ? 80f : 30f,
                EqEnabled = ChkBypass.IsChecked != true,
                AgcEnabled = ChkAgc.IsChecked == true && ChkBypass.IsChecked != true,
                AgcDrive = (float)SliderAgcDrive.Value,
                LimiterEnabled = ChkLimiter.IsChecked == true && ChkBypass.IsChecked != true,
                LimiterCeilingDb = -0.5f
            };

            PresetManager.Instance.SaveOrUpdateUserPreset(newPreset);
            OverlaySaveAs.Visibility = Visibility.Collapsed;
            
            // Reloading with the new name selects it and applies it through
            // ApplyCurrentSelectionToUi, which also stores it as the current preset.
            ReloadPresetList(newPreset.Name);
            MessageBox.Show($"¡Nuevo preset \"{newPreset.Name}\" creado y activado!", "CydeTec", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void OnCancelSaveAsClick(object sender, RoutedEventArgs e)
        {
            OverlaySaveAs.Visibility = Visibility.Collapsed;
        }

        private void OnDeletePresetClick(object sender, RoutedEventArgs e)
        {
            string? selectedName = CmbPresets.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(selectedName)) return;

            var result = MessageBox.Show($"¿Deseas eliminar el preset \"{selectedName}\"?", "Confirmar Eliminación", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                PresetManager.Instance.DeleteUserPreset(selectedName);
                // No name is passed, so after deleting, the first preset in the list is selected
                // and applied.
                ReloadPresetList();
            }
        }

        // --- IMPORTACIÓN Y EXPORTACIÓN DE PRESETS (.titanpreset) ---

        private void OnExportPresetClick(object sender, RoutedEventArgs e)
        {
            string? selectedName = CmbPresets.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(selectedName)) return;

            var preset = PresetManager.Instance.FindPresetByName(selectedName);
            if (preset == null) return;

            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Exportar Preset Acústico Titan DSP",
                    Filter = "Preset Titan (*.titanpreset)|*.titanpreset|Archivo JSON (*.json)|*.json",
                    DefaultExt = ".titanpreset",
                    FileName = System.Text.RegularExpressions.Regex.Replace(preset.Name, @"[^\w\- ]", "").Trim() + ".titanpreset"
                };

                // ShowDialog returns a nullable bool, so a cancelled or closed dialog skips the
                // export.
                if (dlg.ShowDialog(this) == true)
                {
                    string json = PresetManager.ExportPresetToJson(preset);
                    System.IO.File.WriteAllText(dlg.FileName, json);
                    MessageBox.Show($"¡Preset \"{preset.Name}\" exportado correctamente!\n\nUbicación:\n{dlg.FileName}", 
                        "Exportar Preset - Titan Audio Encoder", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo exportar el preset: {ex.Message}", "Error al Exportar", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnImportPresetClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Importar Preset Acústico (Titan / Omnia / XML)",
                    Filter = "Presets de Audio (*.titanpreset;*.json;*.xml)|*.titanpreset;*.json;*.xml|Todos los archivos (*.*)|*.*",
                    Multiselect = false
                };

                if (dlg.ShowDialog(this) == true)
                {
                    string content = System.IO.File.ReadAllText(dlg.FileName);
                    // ImportPreset returns the preset together with a message for the user.
                    // Reloading with its name selects and applies it straight away.
                    var importedPreset = PresetManager.Instance.ImportPreset(content, out string msg);
                    ReloadPresetList(importedPreset.Name);
                    MessageBox.Show(msg, "Importar Preset - Titan Audio Encoder", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al importar el preset:\n{ex.Message}", "Importar Preset", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnResetPresetClick(object sender, RoutedEventArgs e)
        {
            ApplyCurrentSelectionToUi();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // Saves pending settings, including the Custom slider values that OnBandValueChanged
            // sets without saving.
            _settings.Save();
            Close();
        }

        /// <summary>
        /// The three format sections cover positive, negative and zero values: 3 gives "+3.0 dB",
        /// -2.4 gives "-2.4 dB" and 0 gives "0.0 dB".
        /// </summary>
        private static string FormatDb(float value) => $"{value:+0.0;-0.0;0.0} dB";
    }
}
