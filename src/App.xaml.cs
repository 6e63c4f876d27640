/*
 * Starts the WPF application: it makes the executable's folder the working directory, installs two
 * crash handlers and opens the main window. The handlers and the startup catch each overwrite
 * crash_log.txt under LocalApplicationData\CydeTec, so only the latest failure is kept. LogDebug
 * instead appends to debug_log.txt in the same folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace CydeTec
{
    public partial class App : Application
    {
        /// <summary>
        /// Creates the folder on every call, then appends one timestamped line. Any error is
        /// swallowed, so logging can never throw into the caller.
        /// </summary>
        public static void LogDebug(string message)
        {
            try
            {
                string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeTec");
                Directory.CreateDirectory(appDataFolder);
                File.AppendAllText(Path.Combine(appDataFolder, "debug_log.txt"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
            }
            catch { }
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            try
            {
                // Sets the working directory to the executable's folder so that relative paths
                // resolve there. The unhandled-exception handler depends on this for its second
                // crash_log.txt copy.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrWhiteSpace(baseDir) && Directory.Exists(baseDir))
                {
                    Directory.SetCurrentDirectory(baseDir);
                }
            }
            catch { }

            // Handles exceptions from any thread that reach the AppDomain. This event cannot stop
            // the process from ending, so the log is written before the message box is shown.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                try
                {
                    // ExceptionObject need not be an Exception; when the cast yields null, the
                    // fallback text is written instead.
                    string crashText = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR CRÍTICO NO CONTROLADO:\n{args.ExceptionObject as Exception ?? (object)"Error desconocido"}\n";
                    string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeTec");
                    Directory.CreateDirectory(appDataFolder);
                    string crashFile = Path.Combine(appDataFolder, "crash_log.txt");
                    File.WriteAllText(crashFile, crashText);
                    // Writes a second copy next to the executable, and its failure is ignored
                    // separately so the message box still appears.
                    try { File.WriteAllText("crash_log.txt", crashText); } catch { }

                    MessageBox.Show(
                        $"CydeTec ha detectado un error inesperado al iniciar:\n\n{(args.ExceptionObject as Exception)?.Message}\n\nDetalles técnicos guardados en:\n{crashFile}",
                        "Error Crítico - Titan Audio Encoder",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch { }
            };

            DispatcherUnhandledException += (s, args) =>
            {
                // Marking the exception handled keeps the application running after a UI-thread
                // error. Such errors therefore never reach the AppDomain handler above.
                args.Handled = true;
                string errorMsg = args.Exception?.Message ?? "Error desconocido";
                try
                {
                    string crashText = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR EN INTERFAZ (DISPATCHER):\n{args.Exception?.ToString()}\n";
                    string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeTec");
                    Directory.CreateDirectory(appDataFolder);
                    File.WriteAllText(Path.Combine(appDataFolder, "crash_log.txt"), crashText);
                }
                catch { }
                MessageBox.Show("Error en la aplicación:\n\n" + errorMsg, "CydeTec", MessageBoxButton.OK, MessageBoxImage.Warning);
            };

            try
            {
                MainWindow mainWindow = new MainWindow();
                this.MainWindow = mainWindow;
                mainWindow.Show();

                // The flag is matched case-insensitively. The window is shown first and then
                // minimized.
                if (e.Args != null && e.Args.Any(arg => string.Equals(arg, "--minimized", StringComparison.OrdinalIgnoreCase)))
                {
                    mainWindow.WindowState = WindowState.Minimized;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    string crashText = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR AL INICIAR MAINWINDOW:\n{ex}\n";
                    string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydeTec");
                    Directory.CreateDirectory(appDataFolder);
                    File.WriteAllText(Path.Combine(appDataFolder, "crash_log.txt"), crashText);
                }
                catch { }
                MessageBox.Show("Error al inicializar la interfaz gráfica:\n\n" + ex.Message, "CydeTec - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Sin ventana principal nada cerraría la aplicación
                Shutdown(1);
            }
        }

        /// <summary>
        /// Adds nothing beyond the base exit handling.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }
    }
}
