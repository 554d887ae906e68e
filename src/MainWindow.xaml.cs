/*
 * Drives the launcher window from startup to game launch. Settings are read from a JSON file when
 * the window is built, falling back to defaults. On load, a 200 ms timer starts copying the
 * updater's progress state onto the controls, while the window fetches the manifest, may hand over
 * to a newer launcher copy, loads news, and runs the game update on a pool thread. Then it enables
 * Play and may start the game at once. Closing the window cancels the shared token, which ends any
 * pending step silently through the OperationCanceledException catch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RalvoVio
{
    /// <summary>
    /// Launcher window: news, links, progress of the update, settings and the Play button.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly Updater _updater = new Updater();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// The timer ticks on the UI thread, so only ShowProgress touches the controls, while the
        /// updater only writes into its Progress object from another thread.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        /// <summary>
        /// Json.Load returns null for an unreadable file, as the tests show, and then defaults are
        /// used.
        /// </summary>
        private readonly LauncherSettings _settings = Json.Load<LauncherSettings>(Config.SettingsFile) ?? new LauncherSettings();
        /// <summary>
        /// Set in Window_Loaded and read by Play, which is reachable only once PlayButton is
        /// enabled after the update or through AutoPlay at that same point.
        /// </summary>
        private Manifest _manifest;

        public MainWindow()
        {
            InitializeComponent();
            Title = Config.Title;
            VersionText.Text = "Launcher " + App.Version;
            AutoPlayBox.IsChecked = _settings.AutoPlay;
            CloseOnPlayBox.IsChecked = _settings.CloseOnPlay;
            _timer.Tick += (s, e) => ShowProgress();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CancellationToken ct = _cts.Token;
            _timer.Start();
            try
            {
                _manifest = await _updater.GetManifestAsync(ct);
                LinksList.ItemsSource = _manifest.Links;
                // In DevMode the self-update is skipped; when it returns true, neither news nor
                // the game update runs.
                if (!App.DevMode && await SelfManager.UpdateSelfAsync(_updater, _manifest.Launcher, ct))
                {
                    // nowa kopia czeka na mutex, ta sie konczy
                    Application.Current.Shutdown();
                    return;
                }
                // News failures are caught here so they never stop the game update; a null result
                // leaves the list without items.
                try { NewsList.ItemsSource = (await _updater.GetNewsAsync(ct))?.News; }
                catch (UpdaterException ex) { Log.Write("Aktualnosci: " + ex.Message + " " + ex.InnerException?.Message); }

                // Task.Run keeps even the synchronous start of UpdateAsync off the UI thread, so
                // the window keeps repainting and the timer keeps ticking.
                await Task.Run(() => _updater.UpdateAsync(_manifest, App.RepairOnStart, ct));
                PlayButton.IsEnabled = true;
                if (_settings.AutoPlay) Play();
            }
            catch (UpdaterException ex)
            {
                Log.Write("Aktualizacja nieudana: " + ex.Message + " " + ex.InnerException?.Message);
                // The error message becomes the status text, which the final ShowProgress below
                // puts on screen.
                _updater.Progress.Status = ex.Message;
            }
            catch (OperationCanceledException) { }
            finally
            {
                // The last tick may predate the end of the update, so one more ShowProgress after
                // stopping shows the final state.
                _timer.Stop();
                ShowProgress();
            }
        }

        private void ShowProgress()
        {
            ProgressState p = _updater.Progress;
            StatusText.Text = p.Status;
            // For example, "map.dat  (3/10)" while downloading, otherwise empty.
            FileText.Text = p.Downloading ? p.FileName + "  (" + p.FilesDone + "/" + p.FilesCount + ")" : "";
            // At least 1 so that a zero total still gives the bar a valid range, for example
            // TotalTotal 0 gives Maximum 1 and an empty bar.
            FileBar.Maximum = Math.Max(1, p.FileTotal);
            FileBar.Value = p.FileDone;
            TotalBar.Maximum = Math.Max(1, p.TotalTotal);
            TotalBar.Value = p.TotalDone;
            FileBar.Visibility = TotalBar.Visibility = p.Downloading ? Visibility.Visible : Visibility.Hidden;
        }

        private void Play_Click(object sender, RoutedEventArgs e) { Play(); }

        private void Play()
        {
            string exe = Path.Combine(Config.GameDir, _manifest.Exe);
            try
            {
                // The working directory is the exe's folder so the game finds its files relative
                // to itself; the returned Process is disposed at once, since only the start is
                // needed.
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) })?.Dispose();
                Log.Write("Start gry: " + exe);
            }
            catch (Exception ex)
            {
                Log.Write("Start gry nieudany: " + ex.Message);
                MessageBox.Show("Nie udało się uruchomić gry:\n" + ex.Message, Config.Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Reached only after a successful start, because a failure returns above.
            if (_settings.CloseOnPlay) Close();
        }

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            // Each link button's DataContext is the LinkItem it was bound from through LinksList.
            Process.Start(((LinkItem)((Button)sender).DataContext).Url)?.Dispose();
        }

        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            // "== true" maps both unchecked and indeterminate (null) to false; every click of
            // either box rewrites the settings file.
            _settings.AutoPlay = AutoPlayBox.IsChecked == true;
            _settings.CloseOnPlay = CloseOnPlayBox.IsChecked == true;
            Json.Save(Config.SettingsFile, _settings);
        }

        // zamkniecie okna przerywa trwajace pobieranie
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) { _cts.Cancel(); }
    }
}
