/*
 * Keeps a local folder and a server file tree in step in both directions, and saves what was last
 * seen in a sync state. SyncAsync lists the remote tree, loads the state and scans the local
 * folder. It then runs one context through four passes in a fixed order: folder-rename detection,
 * remote to local, local to remote, and deletions. Every pass reads and changes the same
 * dictionaries and state entries. When the cloud-files helper is ready, files are made as
 * placeholders and are hydrated or released according to their pin state. Separate public methods
 * hydrate, free up or count files outside a sync run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DralaVik
{
    /// <summary>
    /// Two-way synchronisation between the server file tree and the local sync folder.
    ///
    /// An online-only file stays online-only across a sync; content is only brought in when
    /// it is meant to be kept on this device.
    /// </summary>
    sealed class SyncEngine
    {
        /// <summary>
        /// Two records of the same size count as unchanged when their modification times differ by
        /// at most this many milliseconds. For example, 1 000 000 recorded against 1 001 500
        /// scanned is a difference of 1500, so the file counts as unchanged.
        /// </summary>
        private const long MtimeToleranceMs = 2000;

        private readonly string _root;
        private readonly ApiClient _api;
        private readonly CloudFiles _cloud;
        /// <summary>
        /// Not guarded by _gate. MaterializeAsync reads it to decide whether a placeholder also
        /// gets its content downloaded.
        /// </summary>
        private bool _keepLocal;
        /// <summary>
        /// Guards only _running, so that at most one SyncAsync runs at a time on this engine.
        /// </summary>
        private readonly object _gate = new object();
        private bool _running;

        /// <summary>
        /// SyncAsync awaits with ConfigureAwait(false), so these events can be raised on a
        /// thread-pool thread rather than on the caller's thread.
        /// </summary>
        public event Action<string> Status;
        public event Action<SyncResult> Completed;
        public event Action<Exception> Failed;

        public SyncEngine(ApiClient api, string root, CloudFiles cloud, bool keepLocal)
        {
            _api = api;
            _root = root;
            _cloud = cloud;
            _keepLocal = keepLocal;
        }

        public bool KeepLocal
        {
            get { return _keepLocal; }
            set { _keepLocal = value; }
        }

        public bool IsRunning
        {
            get { lock (_gate) { return _running; } }
        }

        private void Report(string message)
        {
            // The delegate is copied to a local first, so a handler that unsubscribes between the
            // null test and the call cannot cause a null invocation.
            var handler = Status;
            if (handler != null) handler(message);
        }

        /// <summary>
        /// Returns null at once when a sync is already running on this engine. Otherwise it returns
        /// the result, or rethrows after reporting a cancellation or a failure. _running is cleared
        /// in the finally block on every path.
        /// </summary>
        public async Task<SyncResult> SyncAsync(CancellationToken ct)
        {
            lock (_gate)
            {
                if (_running) return null;
                _running = true;
            }

            var result = new SyncResult();
            try
            {
                Directory.CreateDirectory(_root);
                Directory.CreateDirectory(AppPaths.TempDir);

                Report("変更を確認しています…");
                var remote = await LoadRemoteTreeAsync(ct).ConfigureAwait(false);
                // ToDictionary throws on a duplicate id, and that would fail the whole sync.
                var remoteById = remote.ToDictionary(r => r.Id, r => r, StringComparer.Ordinal);
                // Paths are compared without regard to case, as in the local scan. The first entry
                // seen keeps a path, so a later entry with the same path can only be reached by
                // id.
                var remoteByPath = new Dictionary<string, RemoteEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in remote)
                {
                    if (string.IsNullOrEmpty(r.Path)) continue;
                    if (!remoteByPath.ContainsKey(r.Path)) remoteByPath[r.Path] = r;
                }

                var state = SyncState.Load();
                var local = ScanLocal();

                var ctx = new SyncContext(this, state, remoteById, remoteByPath, local, result);
                // The order matters. Renames go first, so that the later passes see a renamed
                // folder as matched rather than as a new folder plus a deletion. Pull runs before
                // push, so local edits are compared against entries that already reflect remote
                // changes. Deletions run last, after both sides have created what they need.
                await ctx.DetectFolderRenamesAsync(ct).ConfigureAwait(false);
                await ctx.PullRemoteAsync(ct).ConfigureAwait(false);
                await ctx.PushLocalAsync(ct).ConfigureAwait(false);
                await ctx.ResolveDeletionsAsync(ct).ConfigureAwait(false);

                // "Keep on this device" files are materialised after the pass.
                if (_cloud != null && _cloud.IsReady)
                {
                    // Works from the saved state entries flagged as placeholders, after all four
                    // passes have updated them.
                    var hydrated = HydratePinned(state);
                    if (hydrated > 0) Report("このデバイスに保存: " + hydrated + " 件");
                }

                // The state is saved only once every pass has finished. An exception skips the
                // Save, so the next run starts from the state that was saved before.
                state.LastSyncMs = TextUtil.ToUnixMs(DateTime.UtcNow);
                state.Save();

                Report(result.PausedForRestore
                    ? "復元待ちのファイルがあります（次回再試行します）"
                    : "同期しました: " + result.Summary);
                // A run that only skipped files or left them online-only is not logged.
                if (result.Downloaded + result.Uploaded + result.DeletedLocal + result.DeletedRemote + result.Conflicts > 0)
                    Log.Write("sync: " + result.Summary);

                var completed = Completed;
                if (completed != null) completed(result);
                return result;
            }
            catch (OperationCanceledException)
            {
                Report("同期を中止しました");
                // Completed is not raised on cancellation.
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("sync", ex);
                Report("同期できませんでした: " + ex.Message);
                var failed = Failed;
                // Failed is raised before the rethrow, so the caller gets both the event and the
                // exception.
                if (failed != null) failed(ex);
                throw;
            }
            finally
            {
                lock (_gate) { _running = false; }
            }
        }

        // ------------------------------------------------------------------
        // Remote tree
        // ------------------------------------------------------------------

        /// <summary>Walk the remote tree breadth-first, producing relative paths.</summary>
        private async Task<List<RemoteEntry>> LoadRemoteTreeAsync(CancellationToken ct)
        {
            var all = new List<RemoteEntry>();
            var queue = new Queue<Tuple<string, string>>();
            // The walk starts at the root: a null parent id with an empty path prefix.
            queue.Enqueue(Tuple.Create((string)null, string.Empty)); // parentId, parentPath

            while (queue.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var current = queue.Dequeue();
                var parentId = current.Item1;
                var prefix = current.Item2;

                List<RemoteEntry> children;
                try
                {
                    children = await _api.ListChildrenAsync(parentId, ct).ConfigureAwait(false);
                }
                catch (ApiException ex)
                {
                    // An authentication failure or a temporary server error aborts the whole
                    // walk, since the deletion pass would take the files of a folder that failed
                    // to list as remotely deleted. Any other listing error (a folder gone or not
                    // allowed) only drops that folder's subtree from this pass.
                    if (ex.StatusCode == 401 || ex.StatusCode == 408 || ex.StatusCode == 429 || ex.StatusCode >= 500) throw;
                    Log.Write("list children failed (parent " + (parentId ?? "root") + "): " + ex.Message);
                    continue;
                }

                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Folders come before files, and names are sorted, so the suffixes are stable
                // between runs. When a folder and a file share a name, the folder keeps the plain
                // name. For example, folder "a" stays "a" and file "A" becomes "A (2)".
                foreach (var child in children.OrderBy(c => c.IsFolder ? 0 : 1).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // The filesystem treats names case-insensitively: sanitise and keep names unique per folder.
                    var safe = TextUtil.SafeName(child.Name);
                    var name = safe;
                    var n = 2;
                    // The suffix goes before the extension. A second "report.txt" becomes "report
                    // (2).txt", and a third tries "(2)", finds it taken, and becomes "report
                    // (3).txt".
                    while (usedNames.Contains(name))
                    {
                        name = Path.GetFileNameWithoutExtension(safe) + " (" + n + ")" + Path.GetExtension(safe);
                        n++;
                    }
                    usedNames.Add(name);
                    // The path is written into the listed entry itself, and every later pass keys
                    // on this value.
                    child.Path = TextUtil.JoinPath(prefix, name);
                    all.Add(child);
                    // Only folders are queued, so each folder's children are listed after all of
                    // its siblings, which makes the walk breadth-first.
                    if (child.IsFolder)
                        queue.Enqueue(Tuple.Create(child.Id, child.Path));
                }
            }
            Report("リモートの " + all.Count + " 件を確認しました");
            return all;
        }

        // ------------------------------------------------------------------
        // Local tree
        // ------------------------------------------------------------------

        private Dictionary<string, LocalEntry> ScanLocal()
        {
            // Keys ignore case, to match the remote path map that the passes compare them with.
            var result = new Dictionary<string, LocalEntry>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(_root)) return result;
            WalkLocal(_root, string.Empty, result, 0);
            return result;
        }

        private void WalkLocal(string directory, string relative, Dictionary<string, LocalEntry> result, int depth)
        {
            // Returning at depth 64 stops recursion through a junction that leads back into its
            // own tree.
            if (depth > 64) return; // guard against loops through junctions
            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(directory);
            }
            catch (Exception ex)
            {
                Log.Write("scan skip " + directory + ": " + ex.Message);
                return;
            }

            foreach (var path in entries)
            {
                try
                {
                    var name = Path.GetFileName(path);
                    // An ignored folder is skipped together with everything inside it.
                    if (TextUtil.IsIgnoredName(name)) continue;

                    var attrs = File.GetAttributes(path);
                    var isFolder = (attrs & FileAttributes.Directory) != 0;
                    if (isFolder && (attrs & FileAttributes.ReparsePoint) != 0)
                    {
                        // Reparse-point folders are only followed when they are cloud placeholders.
                        var sync = false;
                        // A reparse-point folder is scanned only when the cloud helper is ready
                        // and reports it as a placeholder. Otherwise the folder and its contents
                        // are left out of the scan.
                        if (_cloud != null && _cloud.IsReady)
                        {
                            bool hydrated, pinned;
                            _cloud.TryGetState(path, out sync, out hydrated, out pinned);
                        }
                        if (!sync) continue;
                    }

                    var rel = TextUtil.JoinPath(relative, name);
                    if (isFolder)
                    {
                        // Folder entries carry no size or time. They are recorded before
                        // recursing, so a parent always appears even when its children are
                        // skipped.
                        result[rel] = new LocalEntry { Path = rel, IsFolder = true };
                        WalkLocal(path, rel, result, depth + 1);
                        continue;
                    }

                    var info = new FileInfo(path);
                    // Files that are being written right now would be uploaded half finished.
                    if ((DateTime.UtcNow - info.LastWriteTimeUtc).TotalSeconds < 3) continue;
                    result[rel] = new LocalEntry
                    {
                        Path = rel,
                        IsFolder = false,
                        Size = info.Length,
                        MtimeMs = TextUtil.ToUnixMs(info.LastWriteTimeUtc),
                    };
                }
                catch (Exception ex)
                {
                    // A failure on one entry is logged and the remaining entries are still
                    // scanned.
                    Log.Write("scan skip entry " + path + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Downloads content for files the user marked "keep on this device" and releases
        /// content of files set to online-only.
        /// </summary>
        private int HydratePinned(SyncState state)
        {
            var done = 0;
            // Only entries that the saved state marks as placeholders are looked at. Files that
            // were downloaded as plain files are never touched here.
            foreach (var e in state.Entries.Values.Where(e => !e.IsFolder && e.Placeholder))
            {
                var full = TextUtil.ToFullPath(_root, e.Path);
                if (!File.Exists(full)) continue;
                bool placeholder, hydrated, pinned;
                if (!_cloud.TryGetState(full, out placeholder, out hydrated, out pinned)) continue;
                if (!placeholder) continue;

                // Pinned: keep on this device, unpinned: online only.
                int pin;
                var pinKnown = _cloud.TryGetPinState(full, out pin);
                // The explicit pin state is preferred. When that query fails, the pinned flag from
                // TryGetState decides.
                var shouldPin = pinKnown ? pin == CloudFiles.CF_PIN_STATE_PINNED : pinned;
                if (shouldPin && !hydrated)
                {
                    Report("このデバイスに保存: " + e.Path);
                    // A failed hydration is neither counted nor marked in sync, so it is tried
                    // again after the next sync.
                    if (_cloud.Hydrate(full))
                    {
                        done++;
                        _cloud.MarkInSync(full);
                    }
                }
                // Release content for files that are online-only but were left hydrated.
                else if (pinKnown && pin == CloudFiles.CF_PIN_STATE_UNPINNED && hydrated && _cloud.Dehydrate(full, e.Id))
                {
                    done++;
                }
            }
            // Hydrations and releases are added together into one count.
            return done;
        }

        // ------------------------------------------------------------------
        // Resolve operations
        // ------------------------------------------------------------------

        private sealed class SyncContext
        {
            /// <summary>
            /// Every pass shares these collections and changes them. A later pass sees the paths,
            /// ids and entries that earlier passes added, moved or removed.
            /// </summary>
            private readonly SyncEngine _owner;
            private readonly SyncState _state;
            private readonly Dictionary<string, RemoteEntry> _remoteById;
            private readonly Dictionary<string, RemoteEntry> _remoteByPath;
            private readonly Dictionary<string, LocalEntry> _local;
            private readonly SyncResult _result;

            public SyncContext(SyncEngine owner, SyncState state,
                Dictionary<string, RemoteEntry> remoteById, Dictionary<string, RemoteEntry> remoteByPath,
                Dictionary<string, LocalEntry> local, SyncResult result)
            {
                _owner = owner;
                _state = state;
                _remoteById = remoteById;
                _remoteByPath = remoteByPath;
                _local = local;
                _result = result;
            }

            private string Full(string relative) { return TextUtil.ToFullPath(_owner._root, relative); }
            private void Say(string message) { _owner.Report(message); }

            private StateEntry StateAtPath(string path)
            {
                // This is a linear, case-insensitive scan over all state entries. Callers run it
                // once per entry inside loops, so the cost grows with the square of the entry
                // count.
                foreach (var e in _state.Entries.Values)
                    if (string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase)) return e;
                return null;
            }

            /// <summary>
            /// A file as it stands on disk now, null when no file is there: for one the scan
            /// passed over because it was written in the last 3 seconds, or one the deletion pass
            /// reads after it.
            /// </summary>
            private LocalEntry OnDisk(string path)
            {
                var info = new FileInfo(Full(path));
                return info.Exists ? new LocalEntry { Path = path, Size = info.Length, MtimeMs = TextUtil.ToUnixMs(info.LastWriteTimeUtc) } : null;
            }

            private static bool RemoteChanged(RemoteEntry r, StateEntry st)
            {
                // With no recorded state, a remote entry always counts as changed.
                if (st == null) return true;
                // Hashes decide when both sides have one. Otherwise only size is compared. For
                // example, a recorded size of 10 against a remote size of 10 with no hashes counts
                // as unchanged.
                if (!string.IsNullOrEmpty(st.RemoteHash) && !string.IsNullOrEmpty(r.Sha256))
                    return !string.Equals(st.RemoteHash, r.Sha256, StringComparison.OrdinalIgnoreCase);
                return r.Size != st.RemoteSize;
            }

            private static bool LocalChanged(LocalEntry local, StateEntry st)
            {
                // A missing file or missing state never counts as a local edit, so a deletion is
                // never mistaken for one.
                if (st == null || local == null) return false;
                // A size difference alone is enough. With equal sizes, a time gap of 5000 ms
                // counts as changed and a gap of 1500 ms does not.
                if (local.Size != st.LocalSize) return true;
                return Math.Abs(local.MtimeMs - st.LocalMtimeMs) > MtimeToleranceMs;
            }

            // ----- remote -> local -----

            public async Task PullRemoteAsync(CancellationToken ct)
            {
                // Folders first, shallow first, so renames can be applied before children.
                foreach (var r in _remoteById.Values.Where(r => r.IsFolder).OrderBy(r => TextUtil.Depth(r.Path)).ThenBy(r => r.Path, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    StateEntry st;
                    if (_state.Entries.TryGetValue(r.Id, out st))
                    {
                        // A tracked folder whose remote path moved is moved on disk. State and
                        // scan paths under the old prefix are rewritten, so child folders and
                        // files in later iterations already match their new remote paths.
                        if (!string.Equals(st.Path, r.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            MoveLocal(st.Path, r.Path, isFolder: true);
                            UpdateSubtreePath(st.Path, r.Path);
                            st.Path = r.Path;
                        }
                    }
                    else
                    {
                        var path = r.Path;
                        // The path already belongs to another tracked entry, so the new folder
                        // gets a numbered name, and r.Path changes so that later lookups through
                        // this entry use it.
                        if (StateAtPath(path) != null) r.Path = path = UniqueLocalPath(path);
                        // A local file occupies that path: move it aside as a conflict copy.
                        LocalEntry occupant;
                        // Only a file in the way is moved aside. An existing local folder at that
                        // path is adopted as it is.
                        if (_local.TryGetValue(path, out occupant) && !occupant.IsFolder)
                        {
                            if (MoveLocalToConflict(path) != null) _result.Conflicts++;
                        }
                        try
                        {
                            var createdLocally = false;
                            // A placeholder directory is tried first. A plain directory is made
                            // when the helper is not ready or the placeholder call returns false.
                            if (_owner._cloud != null && _owner._cloud.IsReady)
                            {
                                var fp = Full(path);
                                var parent = Path.GetDirectoryName(fp);
                                var createdTime = r.UpdatedMs > 0 ? TextUtil.FromUnixMs(r.UpdatedMs) : DateTime.UtcNow;
                                createdLocally = _owner._cloud.CreateDirectoryPlaceholder(parent, Path.GetFileName(fp), createdTime, r.Id);
                            }
                            if (!createdLocally) Directory.CreateDirectory(Full(path));
                        }
                        catch (Exception ex)
                        {
                            Log.Error("create dir " + path, ex);
                            // On failure no state entry is written, so the folder is treated as
                            // new again on the next run.
                            continue;
                        }
                        _state.Entries[r.Id] = new StateEntry { Id = r.Id, Path = path, Type = "folder" };
                        _local[path] = new LocalEntry { Path = path, IsFolder = true, MtimeMs = 0 };
                    }
                }

                // Files.
                foreach (var r in _remoteById.Values.Where(r => !r.IsFolder).OrderBy(r => r.Path, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    StateEntry st;
                    LocalEntry local;
                    if (_state.Entries.TryGetValue(r.Id, out st))
                    {
                        if (!string.Equals(st.Path, r.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            // The local file follows the remote rename. UpdateSubtreePath also
                            // rewrites st.Path, because that path equals the old prefix.
                            MoveLocal(st.Path, r.Path, isFolder: false);
                            // The scanned entry moves with the file, so the push does not take the
                            // old path for a local move.
                            UpdateSubtreePath(st.Path, r.Path);
                        }
                        var remoteChanged = RemoteChanged(r, st);
                        // Falls back to the disk for a file that the scan passed over as freshly
                        // written.
                        var hasLocal = _local.TryGetValue(r.Path, out local) || (local = OnDisk(r.Path)) != null;
                        var localChanged = hasLocal && LocalChanged(local, st);
                        // Both sides changed. The local copy is moved to a conflict name, and its
                        // scan entry is re-keyed so the push pass uploads it as a new file. The
                        // remote version is then materialised at the original path, keeping the
                        // placeholder setting recorded in the state.
                        if (remoteChanged && hasLocal && localChanged)
                        {
                            if (MoveLocalToConflict(r.Path) != null) _result.Conflicts++;
                            await MaterializeAsync(r, st.Placeholder, ct).ConfigureAwait(false);
                        }
                        else if (remoteChanged)
                        {
                            // A directory standing where the changed remote file belongs is moved
                            // aside before the file is materialised. Only a local change, with no
                            // remote change, is left to the push pass.
                            if (!hasLocal && Directory.Exists(Full(r.Path))) MoveLocalToConflict(r.Path);
                            await MaterializeAsync(r, st.Placeholder, ct).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        LocalEntry occupant;
                        // An untracked remote file with a local file at its path, found either in
                        // the scan or on disk.
                        if ((_local.TryGetValue(r.Path, out occupant) || (occupant = OnDisk(r.Path)) != null) && !occupant.IsFolder)
                        {
                            // Could be an unrecorded local file in the way: compare content first.
                            if (occupant.Size == r.Size)
                            {
                                var hash = TextUtil.Sha256Hex(Full(r.Path));
                                if (string.IsNullOrEmpty(r.Sha256) || string.Equals(hash, r.Sha256, StringComparison.OrdinalIgnoreCase))
                                {
                                    var lastWrite = File.GetLastWriteTimeUtc(Full(r.Path));
                                    _state.Entries[r.Id] = new StateEntry
                                    {
                                        Id = r.Id, Path = r.Path, Type = "file",
                                        RemoteSize = r.Size, RemoteHash = r.Sha256,
                                        LocalSize = occupant.Size, LocalMtimeMs = TextUtil.ToUnixMs(lastWrite),
                                    };
                                    continue;
                                }
                            }
                            // A file with different content is kept under a conflict name, and the
                            // remote file takes the original path.
                            if (MoveLocalToConflict(r.Path) != null) _result.Conflicts++;
                        }
                        else if (occupant != null && occupant.IsFolder)
                        {
                            if (MoveLocalToConflict(r.Path) != null) _result.Conflicts++;
                        }
                        // New remote files always ask for a placeholder. MaterializeAsync falls
                        // back to a full download when the helper is not ready.
                        await MaterializeAsync(r, true, ct).ConfigureAwait(false);
                    }
                }
            }

            /// <summary>
            /// Bring a remote file to local existence while preserving its local-only /
            /// on-demand state: content is only downloaded in local-only mode or when the
            /// file's content was already kept on this device.
            /// </summary>
            private async Task MaterializeAsync(RemoteEntry file, bool asPlaceholder, CancellationToken ct)
            {
                var cloud = _owner._cloud;
                // A full download is used when no placeholder is wanted or the cloud helper is
                // unavailable.
                if (!asPlaceholder || cloud == null || !cloud.IsReady)
                {
                    await DownloadAsync(file, ct).ConfigureAwait(false);
                    return;
                }

                var path = Full(file.Path);
                var parent = Path.GetDirectoryName(path);
                var leaf = Path.GetFileName(path);
                var fileTime = file.UpdatedMs > 0 ? TextUtil.FromUnixMs(file.UpdatedMs) : DateTime.UtcNow;

                bool placeholder, hydrated, pinned;
                // The return value is ignored. The flags are used only in the existing-placeholder
                // branch.
                cloud.TryGetState(path, out placeholder, out hydrated, out pinned);

                // A missing file gets a new placeholder, and a failed creation falls back to a
                // download. On success, control skips the other branches and reaches the shared
                // tail after this if/else chain.
                if (!File.Exists(path))
                {
                    Say("配置: " + file.Path);
                    if (!cloud.CreateFilePlaceholder(parent, leaf, file.Size, fileTime, file.Id))
                    {
                        await DownloadAsync(file, ct).ConfigureAwait(false);
                        return;
                    }
                    placeholder = true;
                    hydrated = false;
                }
                else if (placeholder)
                {
                    // Content is kept when keep-local is on, the file is pinned, or it was already
                    // hydrated, so an online-only file stays online-only.
                    var keepContent = _owner._keepLocal || pinned || hydrated;
                    // Unpin while the placeholder is updated; pinned files are pinned again afterwards.
                    if (pinned) cloud.SetPin(path, false);
                    // When updating the placeholder fails, the file is downloaded in full instead.
                    if (!cloud.UpdatePlaceholder(path, file.Size, fileTime, file.Id, true))
                    {
                        await DownloadAsync(file, ct).ConfigureAwait(false);
                        return;
                    }
                    if (keepContent)
                    {
                        Say("ダウンロード: " + file.Path);
                        if (cloud.Hydrate(path)) _result.Downloaded++; else _result.Skipped++;
                        // The pin is restored only for a file that was pinned before the update.
                        if (pinned) cloud.SetPin(path, true);
                    }
                    else
                    {
                        _result.OnlineOnly++;
                    }
                    // The recorded local size and time come from the remote metadata, not from
                    // reading the disk.
                    _state.Entries[file.Id] = new StateEntry
                    {
                        Id = file.Id, Path = file.Path, Type = "file",
                        RemoteSize = file.Size, RemoteHash = file.Sha256,
                        LocalSize = file.Size, LocalMtimeMs = TextUtil.ToUnixMs(fileTime),
                        Placeholder = true,
                    };
                    _local[file.Path] = new LocalEntry { Path = file.Path, IsFolder = false, Size = file.Size, MtimeMs = TextUtil.ToUnixMs(fileTime) };
                    return;
                }
                else
                {
                    // An existing plain file, not a placeholder, is overwritten by a full
                    // download.
                    await DownloadAsync(file, ct).ConfigureAwait(false);
                    return;
                }

                // Shared tail for a newly made placeholder: content is fetched only when
                // keep-local is on.
                if (_owner._keepLocal)
                {
                    Say("ダウンロード: " + file.Path);
                    if (cloud.Hydrate(path)) _result.Downloaded++; else _result.Skipped++;
                }
                else
                {
                    _result.OnlineOnly++;
                }
                _state.Entries[file.Id] = new StateEntry
                {
                    Id = file.Id, Path = file.Path, Type = "file",
                    RemoteSize = file.Size, RemoteHash = file.Sha256,
                    LocalSize = file.Size, LocalMtimeMs = TextUtil.ToUnixMs(fileTime),
                    Placeholder = true,
                };
                _local[file.Path] = new LocalEntry { Path = file.Path, IsFolder = false, Size = file.Size, MtimeMs = TextUtil.ToUnixMs(fileTime) };
            }

            private async Task DownloadAsync(RemoteEntry file, CancellationToken ct)
            {
                Say("受信: " + file.Path);
                var full = Full(file.Path);
                // Downloaded into a temporary file first, then moved into place.
                var temp = Path.Combine(AppPaths.TempDir, Guid.NewGuid().ToString("N") + ".part");
                try
                {
                    await _owner._api.DownloadFileAsync(file.Id, temp, ct).ConfigureAwait(false);

                    var parent = Path.GetDirectoryName(full);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    if (File.Exists(full))
                    {
                        // Resetting attributes first keeps a read-only file from blocking its
                        // replacement.
                        try { File.SetAttributes(full, FileAttributes.Normal); } catch { }
                        File.Delete(full);
                    }
                    // Only ApiException is caught below. An IO error here leaves the pass and
                    // fails the whole sync, while the finally block still removes the temp file.
                    File.Move(temp, full);

                    // The file's time is set to the remote update time and then read back. If
                    // setting it fails, the real write time is what gets recorded.
                    var mtime = file.UpdatedMs > 0 ? TextUtil.FromUnixMs(file.UpdatedMs) : DateTime.UtcNow;
                    try { File.SetLastWriteTimeUtc(full, mtime); } catch { }
                    var info = new FileInfo(full);
                    _state.Entries[file.Id] = new StateEntry
                    {
                        Id = file.Id, Path = file.Path, Type = "file",
                        RemoteSize = file.Size, RemoteHash = file.Sha256,
                        LocalSize = info.Length, LocalMtimeMs = TextUtil.ToUnixMs(info.LastWriteTimeUtc),
                        Placeholder = false,
                    };
                    _local[file.Path] = new LocalEntry { Path = file.Path, IsFolder = false, Size = info.Length, MtimeMs = TextUtil.ToUnixMs(info.LastWriteTimeUtc) };
                    _result.Downloaded++;
                }
                catch (ApiException ex)
                {
                    // No state entry is written, so the file is tried again on the next run.
                    // SyncAsync then reports that a restore is pending instead of giving the
                    // summary.
                    if (ex.Code == "RESTORE_REQUIRED")
                    {
                        // Deferred until the server has restored the archived content.
                        _result.Skipped++;
                        _result.PausedForRestore = true;
                        Say("復元中: " + file.Path);
                    }
                    else
                    {
                        // Any other API failure is skipped and leaves the state unchanged, so the
                        // file is retried next time.
                        Log.Write("download failed " + file.Path + ": " + ex.Message);
                        _result.Skipped++;
                    }
                }
                finally
                {
                    try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                }
            }

            // ----- local -> remote -----

            public async Task PushLocalAsync(CancellationToken ct)
            {
                // Folders first so new files have somewhere to go.
                foreach (var folder in _local.Values.Where(l => l.IsFolder).OrderBy(l => TextUtil.Depth(l.Path)).ThenBy(l => l.Path, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    if (_remoteByPath.ContainsKey(folder.Path)) continue;
                    if (StateAtPath(folder.Path) != null) continue; // known, will be handled by deletion pass
                    var parentPath = TextUtil.ParentPath(folder.Path);
                    var parentId = ParentRemoteId(parentPath);
                    // A folder whose parent is not known remotely, for example because the
                    // parent's creation failed, is skipped. Shallow-first order lets parents made
                    // earlier in this loop be found, since they are added to _remoteByPath below.
                    if (parentId == null && parentPath.Length > 0) continue; // parent unknown this pass
                    Say("フォルダを作成: " + folder.Path);
                    try
                    {
                        var id = await _owner._api.CreateFolderAsync(TextUtil.LeafName(folder.Path), parentId, ct).ConfigureAwait(false);
                        var remote = new RemoteEntry { Id = id, Name = TextUtil.LeafName(folder.Path), ParentId = parentId, IsFolder = true, Path = folder.Path };
                        // The new folder goes into all three maps, so children in later iterations
                        // can find its id.
                        _remoteById[id] = remote;
                        _remoteByPath[folder.Path] = remote;
                        _state.Entries[id] = new StateEntry { Id = id, Path = folder.Path, Type = "folder" };
                        _result.Uploaded++;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("create remote folder " + folder.Path, ex);
                        _result.Skipped++;
                    }
                }

                // Renames / moves: a tracked remote file that lost its place locally and reappeared
                // under another path elsewhere this pass.
                await DetectFileMovesAsync(ct).ConfigureAwait(false);

                foreach (var local in _local.Values.Where(l => !l.IsFolder).OrderBy(l => l.Path, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    RemoteEntry r;
                    if (_remoteByPath.TryGetValue(local.Path, out r))
                    {
                        StateEntry st;
                        // A local file at a remote path with no record is taken as already in
                        // sync. Its content is not compared here.
                        if (!_state.Entries.TryGetValue(r.Id, out st))
                        {
                            // Untracked twin: record it as in sync.
                            var lastWrite = File.GetLastWriteTimeUtc(Full(local.Path));
                            _state.Entries[r.Id] = new StateEntry { Id = r.Id, Path = local.Path, Type = "file", RemoteSize = r.Size, RemoteHash = r.Sha256, LocalSize = local.Size, LocalMtimeMs = TextUtil.ToUnixMs(lastWrite) };
                            continue;
                        }
                        // A file edited since it was recorded is uploaded as a new version. If the
                        // remote side had also changed, the pull pass already moved the local copy
                        // to a conflict name.
                        if (LocalChanged(local, st))
                        {
                            Say("送信: " + local.Path);
                            try
                            {
                                await _owner._api.UploadVersionAsync(r.Id, Full(local.Path), TextUtil.LeafName(local.Path), ct).ConfigureAwait(false);
                                // The recorded remote size and hash are taken from the local file
                                // after the upload, not from the server.
                                var hash = TextUtil.Sha256Hex(Full(local.Path));
                                var info = new FileInfo(Full(local.Path));
                                st.RemoteSize = info.Length; st.RemoteHash = hash;
                                st.LocalSize = info.Length; st.LocalMtimeMs = TextUtil.ToUnixMs(info.LastWriteTimeUtc);
                                MarkInSync(local.Path);
                                _result.Uploaded++;
                            }
                            catch (Exception ex)
                            {
                                Log.Error("upload version " + local.Path, ex);
                                _result.Skipped++;
                            }
                        }
                        continue;
                    }
                    // A tracked path that is absent from the remote tree is left for the deletion
                    // pass, so it is not uploaded again here.
                    if (StateAtPath(local.Path) != null) continue; // tracked: belongs to deletion pass

                    var parentPath = TextUtil.ParentPath(local.Path);
                    var parentId = ParentRemoteId(parentPath);
                    // Same rule as for folders: a file whose parent is unknown remotely waits for
                    // a later run.
                    if (parentId == null && parentPath.Length > 0) continue;
                    Say("アップロード: " + local.Path);
                    try
                    {
                        // The hash is computed before the upload, from the same file that is then
                        // sent.
                        var hash = TextUtil.Sha256Hex(Full(local.Path));
                        var id = await _owner._api.UploadNewAsync(Full(local.Path), parentId, TextUtil.LeafName(local.Path), ct).ConfigureAwait(false);
                        var info = new FileInfo(Full(local.Path));
                        var remote = new RemoteEntry { Id = id, Name = TextUtil.LeafName(local.Path), ParentId = parentId, IsFolder = false, Size = info.Length, Sha256 = hash, Path = local.Path };
                        _remoteById[id] = remote;
                        _remoteByPath[local.Path] = remote;
                        _state.Entries[id] = new StateEntry { Id = id, Path = local.Path, Type = "file", RemoteSize = info.Length, RemoteHash = hash, LocalSize = info.Length, LocalMtimeMs = TextUtil.ToUnixMs(info.LastWriteTimeUtc), Placeholder = false };
                        MarkInSync(local.Path);
                        _result.Uploaded++;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("upload " + local.Path, ex);
                        _result.Skipped++;
                    }
                }
            }

            /// <summary>
            /// After a successful sync the content matches the server, so its change tracking
            /// can start anew.
            /// </summary>
            private void MarkInSync(string relativePath)
            {
                // Does nothing when the cloud helper is missing or not ready.
                if (_owner._cloud == null || !_owner._cloud.IsReady) return;
                _owner._cloud.MarkInSync(Full(relativePath));
            }

            private string ParentRemoteId(string parentPath)
            {
                // Null means either the sync root or an unknown parent. Callers tell the two apart
                // by checking whether the parent path is empty.
                if (string.IsNullOrEmpty(parentPath)) return null; // sync root
                RemoteEntry r;
                if (_remoteByPath.TryGetValue(parentPath, out r) && r.IsFolder) return r.Id;
                return null;
            }

            /// <summary>
            /// A tracked file that vanished from its old path while a local file of the same
            /// size and time appeared at another path this pass is a move: update the server metadata.
            /// </summary>
            private async Task DetectFileMovesAsync(CancellationToken ct)
            {
                // Tracked files that are missing from the scan but whose id is still on the
                // server.
                var missing = _state.Entries.Values
                    .Where(e => !e.IsFolder && !_local.ContainsKey(e.Path) && _remoteById.ContainsKey(e.Id))
                    .ToList();
                if (missing.Count == 0) return;
                // Scanned files with no state entry and no remote file at their path.
                var newcomers = _local.Values.Where(l => !l.IsFolder && StateAtPath(l.Path) == null && !_remoteByPath.ContainsKey(l.Path)).ToList();
                foreach (var local in newcomers)
                {
                    // The first missing entry with an equal size and a time within 2000 ms is
                    // taken. For example, two 4096-byte files with identical times match. When
                    // several missing files fit, the one listed first wins.
                    var candidate = missing.FirstOrDefault(m => m.LocalSize == local.Size && Math.Abs(m.LocalMtimeMs - local.MtimeMs) <= MtimeToleranceMs);
                    if (candidate == null) continue;
                    try
                    {
                        var parentPath = TextUtil.ParentPath(local.Path);
                        var parentId = ParentRemoteId(parentPath);
                        if (parentPath.Length > 0 && parentId == null) continue; // parent unknown
                        var leaf = TextUtil.LeafName(local.Path);
                        await _owner._api.PatchFileAsync(candidate.Id, leaf, parentId, true, ct).ConfigureAwait(false);
                        // The state and remote entries now point at the new path, so the upload
                        // loop finds a tracked remote file there and uploads nothing.
                        candidate.Path = local.Path;
                        candidate.LocalSize = local.Size;
                        candidate.LocalMtimeMs = local.MtimeMs;
                        var moved = _remoteById[candidate.Id];
                        moved.Path = local.Path;
                        moved.Name = leaf;
                        _remoteByPath[local.Path] = moved;
                        // Removing the candidate stops one tracked file from matching two
                        // newcomers.
                        missing.Remove(candidate);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("move remote file " + local.Path, ex);
                    }
                }
            }

            /// <summary>
            /// Detect folder renames performed locally while the app was offline: an untracked
            /// local folder whose direct children match those of a tracked folder that is
            /// now missing. Renaming the remote folder preserves its identity.
            /// </summary>
            public async Task DetectFolderRenamesAsync(CancellationToken ct)
            {
                // Tracked folders whose directory no longer exists on disk but whose id is still
                // on the server.
                var missingFolders = _state.Entries.Values
                    .Where(e => e.IsFolder && !Directory.Exists(Full(e.Path)) && _remoteById.ContainsKey(e.Id))
                    .ToList();
                if (missingFolders.Count == 0) return;
                // Scanned folders with no state entry and no remote folder at their path.
                var newcomers = _local.Values.Where(l => l.IsFolder && StateAtPath(l.Path) == null && !_remoteByPath.ContainsKey(l.Path)).ToList();
                foreach (var folder in newcomers)
                {
                    // Both the newcomer and the missing folder must sit at the root or under a
                    // parent known remotely.
                    if (TextUtil.ParentPath(folder.Path).Length > 0 && ParentRemoteId(TextUtil.ParentPath(folder.Path)) == null) continue;
                    var names = DirectChildNames(folder.Path);
                    StateEntry match = null;
                    foreach (var m in missingFolders)
                    {
                        // Only folders under the same parent are compared, so this detects a
                        // rename in place, not a move.
                        if (!string.Equals(TextUtil.ParentPath(m.Path), TextUtil.ParentPath(folder.Path), StringComparison.OrdinalIgnoreCase)) continue;
                        // The old folder's names come from state alone, because the scan has
                        // nothing under a missing directory. For example, a missing "Docs" that
                        // recorded a.txt and b.txt matches a new "Papers" holding a.txt and b.txt.
                        // Two empty folders also match.
                        if (!DirectChildNames(m.Path).SetEquals(names)) continue;
                        match = m; break;
                    }
                    if (match == null) continue;
                    try
                    {
                        var leaf = TextUtil.LeafName(folder.Path);
                        await _owner._api.RenameFolderAsync(match.Id, leaf, ct).ConfigureAwait(false);
                        Log.Write("renamed remote folder '" + match.Path + "' -> '" + folder.Path + "'");
                        var oldPath = match.Path;
                        // State paths, remote paths and the remote path map are all moved to the
                        // new prefix, so the pull pass does not move the folder back.
                        UpdateSubtreePath(oldPath, folder.Path);
                        match.Path = folder.Path;
                        var remote = _remoteById[match.Id];
                        remote.Path = folder.Path;
                        remote.Name = leaf;
                        UpdateRemoteSubtreePath(oldPath, folder.Path);
                        missingFolders.Remove(match);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("rename remote folder " + folder.Path, ex);
                    }
                }
            }

            /// <summary>
            /// Paths are rewritten in place, then the path map is rebuilt from scratch, keeping the
            /// first entry for each path. With "A" renamed to "B", "A/b.txt" becomes "B/b.txt",
            /// while "AB/c.txt" is untouched because matching requires the "/" separator.
            /// </summary>
            private void UpdateRemoteSubtreePath(string oldPrefix, string newPrefix)
            {
                foreach (var r in _remoteById.Values)
                {
                    if (string.Equals(r.Path, oldPrefix, StringComparison.OrdinalIgnoreCase))
                        r.Path = newPrefix;
                    else if (r.Path != null && r.Path.StartsWith(oldPrefix + "/", StringComparison.OrdinalIgnoreCase))
                        r.Path = newPrefix + r.Path.Substring(oldPrefix.Length);
                }
                _remoteByPath.Clear();
                foreach (var r in _remoteById.Values)
                    if (!string.IsNullOrEmpty(r.Path) && !_remoteByPath.ContainsKey(r.Path)) _remoteByPath[r.Path] = r;
            }

            /// <summary>
            /// True when any scanned entry below the folder has no state record, or any file below
            /// it changed since it was recorded. The folder's own entry is not counted. When state
            /// paths repeat, the later entry wins in the index.
            /// </summary>
            private bool FolderHasLocalChanges(string path)
            {
                var stateByPath = new Dictionary<string, StateEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in _state.Entries.Values) stateByPath[s.Path] = s;
                var prefix = path + "/";
                foreach (var l in _local.Values)
                {
                    if (string.Equals(l.Path, path, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!l.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    StateEntry st;
                    if (!stateByPath.TryGetValue(l.Path, out st)) return true; // unrecorded local content
                    if (!l.IsFolder && LocalChanged(l, st)) return true;
                }
                return false;
            }

            /// <summary>
            /// An empty path lists the root's children. Names come from both state and scan. Under
            /// "A", "A/x.txt" gives "x.txt", while "A/sub/y.txt" is skipped as a deeper entry.
            /// </summary>
            private HashSet<string> DirectChildNames(string path)
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var prefix = string.IsNullOrEmpty(path) ? string.Empty : path + "/";
                foreach (var s in _state.Entries.Values)
                {
                    if (!s.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    var rest = s.Path.Substring(prefix.Length);
                    if (rest.Length > 0 && rest.IndexOf('/') < 0) names.Add(rest);
                }
                foreach (var l in _local.Values)
                {
                    if (!l.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    var rest = l.Path.Substring(prefix.Length);
                    if (rest.Length > 0 && rest.IndexOf('/') < 0) names.Add(rest);
                }
                return names;
            }

            // ----- deletions -----

            public async Task ResolveDeletionsAsync(CancellationToken ct)
            {
                // Files first.
                var snapshot = _state.Entries.Values.ToList();
                // The snapshot is taken first, because the loops below add and remove state
                // entries.
                foreach (var st in snapshot.Where(e => !e.IsFolder).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    RemoteEntry r;
                    var remote = _remoteById.TryGetValue(st.Id, out r);
                    // Existence is checked on disk now, not in the scan, so changes made by the
                    // earlier passes count.
                    var local = File.Exists(Full(st.Path));

                    // A tracked file deleted locally whose remote copy changed is restored: the
                    // remote change wins over the local delete.
                    if (!local && remote && RemoteChanged(r, st))
                    {
                        // Remote changed while we didn't have the file at all: bring it back.
                        await MaterializeAsync(r, true, ct).ConfigureAwait(false);
                        continue;
                    }
                    // A tracked file gone remotely but present locally is re-uploaded only if it
                    // was edited since it was recorded. Unedited files are deleted locally in the
                    // later loop.
                    if (local && !remote)
                    {
                        var localEntry = OnDisk(st.Path);
                        if (LocalChanged(localEntry, st))
                        {
                            var parentPath = TextUtil.ParentPath(st.Path);
                            var parentId = ParentRemoteId(parentPath);
                            if (parentId != null || parentPath.Length == 0)
                            {
                                Say("再アップロード: " + st.Path);
                                try
                                {
                                    var hash = TextUtil.Sha256Hex(Full(st.Path));
                                    var id = await _owner._api.UploadNewAsync(Full(st.Path), parentId, TextUtil.LeafName(st.Path), ct).ConfigureAwait(false);
                                    // The entry under the old id is replaced by one under the new
                                    // id, so the later loop sees the file as present on both
                                    // sides.
                                    _state.Entries.Remove(st.Id);
                                    var remoteEntry = new RemoteEntry { Id = id, Name = TextUtil.LeafName(st.Path), ParentId = parentId, IsFolder = false, Size = localEntry.Size, Sha256 = hash, Path = st.Path };
                                    _remoteById[id] = remoteEntry;
                                    _remoteByPath[st.Path] = remoteEntry;
                                    _state.Entries[id] = new StateEntry { Id = id, Path = st.Path, Type = "file", RemoteSize = localEntry.Size, RemoteHash = hash, LocalSize = localEntry.Size, LocalMtimeMs = localEntry.MtimeMs };
                                    MarkInSync(st.Path);
                                    _result.Uploaded++;
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("re-upload " + st.Path, ex);
                                    _result.Skipped++;
                                }
                            }
                        }
                    }
                }

                // Folders, shallowest first, so parents are recreated before their children.
                foreach (var st in snapshot.Where(e => e.IsFolder).OrderBy(e => TextUtil.Depth(e.Path)).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    RemoteEntry r;
                    var remote = _remoteById.TryGetValue(st.Id, out r);
                    var local = Directory.Exists(Full(st.Path));

                    // Only folders that exist locally, are gone remotely and hold local changes
                    // are recreated. Every other folder is left to the folder loop at the end.
                    if (!local || remote || !FolderHasLocalChanges(st.Path)) continue;

                    // Deleted remotely while it still holds local changes: recreate the remote folder.
                    if (local && !remote)
                    {
                        var parentPath = TextUtil.ParentPath(st.Path);
                        var parentId = ParentRemoteId(parentPath);
                        if (parentId != null || parentPath.Length == 0)
                        {
                            try
                            {
                                Say("フォルダを再作成: " + st.Path);
                                var id = await _owner._api.CreateFolderAsync(TextUtil.LeafName(st.Path), parentId, ct).ConfigureAwait(false);
                                _state.Entries.Remove(st.Id);
                                var remoteEntry = new RemoteEntry { Id = id, Name = TextUtil.LeafName(st.Path), ParentId = parentId, IsFolder = true, Path = st.Path };
                                _remoteById[id] = remoteEntry;
                                // Recording the new folder's path lets deeper folders in this
                                // shallow-first loop find it as their parent.
                                _remoteByPath[st.Path] = remoteEntry;
                                _state.Entries[id] = new StateEntry { Id = id, Path = st.Path, Type = "folder" };
                            }
                            catch (Exception ex)
                            {
                                Log.Error("recreate folder " + st.Path, ex);
                                _result.Skipped++;
                            }
                        }
                    }
                }

                // Recorded files only.
                snapshot = _state.Entries.Values.ToList();
                foreach (var st in snapshot.Where(e => !e.IsFolder).ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    RemoteEntry r;
                    var remote = _remoteById.TryGetValue(st.Id, out r);
                    var local = File.Exists(Full(st.Path));
                    if (local && remote) continue;
                    // Missing locally but still on the server: the local deletion is sent to the
                    // server. A remote change in this case was already restored by the first loop.
                    if (!local && remote)
                    {
                        Say("削除: " + st.Path);
                        try
                        {
                            await _owner._api.DeleteFileAsync(st.Id, ct).ConfigureAwait(false);
                            _state.Entries.Remove(st.Id);
                            _remoteById.Remove(st.Id);
                            _remoteByPath.Remove(st.Path);
                            _result.DeletedRemote++;
                        }
                        catch (Exception ex)
                        {
                            Log.Error("delete remote file " + st.Path, ex);
                            _result.Skipped++;
                        }
                        continue;
                    }
                    // Gone remotely but present locally and unedited: a remote deletion, applied
                    // locally. An edited file that the first pass could not upload is kept for
                    // the next pass.
                    if (local && !remote)
                    {
                        // A file edited since it was recorded, and not re-uploaded above, is kept
                        // and retried next run.
                        if (LocalChanged(OnDisk(st.Path), st)) continue;
                        Say("削除: " + st.Path);
                        try
                        {
                            if (File.Exists(Full(st.Path))) File.Delete(Full(st.Path));
                            _state.Entries.Remove(st.Id);
                            _local.Remove(st.Path);
                            _result.DeletedLocal++;
                        }
                        catch (Exception ex)
                        {
                            Log.Error("delete local file " + st.Path, ex);
                            _result.Skipped++;
                        }
                        continue;
                    }
                    // Gone on both sides: the record is dropped.
                    if (!local && !remote)
                    {
                        _state.Entries.Remove(st.Id);
                    }
                }

                // Recorded folders, deepest first.
                var folderSnapshot = _state.Entries.Values.Where(e => e.IsFolder).OrderByDescending(e => TextUtil.Depth(e.Path)).ToList();
                foreach (var st in folderSnapshot)
                {
                    ct.ThrowIfCancellationRequested();
                    RemoteEntry r;
                    var remote = _remoteById.TryGetValue(st.Id, out r);
                    var local = Directory.Exists(Full(st.Path));
                    if (!local && remote)
                    {
                        Say("削除: " + st.Path);
                        try
                        {
                            await _owner._api.DeleteFolderAsync(st.Id, ct).ConfigureAwait(false);
                            _state.Entries.Remove(st.Id);
                            _remoteById.Remove(st.Id);
                            _remoteByPath.Remove(st.Path);
                            _result.DeletedRemote++;
                        }
                        catch (Exception ex)
                        {
                            Log.Error("delete remote folder " + st.Path, ex);
                            _result.Skipped++;
                        }
                        continue;
                    }
                    if (local && !remote)
                    {
                        try
                        {
                            // A local folder is removed only when it is empty. A non-empty one
                            // stays tracked and is tried again next run.
                            if (!Directory.EnumerateFileSystemEntries(Full(st.Path)).Any())
                            {
                                Directory.Delete(Full(st.Path), false);
                                _state.Entries.Remove(st.Id);
                                _local.Remove(st.Path);
                                _result.DeletedLocal++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("delete local folder " + st.Path, ex);
                        }
                        continue;
                    }
                    if (!local && !remote)
                    {
                        _state.Entries.Remove(st.Id);
                        _local.Remove(st.Path);
                    }
                }
            }

            private void MoveLocal(string from, string to, bool isFolder)
            {
                // Paths that differ only in case count as equal, so a case-only rename is not
                // applied on disk.
                if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return;
                var src = Full(from);
                var dst = Full(to);
                // The move happens only when the source exists and the destination does not.
                // Errors are logged, not thrown, and callers update their paths either way.
                try
                {
                    if (isFolder)
                    {
                        if (Directory.Exists(src) && !Directory.Exists(dst))
                        {
                            var parent = Path.GetDirectoryName(dst);
                            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                            Directory.Move(src, dst);
                        }
                    }
                    else
                    {
                        if (File.Exists(src) && !File.Exists(dst))
                        {
                            var parent = Path.GetDirectoryName(dst);
                            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                            File.Move(src, dst);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("move local " + from + " -> " + to, ex);
                }
            }

            /// <summary>
            /// Rewrites state paths and scan keys for the prefix itself and for everything under
            /// it. With "A" renamed to "B", "A/x" becomes "B/x", while "AB" is untouched. Keys are
            /// gathered with ToList before the dictionary is changed.
            /// </summary>
            private void UpdateSubtreePath(string oldPrefix, string newPrefix)
            {
                oldPrefix = TextUtil.NormalizePath(oldPrefix);
                newPrefix = TextUtil.NormalizePath(newPrefix);
                foreach (var s in _state.Entries.Values)
                {
                    if (string.Equals(s.Path, oldPrefix, StringComparison.OrdinalIgnoreCase))
                        s.Path = newPrefix;
                    else if (s.Path.StartsWith(oldPrefix + "/", StringComparison.OrdinalIgnoreCase))
                        s.Path = newPrefix + s.Path.Substring(oldPrefix.Length);
                }
                foreach (var key in _local.Keys.Where(k => string.Equals(k, oldPrefix, StringComparison.OrdinalIgnoreCase) || k.StartsWith(oldPrefix + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    var entry = _local[key];
                    var newKey = string.Equals(key, oldPrefix, StringComparison.OrdinalIgnoreCase)
                        ? newPrefix
                        : newPrefix + key.Substring(oldPrefix.Length);
                    _local.Remove(key);
                    entry.Path = newKey;
                    _local[newKey] = entry;
                }
            }

            /// <summary>
            /// Returns the new relative path, or null when nothing is at the path or the move
            /// fails. Callers count a conflict only on a non-null result.
            /// </summary>
            private string MoveLocalToConflict(string path)
            {
                var full = Full(path);
                if (!File.Exists(full) && !Directory.Exists(full)) return null;
                var conflictPath = ConflictPath(path);
                try
                {
                    if (Directory.Exists(full))
                    {
                        Directory.Move(full, Full(conflictPath));
                        UpdateSubtreePath(path, conflictPath);
                    }
                    else
                    {
                        File.Move(full, Full(conflictPath));
                        LocalEntry le;
                        if (_local.TryGetValue(path, out le))
                        {
                            _local.Remove(path);
                            le.Path = conflictPath;
                            _local[conflictPath] = le;
                        }
                        else
                        {
                            // Allow PushLocalAsync to upload the preserved copy as a new remote file.
                            var info = new FileInfo(Full(conflictPath));
                            _local[conflictPath] = new LocalEntry { Path = conflictPath, IsFolder = false, Size = info.Length, MtimeMs = TextUtil.ToUnixMs(info.LastWriteTimeUtc) };
                        }
                    }
                    return conflictPath;
                }
                catch (Exception ex)
                {
                    Log.Error("conflict rename " + path, ex);
                    return null;
                }
            }

            private string ConflictPath(string path)
            {
                var parent = TextUtil.ParentPath(path);
                var leaf = TextUtil.LeafName(path);
                var ext = Path.GetExtension(leaf);
                var stem = string.IsNullOrEmpty(ext) ? leaf : leaf.Substring(0, leaf.Length - ext.Length);
                // Uses local time, not UTC. The name is the stem, the conflict marker with the
                // stamp, then the extension. A clash within the same second adds "-2", then "-3"
                // and so on.
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                var name = stem + " (競合 " + stamp + ")" + ext;
                var candidate = TextUtil.JoinPath(parent, name);
                var n = 2;
                while (_local.ContainsKey(candidate) || File.Exists(Full(candidate)) || Directory.Exists(Full(candidate)))
                {
                    name = stem + " (競合 " + stamp + "-" + n + ")" + ext;
                    candidate = TextUtil.JoinPath(parent, name);
                    n++;
                }
                return candidate;
            }

            /// <summary>
            /// Starts at "(2)": "a.txt" becomes "a (2).txt". Each candidate is checked against the
            /// scan, the remote paths and the disk, and the loop runs until one is free.
            /// </summary>
            private string UniqueLocalPath(string path)
            {
                var parent = TextUtil.ParentPath(path);
                var leaf = TextUtil.LeafName(path);
                var ext = Path.GetExtension(leaf);
                var stem = string.IsNullOrEmpty(ext) ? leaf : leaf.Substring(0, leaf.Length - ext.Length);
                var n = 2;
                while (true)
                {
                    var name = stem + " (" + n + ")" + ext;
                    var candidate = TextUtil.JoinPath(parent, name);
                    if (!_local.ContainsKey(candidate) && !_remoteByPath.ContainsKey(candidate) && !File.Exists(Full(candidate)) && !Directory.Exists(Full(candidate)))
                        return candidate;
                    n++;
                }
            }
        }

        // ------------------------------------------------------------------
        // Helpers: user-triggered on-demand operations
        // ------------------------------------------------------------------

        /// <summary>
        /// Downloads and pins every online-only file so it is available offline.
        /// </summary>
        public int HydrateAll(Action<string> progress)
        {
            // Returns -1 when the cloud helper is not ready or a sync is running, and otherwise
            // the number hydrated. Only unhydrated placeholders are touched. Each is pinned after
            // a successful hydration so it stays on the device. The state is not saved.
            if (_cloud == null || !_cloud.IsReady || IsRunning) return -1;
            var state = SyncState.Load();
            var count = 0;
            foreach (var e in state.Entries.Values.Where(e => !e.IsFolder && e.Placeholder))
            {
                var path = TextUtil.ToFullPath(_root, e.Path);
                bool placeholder, hydrated, pinned;
                if (!File.Exists(path) || !_cloud.TryGetState(path, out placeholder, out hydrated, out pinned)) continue;
                if (!placeholder || hydrated) continue;
                if (progress != null) progress(e.Path);
                if (_cloud.Hydrate(path))
                {
                    _cloud.SetPin(path, true);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Releases the local content of files that are already synchronised, returning
        /// the files to online-only state.
        /// Files changed since the last synchronisation are skipped so no work is lost.
        /// </summary>
        public int FreeUpSpace(Action<string> progress)
        {
            // Returns -1 under the same conditions as HydrateAll. Pinned files are skipped.
            if (_cloud == null || !_cloud.IsReady || IsRunning) return -1;
            var state = SyncState.Load();
            var count = 0;
            foreach (var e in state.Entries.Values.Where(e => !e.IsFolder))
            {
                var path = TextUtil.ToFullPath(_root, e.Path);
                bool placeholder, hydrated, pinned;
                if (!File.Exists(path) || !_cloud.TryGetState(path, out placeholder, out hydrated, out pinned)) continue;
                if (pinned) continue;
                // Only release content that is demonstrably synchronised.
                try
                {
                    var info = new FileInfo(path);
                    // The file's size and time must match the record within the tolerance, so
                    // anything edited since the last sync keeps its content.
                    if (info.Length != e.LocalSize || Math.Abs(TextUtil.ToUnixMs(info.LastWriteTimeUtc) - e.LocalMtimeMs) > MtimeToleranceMs) continue;
                }
                catch { continue; }
                if (progress != null) progress(e.Path);
                if (_cloud.Dehydrate(path, e.Id))
                {
                    // The Placeholder flag is saved, so the sync passes and HydratePinned treat
                    // the file as a placeholder from now on.
                    e.Placeholder = true;
                    count++;
                }
            }
            state.Save();
            return count;
        }

        /// <summary>Counts how many known files are online-only vs. on this device.</summary>
        public void GetLocalCounts(out int onlineOnly, out int onDevice)
        {
            // Both counts stay zero when the cloud helper is not ready. A file missing on disk, or
            // whose state cannot be read, is counted in neither. Any file that is not an
            // unhydrated placeholder counts as on this device.
            onlineOnly = 0; onDevice = 0;
            if (_cloud == null || !_cloud.IsReady) return;
            var state = SyncState.Load();
            foreach (var e in state.Entries.Values.Where(e => !e.IsFolder))
            {
                var path = TextUtil.ToFullPath(_root, e.Path);
                bool placeholder, hydrated, pinned;
                if (!File.Exists(path) || !_cloud.TryGetState(path, out placeholder, out hydrated, out pinned)) continue;
                if (placeholder && !hydrated) onlineOnly++; else onDevice++;
            }
        }
    }
}
