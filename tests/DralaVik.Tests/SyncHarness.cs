using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace DralaVik.Tests
{
    /// <summary>
    /// A sync folder, the Telrafen stand-in and a SyncEngine joined as TrayApp.StartServices joins
    /// them; the server side is changed through a second ApiClient, as another device would.
    /// </summary>
    class SyncHarness : IDisposable
    {
        public readonly StubServer Server = new StubServer();
        public readonly ApiClient Api;
        public readonly ApiClient Other;
        public readonly string Root = TestEnv.NewFolder("sync");
        public readonly CloudFiles Cloud;
        public SyncEngine Engine;

        /// <summary>With onDemand, the folder is a Cloud Files sync root on the Windows stand-in.</summary>
        public SyncHarness(bool onDemand = false)
        {
            if (File.Exists(AppPaths.StateFile)) File.Delete(AppPaths.StateFile);
            Api = Server.Client();
            Other = Server.Client();
            if (onDemand)
            {
                Cloud = new CloudFiles(Root);
                Cloud.SetDownloader(DownloadForHydration);
                string error;
                if (!Cloud.RegisterAndConnect(out error)) throw new InvalidOperationException(error);
            }
            Engine = new SyncEngine(Api, Root, Cloud, false);
        }

        /// <summary>As TrayApp.DownloadForHydration: the whole file into a temp file.</summary>
        private string DownloadForHydration(string remoteId)
        {
            var temp = Path.Combine(AppPaths.TempDir, "hydrate-" + Guid.NewGuid().ToString("N"));
            Api.DownloadFileAsync(remoteId, temp, CancellationToken.None).GetAwaiter().GetResult();
            return temp;
        }

        public SyncResult Sync()
        {
            return Engine.SyncAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>The scan passes over files written in the last 3 seconds, downloads included.</summary>
        public void Settle() { Thread.Sleep(3100); }

        public string Local(string relative) { return TextUtil.ToFullPath(Root, relative); }

        /// <summary>Writes a local file dated a minute back, so the scan does not wait for it.</summary>
        public void WriteLocal(string relative, string text, int minutesAgo = 1)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Local(relative)));
            File.WriteAllText(Local(relative), text);
            File.SetLastWriteTimeUtc(Local(relative), DateTime.UtcNow.AddMinutes(-minutesAgo));
        }

        public string ReadLocal(string relative) { return File.ReadAllText(Local(relative)); }

        public string CreateRemoteFolder(string name, string parentId = null)
        {
            return Other.CreateFolderAsync(name, parentId, CancellationToken.None).GetAwaiter().GetResult();
        }

        public string UploadRemote(string name, string text, string parentId = null, string existingId = null)
        {
            var temp = Path.Combine(TestEnv.NewFolder("upload"), "f");
            File.WriteAllText(temp, text);
            if (existingId == null) return Other.UploadNewAsync(temp, parentId, name, CancellationToken.None).GetAwaiter().GetResult();
            Other.UploadVersionAsync(existingId, temp, name, CancellationToken.None).GetAwaiter().GetResult();
            return existingId;
        }

        /// <summary>The server's whole tree by path, with each file's content.</summary>
        public Dictionary<string, KeyValuePair<RemoteEntry, string>> RemoteTree()
        {
            var tree = new Dictionary<string, KeyValuePair<RemoteEntry, string>>();
            var queue = new Queue<KeyValuePair<string, string>>();
            queue.Enqueue(new KeyValuePair<string, string>(null, ""));
            while (queue.Count > 0)
            {
                var parent = queue.Dequeue();
                foreach (var e in Other.ListChildrenAsync(parent.Key, CancellationToken.None).GetAwaiter().GetResult())
                {
                    var path = TextUtil.JoinPath(parent.Value, e.Name);
                    string content = null;
                    if (e.IsFolder) queue.Enqueue(new KeyValuePair<string, string>(e.Id, path));
                    else
                    {
                        var temp = Path.Combine(TestEnv.NewFolder("download"), "f");
                        Other.DownloadFileAsync(e.Id, temp, CancellationToken.None).GetAwaiter().GetResult();
                        content = File.ReadAllText(temp, Encoding.UTF8);
                    }
                    tree[path] = new KeyValuePair<RemoteEntry, string>(e, content);
                }
            }
            return tree;
        }

        public void Dispose()
        {
            if (Cloud != null) Cloud.Unregister();
            Api.Dispose();
            Other.Dispose();
            Server.Dispose();
        }
    }
}
