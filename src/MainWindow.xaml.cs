/*
 * Drives the launcher's main window. On construction it loads settings, wires Updater events to
 * the progress bars and status label, applies the chosen language and starts an endless
 * server-status poll. The Start button runs the update check and, on success, launches the game
 * and shuts the launcher down. On failure it shows the error bar and turns Start into a retry
 * button. _isBusy and the error bar's visibility together decide which captions ApplyLocalization
 * shows, so it can be re-run after a language switch without losing the current state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ElveRo
{
    public partial class MainWindow : Window
    {
        private readonly ServerMonitor _monitor = new ServerMonitor();
        private readonly Updater _updater = new Updater();
        /// <summary>
        /// Set for the whole of an update run; it blocks re-entry into btnStart_Click and stops
        /// ApplyLocalization from overwriting live status text.
        /// </summary>
        private bool _isBusy = false;
        /// <summary>
        /// Remembered so ApplyLocalization can redraw the server label in a new language without
        /// waiting for the next poll.
        /// </summary>
        private bool _isServerOnline = false;

        public MainWindow()
        {
            // Set before any network use in this process; Updater.CheckAndDownload later narrows
            // it to TLS 1.2 only.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            
            InitializeComponent();
            // Config.Load must run before ApplyLocalization so the saved language is in effect for
            // the first captions.
            Config.Load();
            SetupEvents();
            ApplyLocalization();
            StartMonitoring();
        }

        private void ApplyLocalization()
        {
            btnOptions.Content = Localization.Get("OptionsBtn");
            if (errorBar.Visibility == Visibility.Visible) btnStart.Content = Localization.Get("RetryBtn");
            else btnStart.Content = Localization.Get("StartBtn");
            
            UpdateServerStatusUI(_isServerOnline);

            if (!_isBusy && errorBar.Visibility != Visibility.Visible)
                lblStatus.Text = Localization.Get("Ready");
        }

        private void UpdateServerStatusUI(bool online)
        {
            _isServerOnline = online;
            lblServerStatus.Text = online ? Localization.Get("Online") : Localization.Get("Offline");
            lblServerStatus.Foreground = online ? Brushes.LimeGreen : Brushes.LightCoral;
            
            // The dot takes the label's brush, green when online and light red when offline.
            if (statusDot != null)
            {
                statusDot.Fill = lblServerStatus.Foreground;
            }
        }

        // Events
        private void btnLangUA_Click(object sender, RoutedEventArgs e) { Config.CurrentLanguage = "UA"; Config.Save(); ApplyLocalization(); }
        private void btnLangEN_Click(object sender, RoutedEventArgs e) { Config.CurrentLanguage = "EN"; Config.Save(); ApplyLocalization(); }

        private void btnOptions_Click(object sender, RoutedEventArgs e) 
        {
            if (Overlay != null) Overlay.Visibility = Visibility.Visible;
            var opt = new OptionsWindow { Owner = this };
            opt.ShowDialog();
            if (Overlay != null) Overlay.Visibility = Visibility.Collapsed;
        }

        private async void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            // The error bar is hidden first so the finally block can tell a successful run from a
            // failed one by its visibility.
            errorBar.Visibility = Visibility.Collapsed;
            _isBusy = true;
            btnStart.IsEnabled = false;

            try
            {
                // Any exception from the check or the downloads lands in the catch below, which
                // shows its message in the error bar.
                await _updater.CheckAndDownload(); 
                lblStatus.Text = Localization.Get("UpToDate");
                await Task.Delay(1000);
                LaunchGame();
            }
            catch (Exception ex)
            {
                errorBar.Visibility = Visibility.Visible;
                lblStatus.Text = Localization.Get("UpdateError");
                lblErrorDetails.Text = ex.Message; 
                btnStart.Content = Localization.Get("RetryBtn");
                btnStart.IsEnabled = true;
            }
            finally { 
                _isBusy = false; 
                // The button is re-enabled with the start caption only after success; after a
                // failure the catch has already set the retry caption.
                if (errorBar.Visibility != Visibility.Visible) { btnStart.IsEnabled = true; btnStart.Content = Localization.Get("StartBtn"); }
            }
        }

        private void SetupEvents()
        {
            // These handlers set control properties directly, so the events must be raised on the
            // UI thread.
            _updater.OnStatusChanged += (msg) => lblStatus.Text = msg;
            // Total progress is a double and is truncated for the label, so 47.8 shows as 47%.
            _updater.OnTotalProgressChanged += (val) => { pbTotal.Value = val; lblTotalPercent.Text = $"{(int)val}%"; };
            _updater.OnCurrentFileProgressChanged += (val) => { pbCurrent.Value = val; lblCurrentPercent.Text = $"{val}%"; };
        }

        /// <summary>
        /// An async void loop with no exit that runs for the window's lifetime, waiting up to 10
        /// seconds per check and then 30 seconds before the next.
        /// </summary>
        private async void StartMonitoring()
        {
            while (true)
            {
                // 10 секунд таймаут на підключення
                bool online = await _monitor.IsServerOnline();
                UpdateServerStatusUI(online);
                
                // Пингуем кожні 30 секунд
                await Task.Delay(30000);
            }
        }

        private void LaunchGame()
        {
            if (File.Exists(Config.FullGameExePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Config.FullGameExePath,
                    WorkingDirectory = Config.AppPath
                });
                // The launcher exits right after starting the game process.
                Application.Current.Shutdown();
            }
            else
            {
                lblStatus.Text = Localization.Get("MainMissing");
                MessageBox.Show("Game executable not found!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
        
        private void btnClose_Click(object sender, RoutedEventArgs e) 
        { 
            Application.Current.Shutdown(); 
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
    }
}
