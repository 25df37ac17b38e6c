using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DralaVik.Tests
{
    public class SyncTests
    {
        [Fact]
        public void FirstSyncLeavesBothSidesAlike()
        {
            using (var h = new SyncHarness())
            {
                var docs = h.CreateRemoteFolder("Docs");
                h.UploadRemote("a.txt", "remote a", docs);
                h.UploadRemote("r.txt", "remote r");
                h.WriteLocal("Local/b.txt", "local b");
                h.WriteLocal("c.txt", "local c");
                // The "~$" lock file and desktop.ini must stay local; none of them appears in the
                // remote tree below.
                h.WriteLocal("~$c.docx", "office lock file");
                h.WriteLocal("Local/desktop.ini", "shell file");

                var result = h.Sync();

                Assert.Equal(2, result.Downloaded);
                // The 3 entries that go up are the Local folder, Local/b.txt and c.txt.
                Assert.Equal(3, result.Uploaded);
                Assert.Equal("remote a", h.ReadLocal("Docs/a.txt"));
                Assert.Equal("remote r", h.ReadLocal("r.txt"));
                var remote = h.RemoteTree();
                // Ordinal order puts upper-case names before lower-case ones: "Docs" and "Local"
                // come before "c.txt".
                Assert.Equal(new[] { "Docs", "Docs/a.txt", "Local", "Local/b.txt", "c.txt", "r.txt" }, remote.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToArray());
                Assert.Equal("local b", remote["Local/b.txt"].Value);
                Assert.Equal("local c", remote["c.txt"].Value);
                // A second sync with nothing changed must report no changes.
                Assert.Equal("変更はありません", h.Sync().Summary);
            }
        }

        [Fact]
        public void EditOnBothSidesKeepsAConflictCopy()
        {
            using (var h = new SyncHarness())
            {
                var id = h.UploadRemote("x.txt", "v1");
                var saved = h.UploadRemote("saved.txt", "v1");
                h.Sync();
                // The last argument sets the write time; x.txt is given an older one than
                // saved.txt and new.txt, which use 0.
                h.WriteLocal("x.txt", "local edit", 5);
                h.UploadRemote("x.txt", "remote edit", null, id);
                // Saved just before the sync, so the scan passes over them, but kept all the same.
                h.WriteLocal("saved.txt", "just saved", 0);
                h.UploadRemote("saved.txt", "remote edit", null, saved);
                h.WriteLocal("new.txt", "new here", 0);
                // new.txt appears on both sides without a common past, which also counts as a
                // conflict.
                h.UploadRemote("new.txt", "new there");

                var result = h.Sync();

                // The three conflicts are x.txt, saved.txt and new.txt.
                Assert.Equal(3, result.Conflicts);
                Assert.Equal("remote edit", h.ReadLocal("x.txt"));
                // The server version keeps the name, while the local version goes to a "(競合 ...)"
                // copy that is uploaded as well.
                var copy = Directory.GetFiles(h.Root, "x (競合 *).txt").Single();
                Assert.Equal("local edit", File.ReadAllText(copy));
                Assert.Equal("local edit", h.RemoteTree()[Path.GetFileName(copy)].Value);
                Assert.Equal("just saved", File.ReadAllText(Directory.GetFiles(h.Root, "saved (競合 *).txt").Single()));
                Assert.Equal("new here", File.ReadAllText(Directory.GetFiles(h.Root, "new (競合 *).txt").Single()));
                Assert.Equal("new there", h.ReadLocal("new.txt"));
            }
        }

        [Fact]
        public void DeletionsTravelBothWaysButALocalEditSurvives()
        {
            using (var h = new SyncHarness())
            {
                h.UploadRemote("gone-locally.txt", "1");
                var remoteGone = h.UploadRemote("gone-remotely.txt", "2");
                var edited = h.UploadRemote("edited.txt", "3");
                var folder = h.CreateRemoteFolder("Folder");
                h.UploadRemote("in-folder.txt", "4", folder);
                h.Sync();
                File.Delete(h.Local("gone-locally.txt"));
                h.Other.DeleteFileAsync(remoteGone, CancellationToken.None).Wait();
                h.Other.DeleteFileAsync(edited, CancellationToken.None).Wait();
                // This file was deleted on the server but edited here, so the edit wins over the
                // deletion.
                h.WriteLocal("edited.txt", "edited here", 5);
                // An edit in a folder deleted on the server: the folder comes back first, the file next time.
                h.Other.DeleteFolderAsync(folder, CancellationToken.None).Wait();
                h.WriteLocal("Folder/in-folder.txt", "edited in folder", 5);

                // The first sync restores the folder; the file inside only goes up on the second
                // sync.
                h.Sync();
                Assert.Equal("edited in folder", h.ReadLocal("Folder/in-folder.txt"));
                h.Sync();

                var remote = h.RemoteTree();
                Assert.False(remote.ContainsKey("gone-locally.txt"));
                Assert.False(File.Exists(h.Local("gone-remotely.txt")));
                Assert.Equal("edited here", remote["edited.txt"].Value);
                // The re-uploaded file gets a new id, because the old one is gone from the server.
                Assert.NotEqual(edited, remote["edited.txt"].Key.Id);
                Assert.Equal("edited here", h.ReadLocal("edited.txt"));
                Assert.Equal("edited in folder", remote["Folder/in-folder.txt"].Value);
            }
        }

        [Fact]
        public void AFolderThatFailsToListKeepsItsFiles()
        {
            using (var h = new SyncHarness())
            {
                var docs = h.CreateRemoteFolder("Docs");
                h.UploadRemote("a.txt", "remote a", docs);
                h.Sync();

                using (var proxy = new FailingListProxy(h.Server.Url, docs))
                using (var api = new ApiClient(proxy.Url, StubServer.ApiKey))
                {
                    var engine = new SyncEngine(api, h.Root, null, false);
                    // A failed listing ends the sync with the status code, instead of being read
                    // as an empty folder.
                    var ex = Assert.Throws<ApiException>(() => engine.SyncAsync(CancellationToken.None).GetAwaiter().GetResult());
                    Assert.Equal(503, ex.StatusCode);
                }
                // Files under the folder that failed to list must not be deleted locally.
                Assert.Equal("remote a", h.ReadLocal("Docs/a.txt"));
            }
        }

        [Fact]
        public void LocalRenameAndMoveKeepServerIds()
        {
            using (var h = new SyncHarness())
            {
                var folder = h.CreateRemoteFolder("Old");
                h.UploadRemote("inner.txt", "inner", folder);
                var target = h.CreateRemoteFolder("Target");
                var file = h.UploadRemote("move-me.txt", "moving");
                h.Sync();
                h.Settle();
                Directory.Move(h.Local("Old"), h.Local("New"));
                File.Move(h.Local("move-me.txt"), h.Local("Target/moved.txt"));

                h.Sync();

                var remote = h.RemoteTree();
                // The rename must keep the server id, rather than deleting the folder and
                // uploading a new one.
                Assert.Equal(folder, remote["New"].Key.Id);
                Assert.Equal("inner", remote["New/inner.txt"].Value);
                Assert.False(remote.ContainsKey("Old"));
                Assert.Equal(file, remote["Target/moved.txt"].Key.Id);
                // The move changes only the parent; the file keeps its id.
                Assert.Equal(target, remote["Target/moved.txt"].Key.ParentId);
                Assert.False(remote.ContainsKey("move-me.txt"));
            }
        }

        [Fact]
        public void RemoteRenameMovesTheLocalFile()
        {
            using (var h = new SyncHarness())
            {
                var id = h.UploadRemote("before.txt", "content");
                h.Sync();
                h.Settle();
                h.Other.PatchFileAsync(id, "after.txt", null, false, CancellationToken.None).Wait();

                h.Sync();

                Assert.False(File.Exists(h.Local("before.txt")));
                Assert.Equal("content", h.ReadLocal("after.txt"));
                var remote = h.RemoteTree();
                Assert.Equal(id, remote["after.txt"].Key.Id);
                // A single entry means no copy was left under the old name.
                Assert.Single(remote);
            }
        }

        [Fact]
        public void NamesThatClashOnWindowsGetANumber()
        {
            using (var h = new SyncHarness())
            {
                h.UploadRemote("Report.txt", "upper");
                h.UploadRemote("report.txt", "lower");
                h.UploadRemote("a:b?.txt", "forbidden characters");
                h.UploadRemote("CON.txt", "device name");

                h.Sync();

                Assert.Equal("upper", h.ReadLocal("Report.txt"));
                // A name that differs only in case from an existing one gets " (2)" locally.
                Assert.Equal("lower", h.ReadLocal("report (2).txt"));
                // The characters ':' and '?' become '_'.
                Assert.Equal("forbidden characters", h.ReadLocal("a_b_.txt"));
                // A reserved device name gets '_' added before the extension.
                Assert.Equal("device name", h.ReadLocal("CON_.txt"));
                // Server names stay as they were, so all 4 files remain there.
                Assert.Equal(4, h.RemoteTree().Count);
                // The local renames must not show up as changes on the next sync.
                Assert.Equal("変更はありません", h.Sync().Summary);
            }
        }
    }

    /// <summary>Passes GET requests on to the stand-in, but answers 503 to the listing of one folder.</summary>
    sealed class FailingListProxy : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HttpClient _http = new HttpClient();
        public readonly string Url;

        public FailingListProxy(string target, string failingFolder)
        {
            Url = StubServer.FreeLoopbackUrl();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    // Close makes GetContextAsync throw, which ends this loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    // Only the listing of children of failingFolder fails; every other request is
                    // forwarded.
                    if (ctx.Request.QueryString["parent"] == failingFolder) ctx.Response.StatusCode = 503;
                    else
                    {
                        var request = new HttpRequestMessage(HttpMethod.Get, target + ctx.Request.RawUrl);
                        // The caller's Authorization header is forwarded so the server accepts the
                        // request.
                        request.Headers.TryAddWithoutValidation("Authorization", ctx.Request.Headers["Authorization"]);
                        using (var response = await _http.SendAsync(request))
                        {
                            ctx.Response.StatusCode = (int)response.StatusCode;
                            var body = await response.Content.ReadAsByteArrayAsync();
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                        }
                    }
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
            _http.Dispose();
        }
    }
}
