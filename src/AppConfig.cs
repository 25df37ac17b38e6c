/*
 * Holds the client's persisted settings, read from and written to a JSON file in the per-user data
 * folder, plus the registry entries for autostart and the URL protocol. Load falls back to
 * defaults when the file is missing or unreadable. Both Load and Save run Normalize, which keeps
 * the drive letter, sync folder and poll interval in range. The sign-in token is stored only in
 * encrypted form in TokenProtected, and the Token property converts it both ways.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DralaVik
{
    /// <summary>Persisted desktop-client settings.</summary>
    sealed class AppConfig
    {
        public const string DefaultServer = "https://telrafen.cloud";
        public const string RunKeyName = "DralaVik";
        public const string ProtocolName = "dralavik";

        public string ServerUrl { get; set; }
        public string TokenProtected { get; set; }  // DPAPI (CurrentUser) + base64
        public string AccountEmail { get; set; }
        public string OrgName { get; set; }
        public string OrgId { get; set; }

        public string DriveLetter { get; set; }     // e.g. "K:"
        public string SyncFolder { get; set; }

        public bool StartAtLogin { get; set; }
        public bool AutoSync { get; set; }
        public bool DownloadNewFiles { get; set; }
        public int PollMinutes { get; set; }
        public bool SetupCompleted { get; set; }

        public string PendingVerifier { get; set; } // PKCE verifier while waiting for the browser
        public string PendingChallenge { get; set; }
        public long PendingAtMs { get; set; }

        /// <summary>
        /// Defaults used on first run and whenever Load cannot read a stored config; Normalize
        /// leaves them unchanged.
        /// </summary>
        public AppConfig()
        {
            ServerUrl = DefaultServer;
            DriveLetter = "K:";
            SyncFolder = AppPaths.DefaultSyncFolder;
            StartAtLogin = true;
            AutoSync = true;
            PollMinutes = 1;
        }

        /// <summary>
        /// Excluded from serialization, so only the encrypted form in TokenProtected is written to
        /// disk.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string Token
        {
            get
            {
                if (string.IsNullOrEmpty(TokenProtected)) return null;
                try
                {
                    var enc = Convert.FromBase64String(TokenProtected);
                    // Decryption uses the same CurrentUser scope as the setter, so only that
                    // Windows user can read the token back. Bad base64 or data that cannot be
                    // decrypted is logged and read as null.
                    var bytes = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(bytes);
                }
                catch (Exception ex)
                {
                    Log.Error("unprotect token", ex);
                    return null;
                }
            }
            set
            {
                // An empty value clears the stored token instead of encrypting an empty string.
                if (string.IsNullOrEmpty(value))
                {
                    TokenProtected = null;
                    return;
                }
                var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
                TokenProtected = Convert.ToBase64String(bytes);
            }
        }

        /// <summary>
        /// Checks only that an encrypted token is stored; it does not decrypt it.
        /// </summary>
        public bool IsSignedIn { get { return !string.IsNullOrEmpty(TokenProtected); } }

        public string NormalizedServer
        {
            get
            {
                var u = (ServerUrl ?? DefaultServer).Trim().TrimEnd('/');
                if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    u = "https://" + u;
                }
                return u;
            }
        }

        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(AppPaths.ConfigFile))
                {
                    var text = File.ReadAllText(AppPaths.ConfigFile, Encoding.UTF8);
                    var c = Json.Deserialize<AppConfig>(text);
                    if (c != null)
                    {
                        // A blank stored server is replaced by the default before the config is
                        // used.
                        c.ServerUrl = string.IsNullOrWhiteSpace(c.ServerUrl) ? DefaultServer : c.ServerUrl;
                        c.Normalize();
                        Log.Write("config loaded (signedIn=" + c.IsSignedIn + ", server=" + c.ServerUrl + ")");
                        return c;
                    }
                }
            }
            catch (Exception ex) { Log.Error("load config", ex); }
            // Any failure, including malformed JSON, returns fresh defaults instead of throwing.
            return new AppConfig();
        }

        public void Normalize()
        {
            // Anything other than a two-character value ending in ':' resets to "K:". The first
            // letter is then upper-cased, so "d:" becomes "D:" while "D" or "DE:" become "K:".
            if (string.IsNullOrWhiteSpace(DriveLetter) || DriveLetter.Length != 2 || DriveLetter[1] != ':')
            {
                DriveLetter = "K:";
            }
            DriveLetter = char.ToUpperInvariant(DriveLetter[0]) + ":";
            if (string.IsNullOrWhiteSpace(SyncFolder)) SyncFolder = AppPaths.DefaultSyncFolder;
            // The poll interval is clamped to 1–60 minutes, so 0 becomes 1 and 90 becomes 60.
            if (PollMinutes < 1) PollMinutes = 1;
            if (PollMinutes > 60) PollMinutes = 60;
        }

        public void Save()
        {
            // Normalizing first means the file always holds in-range values. Any error during the
            // write is logged, not thrown.
            Normalize();
            try
            {
                var path = AppPaths.ConfigFile;
                var tmp = path + ".tmp";
                // new UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(tmp, Json.Serialize(this), new UTF8Encoding(false));
                // File.Move on this framework will not overwrite, so an old file is replaced in
                // one step; there is never a moment without a config file.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex) { Log.Error("save config", ex); }
        }

        /// <summary>
        /// Drops the token, account and org details and any pending sign-in, then saves at once.
        /// Server, drive, folder and sync options are kept.
        /// </summary>
        public void ClearAuth()
        {
            TokenProtected = null;
            AccountEmail = null;
            OrgName = null;
            OrgId = null;
            PendingVerifier = null;
            PendingChallenge = null;
            PendingAtMs = 0;
            Save();
        }

        public static bool IsAutostartEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false))
            {
                // Autostart counts as on whenever the Run value exists, whatever command it holds.
                return key != null && key.GetValue(RunKeyName) != null;
            }
        }

        public static void SetAutostart(bool enabled)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                if (key == null) return;
                if (enabled)
                {
                    var exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // The executable path is quoted so spaces in it survive, and --background is
                    // appended.
                    key.SetValue(RunKeyName, "\"" + exe + "\" --background");
                }
                else if (key.GetValue(RunKeyName) != null)
                {
                    // The value is removed only if it is present.
                    key.DeleteValue(RunKeyName, false);
                }
            }
        }

        /// <summary>Registers the dralavik:// URL protocol so the browser can hand the code back.</summary>
        public static void RegisterProtocol()
        {
            try
            {
                var exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProtocolName))
                {
                    if (key == null) return;
                    // The empty "URL Protocol" value marks the key as a URL scheme handler.
                    key.SetValue(null, "URL:DralaVik");
                    key.SetValue("URL Protocol", string.Empty);
                    using (var cmd = key.CreateSubKey(@"shell\open\command"))
                    {
                        // "%1" passes the whole opened URL to the executable as one quoted
                        // argument.
                        if (cmd != null) cmd.SetValue(null, "\"" + exe + "\" \"%1\"");
                    }
                }
            }
            catch (Exception ex) { Log.Error("register protocol", ex); }
        }
    }
}
