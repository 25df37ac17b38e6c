/*
 * Runs a tray-resident sync client: it owns the notification icon, the main window, both sign-in
 * flows and the sync services, and passes status between them. The constructor loads the config
 * and starts a single-instance pipe server whose messages reach HandleArgs. Start builds the tray,
 * then either starts services for a stored token or only maps the drive, and finally handles any
 * startup URI. Browser login saves a verifier and later exchanges the returned code; API-key login
 * validates the key first. Both then call StartServices. Watcher, poll timer and menu requests all
 * go through TriggerSync, which allows one run at a time. Every status change flows through
 * SetStatus to the tray text and the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Application = System.Windows.Application;

namespace DralaVik
{
    /// <summary>
    /// Dispose stops services without unmapping the drive and frees the cloud files object and
    /// tray. ExitApp is the path that unmaps the drive and shuts the application down.
    /// </summary>
    internal sealed class TrayApp : IDisposable
    {
        private readonly AppConfig _config;
        private readonly string[] _startupArgs;
        /// <summary>
        /// Guards _syncing, _pending and the replacement of _watcherTimer, which are touched from
        /// timer, watcher and task-pool threads.
        /// </summary>
        private readonly object _syncGate = new object();

        /// <summary>
        /// Null means not signed in. Each sign-in disposes the previous client before replacing it,
        /// and Disconnect disposes it and sets it to null.
        /// </summary>
        private ApiClient _api;
        /// <summary>
        /// Recreated by StartServices and dropped by StopServices; TriggerSync also creates one if
        /// none exists.
        /// </summary>
        private SyncEngine _engine;
        /// <summary>
        /// Survives StopServices. It is only replaced when the sync folder's full path changes, and
        /// it stays null when registration fails.
        /// </summary>
        private CloudFiles _cloud;

        private System.Windows.Forms.NotifyIcon _tray;
        private TelrafenWindow _window;
        private FileSystemWatcher _watcher;
        private System.Threading.Timer _pollTimer;
        /// <summary>
        /// One-shot debounce timer that OnFileEvent re-creates on every file event.
        /// </summary>
        private System.Threading.Timer _watcherTimer;
        /// <summary>
        /// Cancelled by StopServices, so a run already in progress observes cancellation through
        /// the token it captured.
        /// </summary>
        private CancellationTokenSource _syncCts;

        private bool _syncing;
        /// <summary>
        /// Set when a request arrives during a run; any number of such requests collapse into a
        /// single retry.
        /// </summary>
        private bool _pending;
        private bool _paused;
        /// <summary>
        /// Checked before a queued retry so that nothing new starts after ExitApp.
        /// </summary>
        private bool _exiting;
        private DateTime? _lastSync;
        private SyncStatusKind _statusKind;
        private string _statusText = "待機中";

        public TrayApp(string[] args)
        {
            // A null array becomes an empty one so the LINQ lookups in Start do not throw.
            _startupArgs = args ?? new string[0];
            _config = AppConfig.Load();
            // The server starts here, before Start runs; HandleArgs does nothing until an
            // Application exists.
            SingleInstancePipe.StartServer(HandleArgs);
        }

        public AppConfig Config { get { return _config; } }
        /// <summary>
        /// Requires both a stored token and a live client, so it reads false before Start creates
        /// the client, even when a token is saved.
        /// </summary>
        public bool IsSignedIn { get { return _config.IsSignedIn && _api != null; } }
        public bool IsPaused { get { return _paused; } }
        public DateTime? LastSync { get { return _lastSync; } }
        public string StatusText { get { return _statusText; } }
        public SyncStatusKind StatusKind { get { return _statusKind; } }

        public void Start()
        {
            // The tray is built first so that status updates raised later in Start have an icon
            // whose text they can set.
            BuildTray();
            AppConfig.RegisterProtocol();
            AppConfig.SetAutostart(_config.StartAtLogin);

            // With a token, StartServices maps the drive itself. Without one, the else branch maps
            // it anyway so the drive letter exists before login.
            if (_config.IsSignedIn)
            {
                _api = new ApiClient(_config.NormalizedServer, _config.Token);
                StartServices(true);
            }
            else
            {
                string mapError;
                if (!DriveMapper.Map(_config.DriveLetter, _config.SyncFolder, out mapError))
                    SetStatus(SyncStatusKind.Error, mapError);
                else
                    SetStatus(SyncStatusKind.Idle, DriveMapper.NormalizeLetter(_config.DriveLetter) + " を追加しました。ログインすると同期が始まります。");
            }

            // A protocol URI takes precedence over --background. With no URI, --background only
            // hides the window when already signed in; signed out, the window always opens.
            var uri = _startupArgs.FirstOrDefault(a => a.StartsWith("dralavik://", StringComparison.OrdinalIgnoreCase));
            bool background = _startupArgs.Any(a => string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase));
            if (uri != null)
            {
                ShowMainWindow();
                // Not awaited. HandleUriAsync catches its own errors and reports them through
                // SetLoginError.
                HandleUriAsync(uri);
            }
            else if (!_config.IsSignedIn || !background)
            {
                ShowMainWindow();
            }
        }

        private void BuildTray()
        {
            _tray = new System.Windows.Forms.NotifyIcon
            {
                Icon = IconFactory.CreateTrayIcon(),
                Text = "DralaVik",
                Visible = true
            };
            // Only a right-button release opens the menu; a double-click opens the main window
            // instead.
            _tray.MouseUp += (s, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Right)
                    ShowTrayMenu();
            };
            _tray.DoubleClick += (s, e) => ShowMainWindow();
            UpdateTrayText("待機中");

            System.Threading.Timer promote = null;
            // One-shot timer firing after 6000 ms. The captured local lets the callback dispose
            // its own timer, and the null check covers a callback that runs before the assignment.
            promote = new System.Threading.Timer(_ => { PromoteTrayIcon(); if (promote != null) promote.Dispose(); }, null, 6000, Timeout.Infinite);
        }

        // Windows hides new notification-area icons until the user moves them to the taskbar.
        // This is the exact toggle behind Settings > Personalization > Taskbar > Other system tray icons.
        private static void PromoteTrayIcon()
        {
            try
            {
                // The root is opened read-only; each per-icon subkey is then opened writable on
                // its own.
                using (var root = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings", false))
                {
                    if (root == null) return;
                    string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    foreach (var name in root.GetSubKeyNames())
                    {
                        using (var sub = root.OpenSubKey(name, true))
                        {
                            if (sub == null) continue;
                            // Entries are matched against this assembly's path case-insensitively;
                            // entries for other executables are skipped.
                            if (!string.Equals(sub.GetValue("ExecutablePath") as string, exe, StringComparison.OrdinalIgnoreCase)) continue;
                            var current = sub.GetValue("IsPromoted");
                            // Writes only when the value is missing, is not an int, or differs
                            // from 1, so repeated launches leave an already-promoted entry
                            // untouched.
                            if (!(current is int) || (int)current != 1)
                                sub.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Error("promote tray icon", ex); }
        }

        private void ShowTrayMenu()
        {
            // The menu is rebuilt on each right click so the header and pause item show the
            // current status and pause state.
            var menu = new ContextMenu();
            var style = new Style(typeof(MenuItem));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 7, 16, 7)));
            style.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
            // Keying the style by the MenuItem type makes it an implicit style for every item in
            // this menu.
            menu.Resources.Add(typeof(MenuItem), style);

            var header = new MenuItem
            {
                Header = "DralaVik ・ " + _statusText,
                IsEnabled = false,
                FontWeight = FontWeights.SemiBold
            };
            menu.Items.Add(header);
            menu.Items.Add(new Separator());

            var open = new MenuItem { Header = "DralaVik を開く" };
            open.Click += (s, e) => ShowMainWindow();
            menu.Items.Add(open);

            var driveItem = new MenuItem { Header = "ドライブを開く" };
            driveItem.Click += (s, e) => OpenMappedDrive();
            menu.Items.Add(driveItem);

            var sync = new MenuItem { Header = "今すぐ同期" };
            sync.Click += (s, e) => SyncNow();
            menu.Items.Add(sync);

            // The check mark mirrors _paused at build time; the click flips the state through
            // TogglePause, and the next rebuild shows the result.
            var pause = new MenuItem { Header = _paused ? "同期を再開" : "同期を一時停止", IsChecked = _paused, IsCheckable = true };
            pause.Click += (s, e) => TogglePause();
            menu.Items.Add(pause);

            menu.Items.Add(new Separator());

            var log = new MenuItem { Header = "ログを開く" };
            log.Click += (s, e) => OpenLog();
            menu.Items.Add(log);

            var exit = new MenuItem { Header = "終了" };
            exit.Click += (s, e) => ExitApp();
            menu.Items.Add(exit);

            // The WinForms cursor position is in screen coordinates, which AbsolutePoint placement
            // uses directly.
            System.Drawing.Point p = System.Windows.Forms.Cursor.Position;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
            menu.HorizontalOffset = p.X;
            menu.VerticalOffset = p.Y;
            menu.IsOpen = true;
        }

        public void ShowMainWindow()
        {
            // Created once and reused. It is refreshed before showing so a hidden window does not
            // display stale state.
            if (_window == null) _window = new TelrafenWindow(this);
            _window.RefreshFromApp();
            if (!_window.IsVisible) _window.Show();
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
        }

        private void HandleArgs(string[] args)
        {
            var app = Application.Current;
            if (app == null) return;
            // BeginInvoke moves the work onto the UI dispatcher, which the window methods require.
            // Both branches show the window; only the URI branch also exchanges a code.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                var u = (args ?? new string[0]).FirstOrDefault(a => a.StartsWith("dralavik://", StringComparison.OrdinalIgnoreCase));
                if (u != null)
                {
                    ShowMainWindow();
                    HandleUriAsync(u);
                }
                else ShowMainWindow();
            }));
        }

        /// <summary>
        /// Needs the verifier and timestamp saved by BeginBrowserLoginAsync. A missing verifier, a
        /// zero timestamp or an age over 15 minutes is rejected as expired. For example, a login
        /// started 16 minutes earlier gives TotalMinutes of 16, which is over 15, so the expiry
        /// message is shown.
        /// </summary>
        private async Task HandleUriAsync(string uri)
        {
            var code = QueryValue(uri, "code");
            if (string.IsNullOrEmpty(code))
            {
                SetLoginError("接続コードを受け取れませんでした。アプリからもう一度お試しください。");
                return;
            }
            var verifier = _config.PendingVerifier;
            var age = DateTime.UtcNow - TextUtil.FromUnixMs(_config.PendingAtMs);
            if (string.IsNullOrEmpty(verifier) || _config.PendingAtMs <= 0 || age.TotalMinutes > 15)
            {
                SetLoginError("接続コードの有効期限が切れました。アプリの「ブラウザでログイン」からやり直してください。");
                return;
            }
            try
            {
                SetLoginMessage("接続しています…");
                // Temporary client without a token, used only for the exchange and disposed when
                // the block ends.
                using (var api = new ApiClient(_config.NormalizedServer, null))
                {
                    var result = await api.ExchangeDesktopAsync(code, verifier, CancellationToken.None);
                    // An empty token throws into the catch below, so nothing is saved and the
                    // exception message is shown.
                    if (string.IsNullOrEmpty(result.Token)) throw new Exception("トークンを取得できませんでした");
                    _config.Token = result.Token;
                    _config.AccountEmail = result.Email;
                    // The pending values are cleared and saved before GetMeAsync. If that call
                    // then fails, the token stays saved but the verifier is gone, so a second
                    // exchange of the same code hits the expiry branch.
                    _config.PendingVerifier = null;
                    _config.PendingChallenge = null;
                    _config.PendingAtMs = 0;
                    _config.Save();

                    if (_api != null) _api.Dispose();
                    // This client outlives the block and becomes the shared one used by sync and
                    // hydration.
                    _api = new ApiClient(_config.NormalizedServer, result.Token);
                    var me = await _api.GetMeAsync(CancellationToken.None);
                    _config.AccountEmail = me.Email;
                    _config.OrgId = me.OrgId;
                    _config.OrgName = me.OrgName;
                    _config.SetupCompleted = true;
                    _config.Save();
                }
                // Runs after the temporary client is disposed and queues the "start" sync.
                StartServices(true);
                SetLoginError(null);
                SetLoginMessage("接続しました。");
                ShowMainWindow();
            }
            catch (Exception ex)
            {
                Log.Error("desktop exchange", ex);
                SetLoginError("接続できませんでした: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts either a bare code or a pasted string containing "code=". For example,
        /// "…?code=ab%2Fc&amp;x=1" yields "ab/c", which is escaped again and wrapped in a dralavik
        /// URI so HandleUriAsync parses it exactly like a protocol launch. Blank input returns
        /// silently. Input with "code=" but no '?' yields null and shows the error.
        /// </summary>
        public Task SubmitCodeAsync(string codeOrUrl)
        {
            var raw = (codeOrUrl ?? string.Empty).Trim();
            if (raw.Length == 0)
                return Task.CompletedTask;
            string code;
            if (raw.IndexOf("code=", StringComparison.OrdinalIgnoreCase) >= 0)
                code = QueryValue(raw, "code");
            else
                code = raw;
            if (string.IsNullOrEmpty(code))
            {
                SetLoginError("接続コードを確認できませんでした。");
                return Task.CompletedTask;
            }
            return HandleUriAsync("dralavik://auth?code=" + Uri.EscapeDataString(code));
        }

        /// <summary>
        /// Splits at the first '?', then on '&amp;'. The first part whose key matches
        /// case-insensitively wins, and parts beginning with '=' are skipped. "code=" returns an
        /// empty string. Unescape failures are swallowed and return null.
        /// </summary>
        private static string QueryValue(string uri, string key)
        {
            try
            {
                int q = uri.IndexOf('?');
                if (q < 0) return null;
                foreach (var part in uri.Substring(q + 1).Split('&'))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0 && string.Equals(part.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
                        return Uri.UnescapeDataString(part.Substring(eq + 1));
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only the SHA-256 challenge goes into the URL; the verifier stays in the config with its
        /// timestamp for the 15-minute check. A new call replaces any earlier pending verifier. No
        /// asynchronous work happens, so a completed task is returned.
        /// </summary>
        public Task BeginBrowserLoginAsync()
        {
            try
            {
                var verifier = MakeVerifier();
                var challenge = Sha256Hex(verifier);
                _config.PendingVerifier = verifier;
                _config.PendingChallenge = challenge;
                _config.PendingAtMs = TextUtil.ToUnixMs(DateTime.UtcNow);
                _config.Save();
                var url = _config.NormalizedServer + "/desktop-login?challenge=" + Uri.EscapeDataString(challenge);
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                SetLoginMessage("ブラウザでログインし、「この PC を接続する」を選んでください。");
                SetLoginError(null);
            }
            catch (Exception ex)
            {
                SetLoginError("ブラウザを開けませんでした: " + ex.Message);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// After trimming, keys shorter than 10 characters are refused. The key is validated with a
        /// temporary client before anything is written, so a failed call leaves the config
        /// unchanged. The key itself is stored as the token.
        /// </summary>
        public async Task ConnectWithApiKeyAsync(string apiKey)
        {
            apiKey = (apiKey ?? string.Empty).Trim();
            if (apiKey.Length < 10) { SetLoginError("API キーを入力してください。"); return; }
            try
            {
                SetLoginMessage("接続しています…");
                using (var api = new ApiClient(_config.NormalizedServer, apiKey))
                {
                    var me = await api.GetMeAsync(CancellationToken.None);
                    _config.Token = apiKey;
                    _config.AccountEmail = me.Email;
                    _config.OrgId = me.OrgId;
                    _config.OrgName = me.OrgName;
                    _config.SetupCompleted = true;
                    _config.Save();
                }
                if (_api != null) _api.Dispose();
                _api = new ApiClient(_config.NormalizedServer, apiKey);
                StartServices(true);
                SetLoginError(null);
                SetLoginMessage("接続しました。");
                ShowMainWindow();
            }
            catch (Exception ex)
            {
                SetLoginError("接続できませんでした: " + ex.Message);
            }
        }

        /// <summary>
        /// StopServices(true) unmaps the drive and disconnects cloud files while keeping the
        /// registration, which StartServices later reconnects through its IsReady branch.
        /// </summary>
        public void Disconnect()
        {
            StopServices(true);
            if (_api != null) { _api.Dispose(); _api = null; }
            _config.ClearAuth();
            _lastSync = null;
            SetStatus(SyncStatusKind.Idle, "未接続");
            if (_window != null) _window.RefreshFromApp();
        }

        /// <summary>
        /// Only persists the URL. The current client keeps its old server until the next sign-in
        /// builds a new one.
        /// </summary>
        public void SetServerUrl(string server)
        {
            _config.ServerUrl = server;
            _config.Save();
        }

        /// <summary>
        /// Stops existing services first without unmapping, so repeated calls never stack watchers,
        /// timers or engine handlers. A folder that cannot be created ends the method before cloud
        /// files or the engine are touched.
        /// </summary>
        private void StartServices(bool syncNow)
        {
            StopServices(false);
            if (_api == null) return;
            try { Directory.CreateDirectory(_config.SyncFolder); }
            catch (Exception ex)
            {
                Log.Error("create sync folder", ex);
                SetStatus(SyncStatusKind.Error, "同期フォルダを作成できません: " + ex.Message);
                return;
            }
            // Compares against the full path of the configured folder. A different root
            // unregisters and disposes the old instance before registering a new one.
            if (_cloud == null || !string.Equals(_cloud.Root, Path.GetFullPath(_config.SyncFolder), StringComparison.OrdinalIgnoreCase))
            {
                if (_cloud != null) { _cloud.Unregister(); _cloud.Dispose(); _cloud = null; }
                var cloud = new CloudFiles(_config.SyncFolder);
                cloud.SetDownloader(DownloadForHydration);
                string cloudError;
                // Kept only on success. Otherwise _cloud stays null and the engine below syncs
                // without placeholders.
                if (cloud.RegisterAndConnect(out cloudError)) _cloud = cloud;
                else
                {
                    cloud.Dispose();
                    Log.Write("cloud files unavailable: " + cloudError);
                    SetStatus(SyncStatusKind.Idle, "この PC ではオンデマンド表示を利用できません。通常の同期で動作します。");
                }
            }
            else if (!_cloud.IsReady)
            {
                // A sign-out disconnected it, so the same registration is connected again.
                string cloudError;
                if (!_cloud.RegisterAndConnect(out cloudError)) Log.Write("cloud files unavailable: " + cloudError);
            }
            // A new token source for this service lifetime; the previous one was cancelled and
            // disposed by StopServices.
            _syncCts = new CancellationTokenSource();
            _engine = new SyncEngine(_api, _config.SyncFolder, _cloud, _config.DownloadNewFiles);
            _engine.Status += OnEngineStatus;
            _engine.Failed += OnEngineFailed;
            AppConfig.SetAutostart(_config.StartAtLogin);
            string mapError;
            // A mapping failure only sets an error status; the watcher, timer and sync still
            // start.
            if (!DriveMapper.Map(_config.DriveLetter, _config.SyncFolder, out mapError))
                SetStatus(SyncStatusKind.Error, mapError);
            StartWatcher();
            RestartPollTimer();
            // When AutoSync is off, TriggerSync's filter drops the "start" reason, so no sync runs
            // here.
            if (syncNow) TriggerSync("start");
        }

        /// <summary>
        /// The watcher and timers go first so no new trigger fires, then cancellation is signalled.
        /// Engine handlers are detached, but a running task keeps its own engine and token
        /// references. Unmapping happens only on sign-out and exit.
        /// </summary>
        private void StopServices(bool unmap)
        {
            StopWatcher();
            if (_pollTimer != null) { _pollTimer.Dispose(); _pollTimer = null; }
            if (_watcherTimer != null) { _watcherTimer.Dispose(); _watcherTimer = null; }
            if (_syncCts != null) { try { _syncCts.Cancel(); } catch { } _syncCts.Dispose(); _syncCts = null; }
            if (_engine != null)
            {
                _engine.Status -= OnEngineStatus;
                _engine.Failed -= OnEngineFailed;
                _engine = null;
            }
            if (unmap)
            {
                DriveMapper.Unmap(_config.DriveLetter, _config.SyncFolder);
                if (_cloud != null) _cloud.Disconnect();
            }
        }

        /// <summary>
        /// Supplied to CloudFiles as its downloader. It blocks until the file is fully written to a
        /// unique temp path, returns that path, and throws when signed out.
        /// </summary>
        private string DownloadForHydration(string remoteId)
        {
            if (_api == null) throw new InvalidOperationException("not signed in");
            Directory.CreateDirectory(AppPaths.TempDir);
            var temp = Path.Combine(AppPaths.TempDir, "hydrate-" + Guid.NewGuid().ToString("N"));
            _api.DownloadFileAsync(remoteId, temp, CancellationToken.None).GetAwaiter().GetResult();
            return temp;
        }

        /// <summary>
        /// Persisted for future engines and pushed to the current one, if any.
        /// </summary>
        public void ApplyDownloadMode(bool keepLocal)
        {
            _config.DownloadNewFiles = keepLocal;
            _config.Save();
            if (_engine != null) _engine.KeepLocal = keepLocal;
        }

        /// <summary>
        /// The engine is captured so a concurrent StopServices cannot null it mid-run. HydrateAll
        /// reports each path, and a negative count means it refused because a sync was running. For
        /// example, 12 saved files produce "12 件…".
        /// </summary>
        public void DownloadAllFiles()
        {
            var engine = _engine;
            if (engine == null) return;
            SetStatus(SyncStatusKind.Syncing, "このデバイスに保存しています…");
            Task.Run(() =>
            {
                int count = engine.HydrateAll(path => SetStatus(SyncStatusKind.Syncing, "保存: " + path));
                SetStatus(SyncStatusKind.Idle, count < 0 ? "同期中は実行できません。完了後にもう一度お試しください。" : count + " 件をこのデバイスに保存しました");
                if (_window != null) _window.RefreshStorage();
            });
        }

        /// <summary>
        /// Same pattern as DownloadAllFiles, including the negative count meaning a sync was in
        /// progress.
        /// </summary>
        public void FreeUpSpace()
        {
            var engine = _engine;
            if (engine == null) return;
            SetStatus(SyncStatusKind.Syncing, "容量を空けています…");
            Task.Run(() =>
            {
                int count = engine.FreeUpSpace(path => SetStatus(SyncStatusKind.Syncing, "解放: " + path));
                SetStatus(SyncStatusKind.Idle, count < 0 ? "同期中は実行できません。完了後にもう一度お試しください。" : count + " 件をオンラインのみにしました");
                if (_window != null) _window.RefreshStorage();
            });
        }

        /// <summary>
        /// Returns null both when signed out and on any failure, so callers cannot tell the two
        /// apart.
        /// </summary>
        public async Task<MeResult> GetUsageAsync()
        {
            var api = _api;
            if (api == null) return null;
            try { return await api.GetMeAsync(CancellationToken.None); }
            catch { return null; }
        }

        /// <summary>
        /// Reports zero for both counts when no engine exists.
        /// </summary>
        public void GetLocalCounts(out int onlineOnly, out int onDevice)
        {
            var engine = _engine;
            if (engine == null) { onlineOnly = 0; onDevice = 0; return; }
            engine.GetLocalCounts(out onlineOnly, out onDevice);
        }

        public void RestartServices()
        {
            StartServices(true);
            SetStatus(SyncStatusKind.Idle, "設定を保存しました");
        }

        /// <summary>
        /// No timer is created when AutoSync is off. The period is at least one minute, so
        /// PollMinutes of 0 or -5 both poll every minute. The first tick comes after 3 seconds.
        /// </summary>
        private void RestartPollTimer()
        {
            if (_pollTimer != null) { _pollTimer.Dispose(); _pollTimer = null; }
            if (!_config.AutoSync) return;
            var period = TimeSpan.FromMinutes(Math.Max(1, _config.PollMinutes));
            _pollTimer = new System.Threading.Timer(_ => TriggerSync("poll"), null,
                TimeSpan.FromSeconds(3), period);
        }

        private void StartWatcher()
        {
            try
            {
                // Watches the whole tree for name, size and write changes with a 64 KB buffer. If
                // construction fails, _watcher stays unset and polling alone drives sync.
                _watcher = new FileSystemWatcher(_config.SyncFolder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024,
                    EnableRaisingEvents = true
                };
                _watcher.Changed += OnFileEvent;
                _watcher.Created += OnFileEvent;
                _watcher.Deleted += OnFileEvent;
                _watcher.Renamed += OnFileEvent;
                _watcher.Error += (s, e) => Log.Error("watcher", e.GetException());
            }
            catch (Exception ex) { Log.Error("start watcher", ex); }
        }

        private void StopWatcher()
        {
            if (_watcher == null) return;
            try { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); }
            catch { }
            _watcher = null;
        }

        /// <summary>
        /// Raised on watcher threads. Only the last path segment is checked against ignored names.
        /// Each event replaces the timer, so events at 0, 1 and 2 seconds produce one sync at 6
        /// seconds.
        /// </summary>
        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            if (_paused || !_config.AutoSync) return;
            string name = Path.GetFileName(e.Name ?? string.Empty);
            if (TextUtil.IsIgnoredName(name)) return;
            // Debounce: many small writes (copying 2 GB) should produce ONE sync.
            lock (_syncGate)
            {
                if (_watcherTimer != null) _watcherTimer.Dispose();
                _watcherTimer = new System.Threading.Timer(_ => TriggerSync("watch"), null,
                    TimeSpan.FromSeconds(4), Timeout.InfiniteTimeSpan);
            }
        }

        public void SyncNow()
        {
            TriggerSync("manual");
        }

        /// <summary>
        /// Reasons used here are manual, start, login, poll, watch, retry and resume. The paused
        /// check comes before the gate, so paused requests never set _pending.
        /// </summary>
        private void TriggerSync(string reason)
        {
            if (_api == null || !_config.IsSignedIn) return;
            if (reason == "manual" || reason == "start" || reason == "login") Log.Write("sync requested (" + reason + ")");
            if (_paused) { SetStatus(SyncStatusKind.Paused, "同期は一時停止中です"); return; }
            // With auto-sync off, only manual and login requests go through, and the retry of
            // one that was queued during a run.
            if (!_config.AutoSync && reason != "manual" && reason != "login" && reason != "retry") return;
            lock (_syncGate)
            {
                // A request during a run only marks a retry, and only one retry is kept however
                // many arrive.
                if (_syncing) { _pending = true; return; }
                _syncing = true;
            }
            // Covers a request that arrives while no engine exists. This engine gets the same
            // handlers as one from StartServices.
            if (_engine == null)
            {
                _engine = new SyncEngine(_api, _config.SyncFolder, _cloud, _config.DownloadNewFiles);
                _engine.Status += OnEngineStatus;
                _engine.Failed += OnEngineFailed;
            }
            SetStatus(SyncStatusKind.Syncing, "同期しています…");
            var engine = _engine;
            // The token is taken once per run; with no source, the run cannot be cancelled.
            var token = _syncCts != null ? _syncCts.Token : CancellationToken.None;
            Task.Run(async () =>
            {
                try
                {
                    var result = await engine.SyncAsync(token);
                    // Set only after SyncAsync returns, so failed or cancelled runs keep the
                    // previous time.
                    _lastSync = DateTime.Now;
                    // A null result leaves the last engine status on screen.
                    if (result != null && result.PausedForRestore)
                        SetStatus(SyncStatusKind.Idle, "復元待ちのファイルがあります");
                    else if (result != null)
                        SetStatus(SyncStatusKind.Idle, result.Summary);
                }
                catch (OperationCanceledException) { SetStatus(SyncStatusKind.Idle, "同期を中止しました"); }
                catch (ApiException ex)
                {
                    // A 401 status is reported as an expired login rather than as a generic error.
                    if (ex.StatusCode == 401)
                        SetStatus(SyncStatusKind.Error, "ログインの有効期限が切れました。再接続してください。");
                    else
                        SetStatus(SyncStatusKind.Error, "同期エラー: " + ex.Message);
                }
                catch (Exception ex) { SetStatus(SyncStatusKind.Error, "同期エラー: " + ex.Message); }
                finally
                {
                    bool redo;
                    // The flags are cleared under the gate so a request racing with the end of a
                    // run is either queued or starts a fresh run, never both.
                    lock (_syncGate) { _syncing = false; redo = _pending; _pending = false; }
                    // The "retry" reason passes the AutoSync filter, so a queued request still
                    // runs with auto-sync off; nothing runs after ExitApp.
                    if (redo && !_exiting) TriggerSync("retry");
                }
            });
        }

        /// <summary>
        /// Resuming requests a sync with the "resume" reason, which is dropped when AutoSync is
        /// off.
        /// </summary>
        public void TogglePause()
        {
            _paused = !_paused;
            if (_paused) SetStatus(SyncStatusKind.Paused, "一時停止中");
            else { SetStatus(SyncStatusKind.Idle, "再開しました"); TriggerSync("resume"); }
        }

        private void OnEngineStatus(string message)
        {
            // Engine messages are shown only while a run is active, so messages arriving after
            // _syncing is cleared do not overwrite the final summary.
            if (_syncing) SetStatus(SyncStatusKind.Syncing, message);
        }

        private void OnEngineFailed(Exception ex)
        {
            SetStatus(SyncStatusKind.Error, "同期エラー: " + ex.Message);
        }

        /// <summary>
        /// The fields update immediately on the calling thread; the tray and window update later on
        /// the dispatcher. Without an Application, only the tray text is set, on the caller's
        /// thread.
        /// </summary>
        private void SetStatus(SyncStatusKind kind, string text)
        {
            _statusKind = kind;
            _statusText = text;
            var app = Application.Current;
            if (app == null) { UpdateTrayText(text); return; }
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateTrayText(text);
                if (_window != null) _window.UpdateStatus(kind, text);
            }));
        }

        private void UpdateTrayText(string text)
        {
            if (_tray == null) return;
            string t = "DralaVik — " + (text ?? string.Empty);
            // Text longer than 63 characters is cut to 60 plus an ellipsis, so 70 characters
            // become 61. The setter is also wrapped so any rejection is ignored.
            if (t.Length > 63) t = t.Substring(0, 60) + "…";
            try { _tray.Text = t; } catch { }
        }

        private void SetLoginError(string message)
        {
            var app = Application.Current;
            if (app == null) return;
            // Does nothing without an Application or an open window, so login messages raised
            // before the window exists are lost.
            app.Dispatcher.BeginInvoke(new Action(() => { if (_window != null) _window.SetLoginError(message); }));
        }

        private void SetLoginMessage(string message)
        {
            var app = Application.Current;
            if (app == null) return;
            app.Dispatcher.BeginInvoke(new Action(() => { if (_window != null) _window.SetLoginMessage(message); }));
        }

        /// <summary>
        /// The drive root opens only when the letter currently has a mapping target; otherwise, or
        /// on error, the sync folder opens instead.
        /// </summary>
        public void OpenMappedDrive()
        {
            string letter = DriveMapper.NormalizeLetter(_config.DriveLetter);
            try
            {
                if (DriveMapper.GetTarget(letter) != null)
                {
                    Process.Start("explorer.exe", letter + "\\");
                    return;
                }
            }
            catch (Exception ex) { Log.Error("open drive", ex); }
            OpenSyncFolder();
        }

        public void OpenSyncFolder()
        {
            try
            {
                // The folder is created first so Explorer always has a target; the quotes keep
                // paths with spaces intact.
                Directory.CreateDirectory(_config.SyncFolder);
                Process.Start("explorer.exe", "\"" + _config.SyncFolder + "\"");
            }
            catch (Exception ex) { Log.Error("open folder", ex); SetStatus(SyncStatusKind.Error, "フォルダを開けません: " + ex.Message); }
        }

        public void OpenLog()
        {
            try
            {
                // An empty UTF-8 file without a BOM is created so Notepad opens an existing file
                // rather than prompting.
                if (!File.Exists(AppPaths.LogFile))
                    File.WriteAllText(AppPaths.LogFile, string.Empty, new UTF8Encoding(false));
                Process.Start("notepad.exe", "\"" + AppPaths.LogFile + "\"");
            }
            catch (Exception ex) { Log.Error("open log", ex); SetStatus(SyncStatusKind.Error, "ログを開けません: " + ex.Message); }
        }

        /// <summary>
        /// _exiting blocks queued retries and _paused makes watcher events and new requests no-ops
        /// before the services stop. Errors while stopping are swallowed so the window still closes
        /// and shutdown still happens.
        /// </summary>
        public void ExitApp()
        {
            _exiting = true;
            _paused = true;
            try
            {
                StopServices(true);
                if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            }
            catch { }
            if (_window != null) { _window.AllowClose = true; _window.Close(); }
            var app = Application.Current;
            if (app != null) app.Shutdown();
        }

        public bool IsExiting { get { return _exiting; } }

        public void ApplyStartup(bool enabled)
        {
            _config.StartAtLogin = enabled;
            _config.Save();
            AppConfig.SetAutostart(enabled);
        }

        /// <summary>
        /// Enabling also unpauses, which requests a sync. Disabling only removes the poll timer;
        /// the watcher stays, but OnFileEvent ignores its events.
        /// </summary>
        public void ApplyAutoSync(bool enabled)
        {
            _config.AutoSync = enabled;
            _config.Save();
            RestartPollTimer();
            if (enabled && _paused) TogglePause();
        }

        /// <summary>
        /// Unlike ExitApp, this leaves the drive mapping in place.
        /// </summary>
        public void Dispose()
        {
            try
            {
                StopServices(false);
                if (_cloud != null) { _cloud.Dispose(); _cloud = null; }
                if (_tray != null) _tray.Dispose();
            }
            catch { }
        }

        public void SaveSettings(string letter, string folder, bool startAtLogin, bool autoSync, int pollMinutes)
        {
            string oldLetter = _config.DriveLetter;
            string oldFolder = _config.SyncFolder;
            // Letters are compared after normalization, and folders by full path without a
            // trailing backslash, case-insensitively. "D:\Sync\" and "d:\sync" therefore count as
            // unchanged.
            bool letterChanged = !string.Equals(DriveMapper.NormalizeLetter(letter), DriveMapper.NormalizeLetter(oldLetter), StringComparison.OrdinalIgnoreCase);
            bool folderChanged = !string.Equals(Path.GetFullPath(folder).TrimEnd('\\'), Path.GetFullPath(oldFolder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

            if (letterChanged || folderChanged)
            {
                // The old mapping is removed with the old values before the config is overwritten,
                // because afterwards only the new ones are known.
                DriveMapper.Unmap(oldLetter, oldFolder);
                StopServices(false);
            }
            if (folderChanged && _cloud != null)
            {
                // Unregistering lets StartServices register cloud files for the new root.
                _cloud.Unregister();
                _cloud.Dispose();
                _cloud = null;
            }
            // A new folder starts from an empty sync state. The old one lists the old folder's
            // files, which would look deleted locally and be deleted on the server.
            if (folderChanged) new SyncState().Save();

            // The letter is stored normalized; the folder is stored as typed, not as the full
            // path.
            _config.DriveLetter = DriveMapper.NormalizeLetter(letter);
            _config.SyncFolder = folder;
            _config.StartAtLogin = startAtLogin;
            _config.AutoSync = autoSync;
            _config.PollMinutes = pollMinutes;
            _config.Save();
            AppConfig.SetAutostart(startAtLogin);

            // Services restart only when the mapping changed or no engine exists. Otherwise just
            // the poll timer is rebuilt, and a paused client resumes when auto-sync is on.
            if (letterChanged || folderChanged || _engine == null) StartServices(true);
            else { RestartPollTimer(); if (_paused && autoSync) TogglePause(); }
            SetStatus(SyncStatusKind.Idle, "設定を保存しました");
            if (_window != null) _window.RefreshFromApp();
        }

        /// <summary>
        /// 32 random bytes become unpadded base64url: 44 base64 characters minus one '=' leave 43.
        /// </summary>
        private static string MakeVerifier()
        {
            byte[] bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters; this is the
        /// challenge sent in the login URL.
        /// </summary>
        private static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
