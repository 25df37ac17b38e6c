/*
 * Wraps the Windows Cloud Files API through P/Invoke so that a local folder becomes a sync root
 * whose files are placeholders, filled on demand from a downloader the caller supplies. A caller
 * builds an instance for a root folder, sets the downloader with SetDownloader, and calls
 * RegisterAndConnect. That call registers the root with hydration and population policies and
 * connects one fetch-data callback, and until it succeeds every placeholder-changing operation
 * returns false. The caller then creates directory and file placeholders that carry a remote id
 * stored as UTF-8 file identity, and can update, mark in sync, hydrate, dehydrate, pin or query
 * them. When Windows needs file contents it calls the static OnFetchData, which reaches the
 * instance through the static Current field, decodes the remote id, asks the downloader for a
 * temporary file and streams it back in 1 MiB chunks through CfExecute, or completes the request
 * with E_FAIL.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DralaVik
{
    // Windows 標準の Cloud Files API (cldapi.dll) を P/Invoke で呼び出す最小実装。
    internal sealed class CloudFiles : IDisposable
    {
        /// <summary>
        /// Public Win32 file attribute bits. The directory and archive bits go into placeholder
        /// metadata, and the pinned and unpinned bits are what SetPin falls back to writing and
        /// what TryGetState reads when the native pin state cannot be queried.
        /// </summary>
        public const uint FileAttributeDirectory = 0x00000010;
        public const uint FileAttributeArchive = 0x00000020;
        public const uint FileAttributePinned = 0x00080000;
        public const uint FileAttributeUnpinned = 0x00100000;

        /// <summary>
        /// Registration flags combined in RegisterAndConnect: the root is marked in sync and has
        /// on-demand population disabled, and UPDATE lets a call replace an existing registration
        /// of the same root.
        /// </summary>
        private const uint CF_REGISTER_FLAG_UPDATE = 0x00000001;
        private const uint CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT = 0x00000002;
        private const uint CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT = 0x00000004;
        /// <summary>
        /// Policy values written into CF_SYNC_POLICIES by Register; the auto-dehydration modifier
        /// is set only on the attempts made with autoDehydrate true.
        /// </summary>
        private const ushort CF_HYDRATION_POLICY_FULL = 2;
        private const ushort CF_HYDRATION_POLICY_MODIFIER_AUTO_DEHYDRATION_ALLOWED = 4;
        private const ushort CF_POPULATION_POLICY_ALWAYS_FULL = 3;
        private const uint CF_INSYNC_POLICY_PRESERVE_INSYNC_FOR_SYNC_ENGINE = 0x80000000;
        private const uint CF_UPDATE_FLAG_MARK_IN_SYNC = 0x00000002;
        private const uint CF_UPDATE_FLAG_DEHYDRATE = 0x00000004;
        private const uint CF_CONVERT_FLAG_MARK_IN_SYNC = 0x00000001;
        private const uint CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x00000002;
        private const uint CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x00000001;
        private const uint CF_OPEN_FILE_FLAG_EXCLUSIVE = 0x00000001;
        private const uint CF_OPEN_FILE_FLAG_WRITE_ACCESS = 0x00000002;
        private const uint CF_SET_PIN_FLAG_NONE = 0x00000000;
        /// <summary>
        /// Public so callers can compare the value returned by TryGetPinState against them.
        /// </summary>
        public const int CF_PIN_STATE_PINNED = 1;
        public const int CF_PIN_STATE_UNPINNED = 2;
        private const int CF_IN_SYNC_STATE_IN_SYNC = 1;
        private const uint CF_PLACEHOLDER_STATE_PLACEHOLDER = 0x00000001;
        private const uint CF_PLACEHOLDER_STATE_PARTIAL = 0x00000010;
        private const uint CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK = 0x00000020;
        private const uint CF_PLACEHOLDER_STATE_INVALID = 0xFFFFFFFF;
        /// <summary>
        /// FETCH_DATA is the only callback type registered; the NONE value ends the callback table
        /// passed to CfConnectSyncRoot.
        /// </summary>
        private const uint CF_CALLBACK_TYPE_FETCH_DATA = 0;
        private const uint CF_CALLBACK_TYPE_NONE = 0xFFFFFFFF;
        private const uint CF_OPERATION_TYPE_TRANSFER_DATA = 0;
        /// <summary>
        /// S_OK is the completion status for each data chunk and E_FAIL for a refused fetch. Native
        /// results throughout are treated as success when zero or more, the usual HRESULT sign
        /// test.
        /// </summary>
        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);

        /// <summary>
        /// CharSet.Unicode passes strings as UTF-16, and ExactSpelling stops the runtime from
        /// searching for A or W suffixed entry names.
        /// </summary>
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int CfRegisterSyncRoot(
            string syncRootPath,
            ref CF_SYNC_REGISTRATION registration,
            ref CF_SYNC_POLICIES policies,
            uint flags);

        [DllImport("cldapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int CfUnregisterSyncRoot(string syncRootPath);

        /// <summary>
        /// No context pointer is passed when connecting, so the callback finds its instance through
        /// the static _current field instead.
        /// </summary>
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int CfConnectSyncRoot(
            string syncRootPath,
            CF_CALLBACK_REGISTRATION[] callbackTable,
            IntPtr callbackContext,
            uint connectFlags,
            out long connectionKey);

        [DllImport("cldapi.dll", ExactSpelling = true)]
        private static extern int CfDisconnectSyncRoot(long connectionKey);

        /// <summary>
        /// [In, Out] makes the marshaller copy the array back after the call, which is how
        /// CreatePlaceholder reads the per-entry Result.
        /// </summary>
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int CfCreatePlaceholders(
            string baseDirectoryPath,
            [In, Out] CF_PLACEHOLDER_CREATE_INFO[] placeholderArray,
            uint placeholderCount,
            uint createFlags,
            out uint entriesProcessed);

        [DllImport("cldapi.dll", ExactSpelling = true)]
        private static extern int CfExecute(
            ref CF_OPERATION_INFO opInfo,
            ref CF_OPERATION_PARAMETERS opParams);

        /// <summary>
        /// Pointer parameters are IntPtr so callers can pass IntPtr.Zero for optional arguments,
        /// such as the metadata in Dehydrate or the dehydrate ranges in every call.
        /// </summary>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        private static extern int CfUpdatePlaceholder(
            IntPtr fileHandle,
            IntPtr fsMetadata,
            IntPtr fileIdentity,
            uint fileIdentityLength,
            IntPtr dehydrateRangeArray,
            uint dehydrateRangeCount,
            uint updateFlags,
            IntPtr updateUsn,
            IntPtr overlapped);

        [DllImport("cldapi.dll", ExactSpelling = true)]
        private static extern int CfConvertToPlaceholder(
            IntPtr fileHandle,
            IntPtr fileIdentity,
            uint fileIdentityLength,
            uint convertFlags,
            IntPtr convertUsn,
            IntPtr overlapped);

        [DllImport("cldapi.dll", ExactSpelling = true)]
        private static extern int CfSetInSyncState(
            IntPtr fileHandle,
            int inSyncState,
            uint inSyncFlags,
            IntPtr inSyncUsn);

        [DllImport("cldapi.dll", ExactSpelling = true)]
        private static extern int CfSetPinState(
            IntPtr fileHandle,
            int pinState,
            uint pinFlags,
            IntPtr overlapped);

        [DllImport("cldapi.dll", ExactSpelling = true)]
        private static extern int CfHydratePlaceholder(
            IntPtr fileHandle,
            long startingOffset,
            long length,
            uint hydrateFlags,
            IntPtr overlapped);

        [DllImport("cldapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int CfOpenFileWithOplock(
            string filePath,
            uint flags,
            out IntPtr protectedHandle);

        [DllImport("cldapi.dll", ExactSpelling = true)]
        private static extern int CfCloseHandle(IntPtr fileHandle);

        /// <summary>
        /// Works from an attribute and reparse tag pair alone, so TryGetState can derive the state
        /// without a Cloud Files handle or a connection.
        /// </summary>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        private static extern uint CfGetPlaceholderStateFromAttributeTag(
            uint fileAttributes,
            uint reparseTag);

        /// <summary>
        /// TryGetPinState calls this with info class 0 and a 4096-byte buffer, then reads only the
        /// first 32-bit value.
        /// </summary>
        [DllImport("cldapi.dll", ExactSpelling = true)]
        private static extern int CfGetPlaceholderInfo(
            IntPtr fileHandle,
            int infoClass,
            IntPtr infoBuffer,
            uint infoBufferLength,
            out uint returnedLength);

        /// <summary>
        /// Class index for GetFileInformationByHandleEx that fills FILE_ATTRIBUTE_TAG_INFO.
        /// </summary>
        private const int FileAttributeTagInfo = 9;

        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_ATTRIBUTE_TAG_INFO
        {
            public uint FileAttributes;
            public uint ReparseTag;
        }

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static extern bool GetFileInformationByHandleEx(
            IntPtr fileHandle,
            int fileInformationClass,
            out FILE_ATTRIBUTE_TAG_INFO fileInformation,
            uint bufferSize);

        /// <summary>
        /// Plain Win32 open used only by TryGetState; unlike CfOpenFileWithOplock it needs no
        /// connection, and it returns InvalidHandleValue rather than zero on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(
            string fileName,
            uint desiredAccess,
            uint shareMode,
            IntPtr securityAttributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// FILE_FLAG_BACKUP_SEMANTICS is what lets CreateFile open a directory, so TryGetState
        /// works on folder placeholders as well as on files.
        /// </summary>
        private const uint FILE_READ_ATTRIBUTES = 0x0080;
        private const uint FILE_SHARE_ALL = 0x07;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// Times are FILETIME values, 100-nanosecond ticks since 1601 in UTC, as produced by
        /// DateTime.ToFileTimeUtc.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_BASIC_INFO
        {
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public long ChangeTime;
            public uint FileAttributes;
        }

        /// <summary>
        /// Metadata shape shared by placeholder creation, where it is embedded in
        /// CF_PLACEHOLDER_CREATE_INFO, and by UpdatePlaceholder, where it is marshalled to
        /// unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CF_FS_METADATA
        {
            public FILE_BASIC_INFO BasicInfo;
            public long FileSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CF_HYDRATION_POLICY
        {
            public ushort Primary;
            public ushort Modifier;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CF_POPULATION_POLICY
        {
            public ushort Primary;
            public ushort Modifier;
        }

        /// <summary>
        /// StructSize is filled with Marshal.SizeOf at each use, so the size reported to the native
        /// side follows this declaration whenever fields change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CF_SYNC_POLICIES
        {
            public uint StructSize;
            public CF_HYDRATION_POLICY Hydration;
            public CF_POPULATION_POLICY Population;
            public uint InSync;
            public uint HardLink;
            public uint PlaceholderManagement;
        }

        /// <summary>
        /// ProviderName and ProviderVersion point to unmanaged UTF-16 strings that Register
        /// allocates and frees around a single call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CF_SYNC_REGISTRATION
        {
            public uint StructSize;
            public IntPtr ProviderName;
            public IntPtr ProviderVersion;
            public IntPtr SyncRootIdentity;
            public uint SyncRootIdentityLength;
            public IntPtr FileIdentity;
            public uint FileIdentityLength;
            public Guid ProviderId;
        }

        /// <summary>
        /// Read from the pointer the native side passes to each callback. The connection, transfer
        /// and request keys copied from it identify the request that CfExecute answers, and
        /// FileIdentity holds the bytes stored when the placeholder was created.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CF_CALLBACK_INFO
        {
            public uint StructSize;
            public long ConnectionKey;
            public IntPtr CallbackContext;
            public IntPtr VolumeGuidName;
            public IntPtr VolumeDosName;
            public uint VolumeSerialNumber;
            public long SyncRootFileId;
            public IntPtr SyncRootIdentity;
            public uint SyncRootIdentityLength;
            public long FileId;
            public long FileSize;
            public IntPtr FileIdentity;
            public uint FileIdentityLength;
            public IntPtr NormalizedPath;
            public long TransferKey;
            public byte PriorityHint;
            public IntPtr CorrelationVector;
            public IntPtr ProcessInfo;
            public long RequestKey;
        }

        [StructLayout(LayoutKind.Explicit, Size = 64)]
        private struct CF_CALLBACK_PARAMETERS
        {
            [FieldOffset(0)] public uint ParamSize;
            [FieldOffset(8)] public uint FetchFlags;
            [FieldOffset(16)] public long RequiredFileOffset;
            [FieldOffset(24)] public long RequiredLength;
            [FieldOffset(32)] public long OptionalFileOffset;
            [FieldOffset(40)] public long OptionalLength;
            [FieldOffset(48)] public long LastDehydrationTime;
            [FieldOffset(56)] public uint LastDehydrationReason;
        }

        /// <summary>
        /// One entry per placeholder for CfCreatePlaceholders: RelativeFileName is resolved against
        /// the base directory, and Result receives the per-entry HRESULT written back by the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CF_PLACEHOLDER_CREATE_INFO
        {
            public IntPtr RelativeFileName;
            public CF_FS_METADATA FsMetadata;
            public IntPtr FileIdentity;
            public uint FileIdentityLength;
            public uint Flags;
            public int Result;
            public long CreateUsn;
        }

        /// <summary>
        /// Fields sit at fixed offsets with a fixed Size, so adding or moving a field means
        /// recomputing every offset and the Size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 48)]
        private struct CF_OPERATION_INFO
        {
            [FieldOffset(0)] public uint StructSize;
            [FieldOffset(4)] public uint Type;
            [FieldOffset(8)] public long ConnectionKey;
            [FieldOffset(16)] public long TransferKey;
            [FieldOffset(24)] public IntPtr CorrelationVector;
            [FieldOffset(32)] public IntPtr SyncStatus;
            [FieldOffset(40)] public long RequestKey;
        }

        [StructLayout(LayoutKind.Explicit, Size = 48)]
        private struct CF_OPERATION_PARAMETERS
        {
            /// <summary>
            /// A four-byte gap follows ParamSize because the transfer-data fields start at offset
            /// 8.
            /// </summary>
            [FieldOffset(0)] public uint ParamSize;
            [FieldOffset(8)] public uint TransferFlags;
            [FieldOffset(12)] public int CompletionStatus;
            [FieldOffset(16)] public IntPtr Buffer;
            [FieldOffset(24)] public long Offset;
            [FieldOffset(32)] public long Length;
        }

        /// <summary>
        /// Native pair of callback type and function pointer; the table passed to CfConnectSyncRoot
        /// ends with a NONE entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CF_CALLBACK_REGISTRATION
        {
            public uint Type;
            public IntPtr Callback;
        }

        /// <summary>
        /// Winapi convention matches how cldapi.dll invokes callbacks; the two pointers address the
        /// callback info and the callback parameters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void CfCallback(IntPtr infoPtr, IntPtr parametersPtr);

        /// <summary>
        /// The instance that last called RegisterAndConnect. The static OnFetchData reaches the
        /// downloader through it, so only one instance at a time can serve fetch requests.
        /// </summary>
        private static CloudFiles _current;
        /// <summary>
        /// Held in a static field so the delegate behind the native function pointer stays
        /// reachable and is not collected while the connection can still call it.
        /// </summary>
        private static CfCallback _fetchDataCallback;

        private readonly object _gate = new object();
        private readonly string _root;
        /// <summary>
        /// Takes a remote id and returns the path of a temporary file holding the full contents, or
        /// null or empty to refuse; OnFetchData deletes that file after the transfer.
        /// </summary>
        private Func<string, string> _downloadToTemp;
        /// <summary>
        /// Zero when not connected. _connected gates the placeholder operations, and _registered
        /// tells Unregister whether CfUnregisterSyncRoot must be called.
        /// </summary>
        private long _connectionKey;
        private bool _connected;
        private bool _registered;

        public CloudFiles(string root)
        {
            // The root is made absolute once, and that same string is used for registration,
            // connection, unregistration and Root.
            _root = Path.GetFullPath(root);
        }

        public static CloudFiles Current
        {
            get { return _current; }
        }

        public bool IsReady
        {
            get { return _connected; }
        }

        public string Root
        {
            get { return _root; }
        }

        public void SetDownloader(Func<string, string> downloadToTemp)
        {
            _downloadToTemp = downloadToTemp;
        }

        /// <summary>
        /// Runs in a fixed order: create the root folder, register the sync root, then connect the
        /// callback table. error holds a message for the step that failed and stays null on
        /// success. A call after a successful one returns true at once. Current is set before any
        /// step, so it stays set even when a later step fails.
        /// </summary>
        public bool RegisterAndConnect(out string error)
        {
            error = null;
            if (_connected) { return true; }
            _current = this;
            try
            {
                // Registration needs the root folder to exist; CreateDirectory does nothing when
                // the folder already exists.
                Directory.CreateDirectory(_root);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            // Created once per process and shared by every instance, so the function pointer stays
            // the same across reconnects.
            if (_fetchDataCallback == null)
            {
                _fetchDataCallback = OnFetchData;
            }

            // クラウドファイルマネージャが使ってきた組み合わせを順に試す。
            // 第1候補は自動デハイドレートを許可する形。
            uint baseFlags = CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT
                | CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT;
            // Attempt order when each attempt fails: plain flags with auto-dehydration, UPDATE
            // with auto-dehydration, UPDATE without it, then plain flags without it. For example,
            // if the first two fail and the third succeeds, regResult holds the third result and
            // the fourth is skipped. Only the last attempt that runs decides success.
            int regResult = Register(baseFlags, true);
            if (regResult >= 0)
            {
                // 成功時も更新フラグ付きで登録し直す（結果は問わない）。
                Register(CF_REGISTER_FLAG_UPDATE | baseFlags, true);
            }
            else
            {
                regResult = Register(CF_REGISTER_FLAG_UPDATE | baseFlags, true);
                if (regResult < 0)
                {
                    regResult = Register(CF_REGISTER_FLAG_UPDATE | baseFlags, false);
                }
                if (regResult < 0)
                {
                    regResult = Register(baseFlags, false);
                }
            }
            // Logs the HRESULT of the last registration attempt that ran, in hexadecimal.
            Log.Write("cloud register flags result=0x" + regResult.ToString("X8"));
            if (regResult < 0)
            {
                error = "Cloud Files の登録に失敗しました (0x" + regResult.ToString("X8") + ")";
                return false;
            }
            // Set before connecting, so Unregister still removes the registration when the
            // connection step fails.
            _registered = true;

            // Two entries: fetch-data requests go to OnFetchData, then the NONE terminator closes
            // the table.
            CF_CALLBACK_REGISTRATION[] callbacks = new CF_CALLBACK_REGISTRATION[]
            {
                new CF_CALLBACK_REGISTRATION
                {
                    Type = CF_CALLBACK_TYPE_FETCH_DATA,
                    Callback = Marshal.GetFunctionPointerForDelegate(_fetchDataCallback)
                },
                new CF_CALLBACK_REGISTRATION
                {
                    Type = CF_CALLBACK_TYPE_NONE,
                    Callback = IntPtr.Zero
                }
            };

            long key;
            // A failed first connect gets one retry with the same table, after disconnecting any
            // key still stored from an earlier connection.
            int connectResult = CfConnectSyncRoot(_root, callbacks, IntPtr.Zero, 0, out key);
            if (connectResult == E_FAIL || connectResult < 0)
            {
                // すでに接続済みの場合は一度切ってから繋ぎ直す。
                if (_connectionKey != 0L)
                {
                    CfDisconnectSyncRoot(_connectionKey);
                    _connectionKey = 0L;
                }
                connectResult = CfConnectSyncRoot(_root, callbacks, IntPtr.Zero, 0, out key);
            }
            if (connectResult < 0)
            {
                error = "Cloud Files への接続に失敗しました (0x" + connectResult.ToString("X8") + ")";
                return false;
            }
            // Only a successful connect stores the key and sets _connected, which enables the
            // placeholder operations.
            _connectionKey = key;
            _connected = true;
            Log.Write("cloud files connected: " + _root);
            return true;
        }

        /// <summary>
        /// Makes one CfRegisterSyncRoot call and returns its HRESULT unchanged. The provider
        /// strings are allocated afresh on each call and freed in finally, so they live only for
        /// that call. The provider id is a fixed GUID, so every attempt and every run registers as
        /// the same provider. No sync root identity or file identity is attached to the root.
        /// </summary>
        private int Register(uint flags, bool autoDehydrate)
        {
            IntPtr providerName = Marshal.StringToHGlobalUni("Telrafen");
            IntPtr providerVersion = Marshal.StringToHGlobalUni("1.0.0");
            Guid providerId = new Guid("7A3B2C1D-4E5F-4A6B-8C9D-0E1F2A3B4C5D");
            try
            {
                CF_SYNC_REGISTRATION reg = new CF_SYNC_REGISTRATION
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(CF_SYNC_REGISTRATION)),
                    ProviderName = providerName,
                    ProviderVersion = providerVersion,
                    SyncRootIdentity = IntPtr.Zero,
                    SyncRootIdentityLength = 0,
                    FileIdentity = IntPtr.Zero,
                    FileIdentityLength = 0,
                    ProviderId = providerId
                };
                // Full hydration with an optional auto-dehydration modifier, always-full
                // population, the PRESERVE_INSYNC_FOR_SYNC_ENGINE in-sync policy, and zero for
                // hard-link and placeholder-management policies.
                CF_SYNC_POLICIES policies = new CF_SYNC_POLICIES
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(CF_SYNC_POLICIES)),
                    Hydration = new CF_HYDRATION_POLICY
                    {
                        Primary = CF_HYDRATION_POLICY_FULL,
                        Modifier = autoDehydrate ? CF_HYDRATION_POLICY_MODIFIER_AUTO_DEHYDRATION_ALLOWED : (ushort)0
                    },
                    Population = new CF_POPULATION_POLICY
                    {
                        Primary = CF_POPULATION_POLICY_ALWAYS_FULL,
                        Modifier = 0
                    },
                    InSync = CF_INSYNC_POLICY_PRESERVE_INSYNC_FOR_SYNC_ENGINE,
                    HardLink = 0,
                    PlaceholderManagement = 0
                };
                return CfRegisterSyncRoot(_root, ref reg, ref policies, flags);
            }
            finally
            {
                Marshal.FreeHGlobal(providerName);
                Marshal.FreeHGlobal(providerVersion);
            }
        }

        /// <summary>
        /// Acts only when a live key exists. A native exception is swallowed and the fields are
        /// reset either way, so a second call does nothing. The sync root stays registered and
        /// Current still points here.
        /// </summary>
        public void Disconnect()
        {
            if (_connected && _connectionKey != 0L)
            {
                try
                {
                    CfDisconnectSyncRoot(_connectionKey);
                }
                catch { }
                _connectionKey = 0L;
                _connected = false;
            }
        }

        /// <summary>
        /// Full teardown in order: disconnect, unregister the root if this instance registered it,
        /// then clear Current only when it still refers to this instance, so a replaced instance
        /// does not clear its successor.
        /// </summary>
        public void Unregister()
        {
            Disconnect();
            if (_registered)
            {
                try
                {
                    CfUnregisterSyncRoot(_root);
                }
                catch { }
                _registered = false;
            }
            if (ReferenceEquals(_current, this))
            {
                _current = null;
            }
        }

        /// <summary>
        /// Only disconnects; the registration and Current stay until Unregister is called.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        // フォルダのプレースホルダーを作る。
        public bool CreateDirectoryPlaceholder(string parentFullPath, string name, DateTime writeTimeUtc, string remoteId)
        {
            return CreatePlaceholder(parentFullPath, name, true, 0, writeTimeUtc, remoteId);
        }

        // ファイルのプレースホルダーを作る（中身はまだ無い）。
        public bool CreateFilePlaceholder(string parentFullPath, string name, long size, DateTime writeTimeUtc, string remoteId)
        {
            return CreatePlaceholder(parentFullPath, name, false, size, writeTimeUtc, remoteId);
        }

        /// <summary>
        /// Creates one placeholder named name inside parentFullPath, creating the parent folder
        /// first. The remote id is stored as UTF-8 file identity, which OnFetchData later decodes.
        /// A null remoteId becomes an empty identity, and OnFetchData refuses fetches for a
        /// placeholder with no identity.
        /// </summary>
        private bool CreatePlaceholder(string parentFullPath, string name, bool isDirectory, long size, DateTime writeTimeUtc, string remoteId)
        {
            if (!_connected) return false;
            try
            {
                Directory.CreateDirectory(parentFullPath);
            }
            catch (Exception ex)
            {
                Log.Error("create placeholder parent " + parentFullPath, ex);
                return false;
            }
            IntPtr namePtr = IntPtr.Zero;
            IntPtr idPtr = IntPtr.Zero;
            try
            {
                namePtr = Marshal.StringToHGlobalUni(name);
                byte[] idBytes = Encoding.UTF8.GetBytes(remoteId ?? string.Empty);
                idPtr = Marshal.AllocHGlobal(idBytes.Length);
                if (idBytes.Length > 0)
                {
                    Marshal.Copy(idBytes, 0, idPtr, idBytes.Length);
                }
                // A default DateTime means no time was given, so the current time is used. Values
                // of Kind Utc pass through unchanged, while Local or Unspecified values are
                // converted as local time. One FILETIME then fills all four timestamps.
                DateTime ts = writeTimeUtc == default(DateTime) ? DateTime.UtcNow : writeTimeUtc.ToUniversalTime();
                long ft = ts.ToFileTimeUtc();
                // Directories get size 0 and on-demand population disabled, so Windows does not
                // ask for their children. Files get the given size and the archive attribute. Both
                // kinds are marked in sync at creation.
                CF_PLACEHOLDER_CREATE_INFO info = new CF_PLACEHOLDER_CREATE_INFO
                {
                    RelativeFileName = namePtr,
                    FsMetadata = new CF_FS_METADATA
                    {
                        BasicInfo = new FILE_BASIC_INFO
                        {
                            CreationTime = ft,
                            LastAccessTime = ft,
                            LastWriteTime = ft,
                            ChangeTime = ft,
                            FileAttributes = isDirectory ? FileAttributeDirectory : FileAttributeArchive
                        },
                        FileSize = isDirectory ? 0 : size
                    },
                    FileIdentity = idPtr,
                    FileIdentityLength = (uint)idBytes.Length,
                    Flags = CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC
                        | (isDirectory ? CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION : 0),
                    Result = 0,
                    CreateUsn = 0
                };
                CF_PLACEHOLDER_CREATE_INFO[] infos = new CF_PLACEHOLDER_CREATE_INFO[] { info };
                uint processed;
                // hr reports the batch call and infos[0].Result reports this entry. itemHr takes a
                // batch failure first and otherwise the entry's own result.
                int hr = CfCreatePlaceholders(parentFullPath, infos, 1, 0, out processed);
                int itemHr = hr < 0 ? hr : infos[0].Result;
                if (itemHr >= 0) return true;
                // 既に同名がある場合はログを残さずに失敗を返す。
                if (File.Exists(Path.Combine(parentFullPath, name)) || Directory.Exists(Path.Combine(parentFullPath, name)))
                {
                    return false;
                }
                // Other failures are logged with the entry's HRESULT in hexadecimal.
                Log.Write("create placeholder failed: " + name + " (0x" + itemHr.ToString("X8") + ")");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("create placeholder " + name, ex);
                return false;
            }
            finally
            {
                if (namePtr != IntPtr.Zero) Marshal.FreeHGlobal(namePtr);
                if (idPtr != IntPtr.Zero) Marshal.FreeHGlobal(idPtr);
            }
        }

        // 既存の中身つきファイルの登録を更新する（メタデータ、必要ならデハイドレート）。
        public bool UpdatePlaceholder(string fullPath, long size, DateTime writeTimeUtc, string remoteId, bool dehydrate)
        {
            // Works on a file already under the sync root: opens it with write access, replaces
            // all four timestamps, the size and the identity, and marks it in sync. When dehydrate
            // is true it also drops the local data in the same call. Returns false when not
            // connected, when the open fails, or when the native call fails.
            if (!_connected) return false;
            IntPtr handle = IntPtr.Zero;
            IntPtr idPtr = IntPtr.Zero;
            IntPtr metaPtr = IntPtr.Zero;
            try
            {
                if (!OpenFile(fullPath, CF_OPEN_FILE_FLAG_WRITE_ACCESS, out handle)) return false;
                DateTime ts = writeTimeUtc == default(DateTime) ? DateTime.UtcNow : writeTimeUtc.ToUniversalTime();
                long ft = ts.ToFileTimeUtc();
                CF_FS_METADATA meta = new CF_FS_METADATA
                {
                    BasicInfo = new FILE_BASIC_INFO
                    {
                        CreationTime = ft,
                        LastAccessTime = ft,
                        LastWriteTime = ft,
                        ChangeTime = ft,
                        FileAttributes = FileAttributeArchive
                    },
                    FileSize = size
                };
                // The metadata is copied to unmanaged memory because the native parameter is a
                // pointer. metaPtr, idPtr and the handle are all released in finally on every
                // path.
                metaPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CF_FS_METADATA)));
                Marshal.StructureToPtr(meta, metaPtr, false);
                byte[] idBytes = Encoding.UTF8.GetBytes(remoteId ?? string.Empty);
                idPtr = Marshal.AllocHGlobal(idBytes.Length);
                if (idBytes.Length > 0)
                {
                    Marshal.Copy(idBytes, 0, idPtr, idBytes.Length);
                }
                uint updateFlags = CF_UPDATE_FLAG_MARK_IN_SYNC | (dehydrate ? CF_UPDATE_FLAG_DEHYDRATE : 0);
                int hr = CfUpdatePlaceholder(handle, metaPtr, idPtr, (uint)idBytes.Length,
                    IntPtr.Zero, 0, updateFlags, IntPtr.Zero, IntPtr.Zero);
                return hr >= 0;
            }
            catch (Exception ex)
            {
                Log.Error("update placeholder " + fullPath, ex);
                return false;
            }
            finally
            {
                if (metaPtr != IntPtr.Zero) Marshal.FreeHGlobal(metaPtr);
                if (idPtr != IntPtr.Zero) Marshal.FreeHGlobal(idPtr);
                if (handle != IntPtr.Zero) CfCloseHandle(handle);
            }
        }

        /// <summary>
        /// Changes only the in-sync state with a write-access handle; metadata and data are left as
        /// they are.
        /// </summary>
        public bool MarkInSync(string fullPath)
        {
            if (!_connected) return false;
            IntPtr handle = IntPtr.Zero;
            try
            {
                if (!OpenFile(fullPath, CF_OPEN_FILE_FLAG_WRITE_ACCESS, out handle)) return false;
                int hr = CfSetInSyncState(handle, CF_IN_SYNC_STATE_IN_SYNC, 0, IntPtr.Zero);
                return hr >= 0;
            }
            catch (Exception ex)
            {
                Log.Error("mark in sync " + fullPath, ex);
                return false;
            }
            finally
            {
                if (handle != IntPtr.Zero) CfCloseHandle(handle);
            }
        }

        // フルファイルを取得してキャッシュ化する。
        public bool Hydrate(string fullPath)
        {
            if (!_connected) return false;
            IntPtr handle = IntPtr.Zero;
            try
            {
                // Opened without write or exclusive flags.
                if (!OpenFile(fullPath, 0, out handle)) return false;
                // Offset 0 with length -1 asks for the whole file. The data then arrives through
                // OnFetchData on this connection, so the call depends on a downloader having been
                // set.
                int hr = CfHydratePlaceholder(handle, 0, -1, 0, IntPtr.Zero);
                return hr >= 0;
            }
            catch (Exception ex)
            {
                Log.Error("hydrate " + fullPath, ex);
                return false;
            }
            finally
            {
                if (handle != IntPtr.Zero) CfCloseHandle(handle);
            }
        }

        // キャッシュを追い出してプレースホルダーに戻す。
        public bool Dehydrate(string fullPath, string remoteId)
        {
            if (!_connected) return false;
            IntPtr handle = IntPtr.Zero;
            IntPtr idPtr = IntPtr.Zero;
            try
            {
                // Unlike the other operations, this one opens with both the exclusive and the
                // write flags. The remote id is passed again so the placeholder keeps its
                // identity.
                if (!OpenFile(fullPath, CF_OPEN_FILE_FLAG_WRITE_ACCESS | CF_OPEN_FILE_FLAG_EXCLUSIVE, out handle)) return false;
                byte[] idBytes = Encoding.UTF8.GetBytes(remoteId ?? string.Empty);
                idPtr = Marshal.AllocHGlobal(idBytes.Length);
                if (idBytes.Length > 0)
                {
                    Marshal.Copy(idBytes, 0, idPtr, idBytes.Length);
                }
                int hr = CfUpdatePlaceholder(handle, IntPtr.Zero, idPtr, (uint)idBytes.Length,
                    IntPtr.Zero, 0, CF_UPDATE_FLAG_DEHYDRATE, IntPtr.Zero, IntPtr.Zero);
                // Trace: if the first dehydrate update fails, the file is converted and marked in
                // sync, then the same update is tried once more. The method returns the result of
                // the last call made.
                if (hr < 0)
                {
                    // 同期ルート内の最初のデハイドレートは ConvertToPlaceholder が必要。
                    hr = CfConvertToPlaceholder(handle, idPtr, (uint)idBytes.Length,
                        CF_CONVERT_FLAG_MARK_IN_SYNC, IntPtr.Zero, IntPtr.Zero);
                    if (hr >= 0)
                    {
                        hr = CfUpdatePlaceholder(handle, IntPtr.Zero, idPtr, (uint)idBytes.Length,
                            IntPtr.Zero, 0, CF_UPDATE_FLAG_DEHYDRATE, IntPtr.Zero, IntPtr.Zero);
                    }
                }
                return hr >= 0;
            }
            catch (Exception ex)
            {
                Log.Error("dehydrate " + fullPath, ex);
                return false;
            }
            finally
            {
                if (idPtr != IntPtr.Zero) Marshal.FreeHGlobal(idPtr);
                if (handle != IntPtr.Zero) CfCloseHandle(handle);
            }
        }

        /// <summary>
        /// Tries three ways in order and stops at the first success: set the pin state through a
        /// write-access handle, then through a read handle, then by editing the pinned and unpinned
        /// attribute bits directly. The attribute path sets hr to 0, so once it is reached the
        /// method returns true unless GetAttributes or SetAttributes throws, which is logged and
        /// returns false.
        /// </summary>
        public bool SetPin(string fullPath, bool pinned)
        {
            if (!_connected) return false;
            IntPtr handle = IntPtr.Zero;
            try
            {
                int hr = -1;
                // 書き込みアクセス付きで開く（プレースホルダーでは成功する場合がある）。
                if (OpenFile(fullPath, CF_OPEN_FILE_FLAG_WRITE_ACCESS, out handle))
                {
                    hr = CfSetPinState(handle, pinned ? CF_PIN_STATE_PINNED : CF_PIN_STATE_UNPINNED, CF_SET_PIN_FLAG_NONE, IntPtr.Zero);
                    // The first handle is closed and zeroed here, so the second open can reuse the
                    // variable and finally does not close it twice.
                    CfCloseHandle(handle);
                    handle = IntPtr.Zero;
                }
                if (hr < 0)
                {
                    // 慣例どおり読み取りアクセスで開いて試す。
                    if (OpenFile(fullPath, 0, out handle))
                    {
                        hr = CfSetPinState(handle, pinned ? CF_PIN_STATE_PINNED : CF_PIN_STATE_UNPINNED, CF_SET_PIN_FLAG_NONE, IntPtr.Zero);
                    }
                }
                if (hr < 0)
                {
                    // SetFileAttributes にフォールバック。
                    FileAttributes attrs = File.GetAttributes(fullPath);
                    if (pinned) attrs |= (FileAttributes)FileAttributePinned;
                    else attrs |= (FileAttributes)FileAttributeUnpinned;
                    if (pinned) attrs &= unchecked((FileAttributes)(~FileAttributeUnpinned));
                    else attrs &= unchecked((FileAttributes)(~FileAttributePinned));
                    File.SetAttributes(fullPath, attrs);
                    hr = 0;
                }
                if (hr < 0) Log.Write("set pin failed 0x" + hr.ToString("X8") + " " + fullPath);
                return hr >= 0;
            }
            catch (Exception ex)
            {
                Log.Error("set pin " + fullPath, ex);
                return false;
            }
            finally
            {
                if (handle != IntPtr.Zero) CfCloseHandle(handle);
            }
        }

        /// <summary>
        /// Wraps CfOpenFileWithOplock and turns any failure into false with a zero handle. That is
        /// what lets every caller's finally block test handle != IntPtr.Zero before calling
        /// CfCloseHandle.
        /// </summary>
        private static bool OpenFile(string fullPath, uint flags, out IntPtr handle)
        {
            handle = IntPtr.Zero;
            int hr = CfOpenFileWithOplock(fullPath, flags, out handle);
            if (hr < 0) { handle = IntPtr.Zero; return false; }
            return true;
        }

        // パスからプレースホルダー状態を調べる。
        public bool TryGetState(string fullPath, out bool placeholder, out bool hydrated, out bool pinned)
        {
            // Works without a connection: it reads the attribute and reparse tag through a plain
            // handle, closes that handle, then derives the state. Returns false, with all three
            // outputs still false, when the path cannot be opened or queried or the state is
            // invalid; any exception also returns false.
            placeholder = false;
            hydrated = false;
            pinned = false;
            try
            {
                FILE_ATTRIBUTE_TAG_INFO tagInfo = new FILE_ATTRIBUTE_TAG_INFO();
                IntPtr handle = CreateFile(fullPath, FILE_READ_ATTRIBUTES, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
                if (handle == InvalidHandleValue) return false;
                try
                {
                    if (!GetFileInformationByHandleEx(handle, FileAttributeTagInfo, out tagInfo, (uint)Marshal.SizeOf(typeof(FILE_ATTRIBUTE_TAG_INFO)))) return false;
                }
                finally
                {
                    CloseHandle(handle);
                }

                uint state = CfGetPlaceholderStateFromAttributeTag(tagInfo.FileAttributes, tagInfo.ReparseTag);
                // The invalid state is reported when the attribute and tag pair is not a cloud
                // placeholder.
                if (state == CF_PLACEHOLDER_STATE_INVALID) return false;

                // Example: a state of PLACEHOLDER alone gives placeholder and hydrated both true,
                // while PLACEHOLDER with PARTIAL gives placeholder true and hydrated false. A
                // state without the PLACEHOLDER bit returns true with all three outputs false.
                placeholder = (state & CF_PLACEHOLDER_STATE_PLACEHOLDER) != 0;
                // Hydrated means a placeholder with no part missing from disk. A fully
                // dehydrated file (partial) and a partially hydrated one count as not hydrated.
                hydrated = placeholder && (state & (CF_PLACEHOLDER_STATE_PARTIAL | CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK)) == 0;
                // The pin state is read only for placeholders. The native pin state wins; the
                // attribute bits count only when that query fails, and then pinned needs the
                // pinned bit set and the unpinned bit clear.
                if (placeholder)
                {
                    int pinState;
                    if (TryGetPinState(fullPath, out pinState))
                    {
                        pinned = pinState == CF_PIN_STATE_PINNED;
                    }
                    else
                    {
                        pinned = (tagInfo.FileAttributes & FileAttributePinned) != 0
                            && (tagInfo.FileAttributes & FileAttributeUnpinned) == 0;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Public and not gated on the connection. Opens the file, asks for basic placeholder info
        /// into a 4096-byte buffer, and returns the first 32-bit value as the pin state, for
        /// comparison with CF_PIN_STATE_PINNED and CF_PIN_STATE_UNPINNED. Any failure returns false
        /// with pinState 0.
        /// </summary>
        public bool TryGetPinState(string fullPath, out int pinState)
        {
            pinState = 0;
            IntPtr handle = IntPtr.Zero;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                if (!OpenFile(fullPath, 0, out handle)) return false;
                buffer = Marshal.AllocHGlobal(4096);
                uint returned;
                int hr = CfGetPlaceholderInfo(handle, 0, buffer, 4096, out returned);
                if (hr < 0) return false;
                pinState = Marshal.ReadInt32(buffer);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                if (handle != IntPtr.Zero) CfCloseHandle(handle);
            }
        }

        /// <summary>
        /// Runs when Windows asks for file data. Each path either sends data through Transfer or
        /// calls RespondFailure. The request is failed when there is no instance or downloader,
        /// when the identity is empty, when the downloader returns no path or a missing file, or
        /// when anything throws.
        /// </summary>
        private static void OnFetchData(IntPtr infoPtr, IntPtr parametersPtr)
        {
            // Read once into a local, so Unregister clearing _current during the callback does not
            // change the instance used below.
            CloudFiles current = _current;
            if (current == null || current._downloadToTemp == null)
            {
                RespondFailure(infoPtr);
                return;
            }
            try
            {
                CF_CALLBACK_INFO info = (CF_CALLBACK_INFO)Marshal.PtrToStructure(infoPtr, typeof(CF_CALLBACK_INFO));
                if (info.FileIdentity == IntPtr.Zero || info.FileIdentityLength == 0)
                {
                    RespondFailure(infoPtr);
                    return;
                }
                byte[] idBytes = new byte[info.FileIdentityLength];
                Marshal.Copy(info.FileIdentity, idBytes, 0, idBytes.Length);
                // UTF-8 decoding reverses the encoding used at placeholder creation and gives back
                // the same remote id string.
                string remoteId = Encoding.UTF8.GetString(idBytes);

                // The download runs synchronously inside the callback, so the fetch request stays
                // open until it returns.
                string tempPath = current._downloadToTemp(remoteId);
                if (string.IsNullOrEmpty(tempPath) || !File.Exists(tempPath))
                {
                    RespondFailure(infoPtr);
                    return;
                }
                try
                {
                    current.Transfer(tempPath, info);
                }
                finally
                {
                    // The temporary file is deleted whether Transfer succeeds or throws; a failed
                    // delete is ignored.
                    try { File.Delete(tempPath); } catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Error("fetch data callback", ex);
                RespondFailure(infoPtr);
            }
        }

        /// <summary>
        /// Streams the temporary file to the waiting request in chunks of up to 1,048,576 bytes.
        /// Each chunk is copied into its own unmanaged buffer and sent with CfExecute at its file
        /// offset. Example: a 2,500,000-byte file goes out as 1,048,576 bytes at offset 0,
        /// 1,048,576 bytes at offset 1,048,576, and 402,848 bytes at offset 2,097,152.
        /// </summary>
        private void Transfer(string tempPath, CF_CALLBACK_INFO info)
        {
            byte[] buffer = new byte[1048576];
            using (FileStream stream = new FileStream(tempPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long offset = 0;
                // Stops at the stream length or at the first zero-byte read. Between iterations,
                // offset equals the number of bytes already sent.
                while (offset < stream.Length)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;
                    IntPtr dataPtr = Marshal.AllocHGlobal(read);
                    try
                    {
                        Marshal.Copy(buffer, 0, dataPtr, read);
                        // Each chunk reuses the connection, transfer and request keys from the
                        // callback info, so the native side matches it to the same request.
                        CF_OPERATION_INFO op = new CF_OPERATION_INFO
                        {
                            StructSize = (uint)Marshal.SizeOf(typeof(CF_OPERATION_INFO)),
                            Type = CF_OPERATION_TYPE_TRANSFER_DATA,
                            ConnectionKey = info.ConnectionKey,
                            TransferKey = info.TransferKey,
                            RequestKey = info.RequestKey
                        };
                        CF_OPERATION_PARAMETERS p = new CF_OPERATION_PARAMETERS
                        {
                            ParamSize = (uint)Marshal.SizeOf(typeof(CF_OPERATION_PARAMETERS)),
                            TransferFlags = 0,
                            CompletionStatus = S_OK,
                            Buffer = dataPtr,
                            Offset = offset,
                            Length = read
                        };
                        int hr = CfExecute(ref op, ref p);
                        if (hr < 0)
                        {
                            // After a failed chunk nothing more is sent; the caller logs the
                            // failure and fails the request.
                            throw new IOException("CfExecute failed 0x" + hr.ToString("X8"));
                        }
                    }
                    finally
                    {
                        // Freed after CfExecute returns, whether or not it succeeded.
                        Marshal.FreeHGlobal(dataPtr);
                    }
                    offset += read;
                }
                // A download shorter than the placeholder fails the request too.
                if (offset < info.FileSize) throw new IOException("downloaded file is shorter than the placeholder");
            }
        }

        /// <summary>
        /// Completes the request named in the callback info with E_FAIL and no data. Any exception,
        /// including one from reading the info, is swallowed, so nothing thrown here leaves the
        /// native callback.
        /// </summary>
        private static void RespondFailure(IntPtr infoPtr)
        {
            try
            {
                CF_CALLBACK_INFO info = (CF_CALLBACK_INFO)Marshal.PtrToStructure(infoPtr, typeof(CF_CALLBACK_INFO));
                CF_OPERATION_INFO op = new CF_OPERATION_INFO
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(CF_OPERATION_INFO)),
                    Type = CF_OPERATION_TYPE_TRANSFER_DATA,
                    ConnectionKey = info.ConnectionKey,
                    TransferKey = info.TransferKey,
                    RequestKey = info.RequestKey
                };
                CF_OPERATION_PARAMETERS p = new CF_OPERATION_PARAMETERS
                {
                    ParamSize = (uint)Marshal.SizeOf(typeof(CF_OPERATION_PARAMETERS)),
                    TransferFlags = 0,
                    CompletionStatus = E_FAIL,
                    Buffer = IntPtr.Zero,
                    Offset = 0,
                    Length = 0
                };
                CfExecute(ref op, ref p);
            }
            catch { }
        }
    }
}
