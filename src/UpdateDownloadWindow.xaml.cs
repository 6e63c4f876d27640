/*
 * Runs an in-app update as a dialog. Once the window loads, it resolves the download URL for the
 * current architecture and downloads the file through InAppUpdaterService with live progress. It
 * then asks that service to apply the update and shuts the application down on success. One
 * CancellationTokenSource links both the Cancel button and the window's close box to the running
 * download. _isUpdating tells the Closing handler whether there is still a download to cancel. On
 * a download error the window stays open with a Cerrar button, and a browser button offers the
 * manual route.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CydeTec.Models;
using CydeTec.Services;

namespace CydeTec
{
    public partial class UpdateDownloadWindow : Window
    {
        private readonly UpdateInfo _updateInfo;
        /// <summary>
        /// Created only when a download starts, so it stays null if the URL lookup fails.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set true when the download starts and false only after a download error, so closing
        /// after an error no longer cancels the token.
        /// </summary>
        private bool _isUpdating = false;

        public UpdateDownloadWindow(UpdateInfo updateInfo)
        {
            InitializeComponent();
            _updateInfo = updateInfo ?? throw new ArgumentNullException(nameof(updateInfo));

            // Mostrar arquitectura detectada
            TxtArchLabel.Text = $"[{_updateInfo.GetArchitectureName()}]";
            TxtStatusTitle.Text = $"Descargando CydeTec v{_updateInfo.LatestVersion}...";

            // Iniciar la descarga tan pronto como la ventana se inicialice
            this.Loaded += OnWindowLoaded;
            // Starting from Loaded rather than in the constructor means the download begins once
            // the window and its controls are loaded.
            this.Closing += OnWindowClosing;
        }

        /// <summary>
        /// This is async void because it is an event handler; StartDownloadAsync handles download
        /// failures in its own catch blocks.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            await StartDownloadAsync();
        }

        private async Task StartDownloadAsync()
        {
            string downloadUrl = _updateInfo.GetDownloadUrlForCurrentArch();
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                // Fallback seguro si por alguna razón no cargaron URLs dinámicas
                downloadUrl = Environment.Is64BitOperatingSystem
                    ? _updateInfo.DownloadUrlX64
                    : _updateInfo.DownloadUrlX86;
            }

            // Both the architecture lookup and the bitness fallback can come back empty. In that
            // case the dialog closes with false before any token is created.
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                MessageBox.Show("No se encontró la URL de descarga para tu sistema.", "Error de Actualización",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                DialogResult = false;
                Close();
                return;
            }

            _cts = new CancellationTokenSource();
            _isUpdating = true;

            // Progress<T> captures the UI context when it is created, so this callback runs on the
            // UI thread and can update controls directly.
            var progressReporter = new Progress<(long bytesReceived, long totalBytes, double percent, double speedBytesPerSecond)>(p =>
            {
                PbDownloadProgress.Value = p.percent;
                TxtPercent.Text = $"{(int)p.percent}%";

                // Formato de tamaño descargado/total en MB
                if (p.totalBytes > 0)
                {
                    // 1048576 bytes is one MiB; for example, 5,242,880 bytes shows as 5.0 MB.
                    double downloadedMb = p.bytesReceived / 1048576.0;
                    double totalMb = p.totalBytes / 1048576.0;
                    TxtBytesInfo.Text = $"{downloadedMb:F1} MB de {totalMb:F1} MB";
                }
                else
                {
                    // When the total size is unknown, only the received amount is shown.
                    double downloadedMb = p.bytesReceived / 1048576.0;
                    TxtBytesInfo.Text = $"{downloadedMb:F1} MB descargados";
                }

                // Formato de velocidad
                if (p.speedBytesPerSecond > 1048576.0)
                {
                    // Above one MiB per second the speed is shown in MB/s, otherwise in KB/s:
                    // 2,097,152 B/s shows 2.0 MB/s, and 512,000 B/s shows 500 KB/s.
                    TxtSpeedInfo.Text = $"{p.speedBytesPerSecond / 1048576.0:F1} MB/s";
                }
                else
                {
                    TxtSpeedInfo.Text = $"{p.speedBytesPerSecond / 1024.0:F0} KB/s";
                }
            });

            try
            {
                // Descargar actualización en segundo plano
                string tempDownloadedFile = await InAppUpdaterService.Instance.DownloadUpdateAsync(downloadUrl, progressReporter, _cts.Token);

                // Descarga completada con éxito
                TxtStatusTitle.Text = "¡Descarga completada! Instalando y reiniciando aplicación...";
                TxtFooterNote.Text = "Cerrando proceso y abriendo la nueva versión en 2 segundos...";
                // Once the file is complete, the Cancel button can no longer be used.
                BtnCancel.IsEnabled = false;
                PbDownloadProgress.Value = 100;
                TxtPercent.Text = "100%";

                // Breve pausa estética para que el usuario vea que la descarga llegó al 100%
                await Task.Delay(1200);

                // Ordenar al InAppUpdaterService aplicar el update
                if (InAppUpdaterService.ApplyUpdateAndRestart(tempDownloadedFile))
                {
                    // Terminar la aplicación para dejar libre el .exe
                    Application.Current.Shutdown();
                }
                else
                {
                    // If the service reports that it could not start the replacement, the user is
                    // pointed to the manual download and the dialog closes with false.
                    MessageBox.Show("Se descargó la actualización, pero no se pudo iniciar el proceso de reemplazo automático.\n" +
                                    "Puedes descargarla manualmente desde el navegador.", "Aviso de Actualización",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    DialogResult = false;
                    Close();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancel and the window's X close it before the download stops; a closed window
                // cannot take a DialogResult.
                if (IsVisible)
                {
                    DialogResult = false;
                    Close();
                }
            }
            catch (Exception ex)
            {
                _isUpdating = false;
                // The button is relabeled below but still runs CancelAndClose, which now only
                // closes the window because the download is over.
                MessageBox.Show($"No se pudo completar la descarga de la actualización:\n{ex.Message}\n\n" +
                                "Puedes intentar descargarlo manualmente en el navegador.", "Error de Descarga",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                
                // Cambiar el botón a "Cerrar" para que el usuario pueda salir
                BtnCancel.Content = "Cerrar";
            }
        }

        private void OnManualBrowserClick(object sender, RoutedEventArgs e)
        {
            // Declared outside the try so the error message can still show the URL for manual
            // copying.
            string url = "";
            try
            {
                url = _updateInfo.GetDownloadUrlForCurrentArch();
                if (string.IsNullOrWhiteSpace(url))
                {
                    // A generic downloads page, used when no architecture-specific URL is
                    // available.
                    url = "https://streams.example/descargas";
                }
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo abrir el navegador:\n{ex.Message}\n\nDescarga manual:\n{url}", "Error de Actualización",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            CancelAndClose();
        }

        /// <summary>
        /// This handler never sets e.Cancel, so the window always closes. It only signals the
        /// download to stop, and the OperationCanceledException path then finds the window no
        /// longer visible.
        /// </summary>
        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Si el usuario cierra con la 'X' cancelamos la operación
            if (_isUpdating && _cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }
        }

        /// <summary>
        /// Used by the Cancel button. It requests cancellation, ignoring any exception from Cancel,
        /// and then closes with false without waiting for the download task to observe it.
        /// </summary>
        private void CancelAndClose()
        {
            try
            {
                if (_cts != null && !_cts.IsCancellationRequested)
                {
                    _cts.Cancel();
                }
            }
            catch { }

            DialogResult = false;
            Close();
        }
    }
}
