using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DralaVik
{
    /// <summary>
    /// The main window, built in code like the tray menu. Closing only hides it unless AllowClose
    /// is set or the app is exiting.
    /// </summary>
    internal sealed class TelrafenWindow : Window
    {
        private readonly TrayApp _app;
        private bool _loading;

        private readonly StackPanel _signedOut = new StackPanel();
        private readonly StackPanel _signedIn = new StackPanel();
        private readonly TextBox _server = new TextBox();
        private readonly TextBox _code = new TextBox();
        private readonly PasswordBox _apiKey = new PasswordBox();
        private readonly TextBlock _loginMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _loginError = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };

        private readonly TextBlock _account = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
        private readonly TextBlock _lastSync = new TextBlock { Foreground = Brushes.Gray };
        private readonly Button _pause;

        private readonly TextBlock _usage = new TextBlock();
        private readonly TextBlock _counts = new TextBlock();
        private readonly CheckBox _keepNew = new CheckBox { Content = "新しいファイルもこのデバイスに保存する" };

        private readonly TextBox _letter = new TextBox { Width = 60, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBox _folder = new TextBox();
        private readonly TextBox _poll = new TextBox { Width = 60, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly CheckBox _startup = new CheckBox { Content = "Windows の起動時に開始する" };
        private readonly CheckBox _autoSync = new CheckBox { Content = "自動で同期する" };

        public TelrafenWindow(TrayApp app)
        {
            _app = app;
            Title = "DralaVik";
            Width = 480;
            SizeToContent = SizeToContent.Height;
            MaxHeight = SystemParameters.WorkArea.Height;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontSize = 13;

            // Signed out: server, browser sign-in, pasted code or URL, API key.
            _signedOut.Children.Add(Label("サーバー"));
            _signedOut.Children.Add(_server);
            _signedOut.Children.Add(Row(Command("サーバーを保存", () => _app.SetServerUrl(_server.Text.Trim()))));
            _signedOut.Children.Add(Row(Command("ブラウザでログイン", () => _app.BeginBrowserLoginAsync())));
            _signedOut.Children.Add(Label("接続コードまたは URL"));
            _signedOut.Children.Add(_code);
            _signedOut.Children.Add(Row(Command("コードで接続", () => _app.SubmitCodeAsync(_code.Text))));
            _signedOut.Children.Add(Label("API キー"));
            _signedOut.Children.Add(_apiKey);
            _signedOut.Children.Add(Row(Command("API キーで接続", () => _app.ConnectWithApiKeyAsync(_apiKey.Password))));
            _signedOut.Children.Add(_loginMessage);
            _signedOut.Children.Add(_loginError);

            // Signed in: account, status and the everyday actions.
            _pause = Command(string.Empty, () => { _app.TogglePause(); UpdateStatus(_app.StatusKind, _app.StatusText); });
            _signedIn.Children.Add(_account);
            _signedIn.Children.Add(_status);
            _signedIn.Children.Add(_lastSync);
            _signedIn.Children.Add(Row(
                Command("今すぐ同期", _app.SyncNow), _pause, Command("再接続", _app.RestartServices),
                Command("ドライブを開く", _app.OpenMappedDrive), Command("フォルダを開く", _app.OpenSyncFolder),
                Command("ログを開く", _app.OpenLog), Command("切断", _app.Disconnect)));

            var storage = new StackPanel();
            storage.Children.Add(_usage);
            storage.Children.Add(_counts);
            storage.Children.Add(Row(Command("すべてこのデバイスに保存", _app.DownloadAllFiles), Command("容量を空ける", _app.FreeUpSpace)));
            storage.Children.Add(_keepNew);
            _keepNew.Click += (s, e) => { if (!_loading) _app.ApplyDownloadMode(_keepNew.IsChecked == true); };
            _signedIn.Children.Add(new GroupBox { Header = "ストレージ", Content = storage, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(6) });

            var settings = new StackPanel();
            settings.Children.Add(Label("ドライブ文字"));
            settings.Children.Add(_letter);
            settings.Children.Add(Label("同期フォルダ"));
            settings.Children.Add(_folder);
            settings.Children.Add(Label("確認の間隔 (分)"));
            settings.Children.Add(_poll);
            settings.Children.Add(Row(Command("設定を保存", SaveSettings)));
            settings.Children.Add(_startup);
            settings.Children.Add(_autoSync);
            _startup.Click += (s, e) => { if (!_loading) _app.ApplyStartup(_startup.IsChecked == true); };
            _autoSync.Click += (s, e) => { if (!_loading) _app.ApplyAutoSync(_autoSync.IsChecked == true); };
            _signedIn.Children.Add(new GroupBox { Header = "設定", Content = settings, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(6) });

            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(new TextBlock { Text = "DralaVik", FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            root.Children.Add(_signedOut);
            root.Children.Add(_signedIn);
            root.Children.Add(new Separator { Margin = new Thickness(0, 12, 0, 0) });
            root.Children.Add(Row(Command("終了", _app.ExitApp)));
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        public bool AllowClose { get; set; }

        /// <summary>Fills every field from the app's config and state.</summary>
        public void RefreshFromApp()
        {
            var config = _app.Config;
            _loading = true;
            try
            {
                bool signedIn = _app.IsSignedIn;
                _signedOut.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
                _signedIn.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
                _server.Text = config.ServerUrl ?? string.Empty;
                _account.Text = "アカウント: " + (config.AccountEmail ?? "-") + "\n組織: " + (config.OrgName ?? config.OrgId ?? "-");
                _letter.Text = DriveMapper.NormalizeLetter(config.DriveLetter);
                _folder.Text = config.SyncFolder ?? string.Empty;
                _poll.Text = config.PollMinutes.ToString(CultureInfo.InvariantCulture);
                _startup.IsChecked = config.StartAtLogin;
                _autoSync.IsChecked = config.AutoSync;
                _keepNew.IsChecked = config.DownloadNewFiles;
            }
            finally { _loading = false; }
            UpdateStatus(_app.StatusKind, _app.StatusText);
            if (_app.IsSignedIn) RefreshStorage();
        }

        public void UpdateStatus(SyncStatusKind kind, string text)
        {
            _status.Text = text ?? string.Empty;
            _status.Foreground = kind == SyncStatusKind.Error ? Brushes.Firebrick
                : kind == SyncStatusKind.Syncing ? Brushes.SteelBlue
                : kind == SyncStatusKind.Paused ? Brushes.DarkGoldenrod : Brushes.SeaGreen;
            var last = _app.LastSync;
            _lastSync.Text = "最終同期: " + (last.HasValue ? last.Value.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) : "-");
            _pause.Content = _app.IsPaused ? "同期を再開" : "一時停止";
        }

        public void SetLoginError(string message)
        {
            _loginError.Text = message ?? string.Empty;
        }

        public void SetLoginMessage(string message)
        {
            _loginMessage.Text = message ?? string.Empty;
        }

        /// <summary>Called from worker threads, so it runs on the window's own dispatcher.</summary>
        public void RefreshStorage()
        {
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                int onlineOnly, onDevice;
                _app.GetLocalCounts(out onlineOnly, out onDevice);
                _counts.Text = "オンラインのみ: " + onlineOnly + " 件 / このデバイス: " + onDevice + " 件";
                var me = await _app.GetUsageAsync();
                _usage.Text = me == null ? "使用量: -" : "使用量: " + Size(me.UsedBytes) + " / " + (me.QuotaBytes > 0 ? Size(me.QuotaBytes) : "無制限");
            }));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!AllowClose && !_app.IsExiting)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        private void SaveSettings()
        {
            int poll;
            if (!int.TryParse(_poll.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out poll)) poll = _app.Config.PollMinutes;
            try
            {
                _app.SaveSettings(_letter.Text, _folder.Text.Trim(), _startup.IsChecked == true, _autoSync.IsChecked == true, poll);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "設定を保存できませんでした: " + ex.Message, "DralaVik", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static string Size(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int i = 0;
            while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
            return value.ToString(i == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + units[i];
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, Margin = new Thickness(0, 8, 0, 2) };
        }

        private static Button Command(string text, Action onClick)
        {
            var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 6, 0) };
            button.Click += (s, e) => onClick();
            return button;
        }

        private static WrapPanel Row(params UIElement[] items)
        {
            var row = new WrapPanel();
            foreach (var item in items) row.Children.Add(item);
            return row;
        }
    }
}
