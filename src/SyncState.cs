using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DralaVik {
    // One tracked item.
    sealed class StateEntry {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Type { get; set; }
        public long RemoteSize { get; set; }
        public string RemoteHash { get; set; }
        public long LocalSize { get; set; }
        public long LocalMtimeMs { get; set; }
        public bool Placeholder { get; set; }

        /// <summary>
        /// An exact, case-sensitive match, so any other casing counts as a file.
        /// </summary>
        public bool IsFolder { get { return Type == "folder"; } }
    }

    // What the local client believes both sides look like as of the last completed sync.
    sealed class SyncState {
        public Dictionary<string, StateEntry> Entries { get; set; }
        public long LastSyncMs { get; set; }

        public SyncState() {
            Entries = new Dictionary<string, StateEntry>(StringComparer.Ordinal);
        }

        public static SyncState Load() {
            try {
                if (File.Exists(AppPaths.StateFile)) {
                    SyncState s = Json.Deserialize<SyncState>(File.ReadAllText(AppPaths.StateFile, Encoding.UTF8));
                    if (s != null) {
                        if (s.Entries == null) s.Entries = new Dictionary<string, StateEntry>(StringComparer.Ordinal);
                        else s.Entries = new Dictionary<string, StateEntry>(s.Entries, StringComparer.Ordinal);
                        return s;
                    }
                }
            } catch (Exception ex) {
                Log.Error("load sync state", ex);
                // Keep a copy of the unreadable file before the empty state returned below is
                // saved over it. A failed copy is ignored so that loading still succeeds.
                try { File.Copy(AppPaths.StateFile, AppPaths.StateFile + ".broken", true); } catch { }
            }
            // A missing file or a null result also starts from an empty state.
            return new SyncState();
        }

        public void Save() {
            try {
                // write to a temp file then move, so a crash mid-save can't corrupt the state
                string tmp = AppPaths.StateFile + ".tmp";
                File.WriteAllText(tmp, Json.Serialize(this), new UTF8Encoding(false));
                // File.Move on .NET Framework throws if the target exists, so the old file is
                // replaced in one step instead.
                if (File.Exists(AppPaths.StateFile)) File.Replace(tmp, AppPaths.StateFile, null);
                else File.Move(tmp, AppPaths.StateFile);
            } catch (Exception ex) { Log.Error("save sync state", ex); }
        }
    }
}
