/*
 * Exercises on-demand sync through SyncHarness with the folder registered as a Cloud Files sync
 * root. Remote files arrive as placeholders that read as zeros until hydrated. KeepLocal and pins
 * make the next sync fetch content, while HydrateAll and FreeUpSpace shift the online-only and
 * on-device counts. The remaining tests cover single-letter drive mapping, the cloud self-test
 * leaving a zero exit code and no temp folders, and CloudUninstall removing the drive mapping,
 * autostart and the sync-root registration.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace DralaVik.Tests
{
    /// <summary>On-demand files, drive letters, --cloud-selftest and --prepare-uninstall on the Windows stand-in.</summary>
    public class OnDemandTests
    {
        /// <summary>
        /// Called directly from cldapi.dll, and only after CloudUninstall; a negative HRESULT there
        /// shows the folder no longer has a registration to remove.
        /// </summary>
        [DllImport("cldapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int CfUnregisterSyncRoot(string syncRootPath);

        /// <summary>
        /// True only when the state can be read and the item is a placeholder without local
        /// content; a failed TryGetState counts as not online-only.
        /// </summary>
        private static bool OnlineOnly(SyncHarness h, string relative)
        {
            bool placeholder, hydrated, pinned;
            return h.Cloud.TryGetState(h.Local(relative), out placeholder, out hydrated, out pinned) && placeholder && !hydrated;
        }

        [Fact]
        public void RemoteFilesArriveOnlineOnlyAndHydrateOnDemand()
        {
            using (var h = new SyncHarness(onDemand: true))
            {
                var docs = h.CreateRemoteFolder("Docs");
                h.UploadRemote("a.txt", "alpha", docs);
                h.UploadRemote("b.txt", "bravo");

                // Two files become online-only; the Docs folder is a placeholder too but is not in
                // this count.
                Assert.Equal(2, h.Sync().OnlineOnly);
                Assert.True(OnlineOnly(h, "Docs/a.txt"));
                // An unhydrated placeholder reads as five zero bytes, the length of "alpha",
                // without fetching its content.
                Assert.Equal(new byte[5], File.ReadAllBytes(h.Local("Docs/a.txt")));
                bool placeholder, hydrated, pinned;
                Assert.True(h.Cloud.TryGetState(h.Local("Docs"), out placeholder, out hydrated, out pinned) && placeholder);

                // Hydrate fetches the file through the downloader that SyncHarness registers,
                // which writes the whole file to a temp file.
                Assert.True(h.Cloud.Hydrate(h.Local("Docs/a.txt")));
                Assert.Equal("alpha", h.ReadLocal("Docs/a.txt"));
                Assert.False(OnlineOnly(h, "Docs/a.txt"));

                // Keep new files on this device; a pinned placeholder is fetched by the next sync;
                // a file on this device stays there when it changes on the server.
                h.Engine.KeepLocal = true;
                h.UploadRemote("c.txt", "charlie");
                Assert.True(h.Cloud.SetPin(h.Local("b.txt"), true));
                // Uploads a new version under the existing id, found through the server tree, so
                // the local hydrated copy is now out of date.
                h.UploadRemote("a.txt", "alpha 2", null, h.RemoteTree()["Docs/a.txt"].Key.Id);
                var result = h.Sync();
                Assert.Equal("alpha 2", h.ReadLocal("Docs/a.txt"));
                Assert.False(OnlineOnly(h, "Docs/a.txt"));
                Assert.Equal("charlie", h.ReadLocal("c.txt"));
                Assert.Equal("bravo", h.ReadLocal("b.txt"));
                Assert.False(OnlineOnly(h, "b.txt"));
                // Files fetched or updated by this sync are not counted as local changes, so
                // nothing goes back up.
                Assert.Equal(0, result.Uploaded);
            }
        }

        [Fact]
        public void HydrationFailsCleanlyWhenTheServerLostTheFile()
        {
            using (var h = new SyncHarness(onDemand: true))
            {
                var id = h.UploadRemote("gone.txt", "soon gone");
                h.Sync();
                // The file is deleted through the second client, so the local placeholder stays in
                // place and no longer has a server copy.
                h.Other.DeleteFileAsync(id, CancellationToken.None).Wait();

                // Hydrate returns false, and the placeholder stays online-only rather than ending
                // up half written.
                Assert.False(h.Cloud.Hydrate(h.Local("gone.txt")));
                Assert.True(OnlineOnly(h, "gone.txt"));
            }
        }

        [Fact]
        public void KeepEverythingAndFreeUpSpaceRespectPinsAndEdits()
        {
            using (var h = new SyncHarness(onDemand: true))
            {
                h.UploadRemote("x.txt", "x content");
                h.UploadRemote("y.txt", "y content");
                h.UploadRemote("z.txt", "z content");
                h.Sync();
                int onlineOnly, onDevice;
                h.Engine.GetLocalCounts(out onlineOnly, out onDevice);
                Assert.Equal(new[] { 3, 0 }, new[] { onlineOnly, onDevice });

                // HydrateAll returns the number of files it fetched, here all three.
                Assert.Equal(3, h.Engine.HydrateAll(null));
                Assert.Equal("z content", h.ReadLocal("z.txt"));
                h.Engine.GetLocalCounts(out onlineOnly, out onDevice);
                Assert.Equal(new[] { 0, 3 }, new[] { onlineOnly, onDevice });

                // Everything is pinned now; unpinned x is released, edited y is kept.
                Assert.Equal(0, h.Engine.FreeUpSpace(null));
                h.Cloud.SetPin(h.Local("x.txt"), false);
                h.Cloud.SetPin(h.Local("y.txt"), false);
                h.WriteLocal("y.txt", "y edited here");
                // Of x, y and z, only x is unpinned and unedited, so exactly one file is freed.
                Assert.Equal(1, h.Engine.FreeUpSpace(null));
                Assert.True(OnlineOnly(h, "x.txt"));
                Assert.Equal("y edited here", h.ReadLocal("y.txt"));
                h.Engine.GetLocalCounts(out onlineOnly, out onDevice);
                // x is back online-only, while the edited y and the still pinned z stay on the
                // device.
                Assert.Equal(new[] { 1, 2 }, new[] { onlineOnly, onDevice });
            }
        }

        [Fact]
        public void DriveLetterMapsOnlyOntoItsOwnFolder()
        {
            var mine = TestEnv.NewFolder("drive");
            var other = TestEnv.NewFolder("drive");
            string error;
            // The letter is accepted as "m" or "M:", and mapping it to the same folder again
            // succeeds.
            Assert.True(DriveMapper.Map("m", mine, out error));
            Assert.Equal(Path.GetFullPath(mine), DriveMapper.GetTarget("M:"));
            Assert.True(DriveMapper.Map("M:", mine, out error));

            // A letter already mapped to another folder is refused, and the error names both the
            // letter and its current target.
            Assert.False(DriveMapper.Map("m:", other, out error));
            Assert.Contains("M:", error);
            Assert.Contains(mine, error);

            // Unmap with the wrong folder leaves the existing mapping as it is.
            DriveMapper.Unmap("M", other);
            Assert.Equal(Path.GetFullPath(mine), DriveMapper.GetTarget("M:"));
            DriveMapper.Unmap("M", mine);
            Assert.Null(DriveMapper.GetTarget("M:"));
        }

        [Fact]
        public void CloudSelfTestPasses()
        {
            // The exit code starts at 1, so a passing test shows that Run itself set it to 0.
            Environment.ExitCode = 1;
            CloudSelfTest.Run();
            Assert.Equal(0, Environment.ExitCode);
            Assert.Empty(Directory.GetDirectories(AppPaths.TempDir, "selftest-*"));
        }

        [Fact]
        public void PrepareUninstallUndoesTheSetup()
        {
            var folder = TestEnv.NewFolder("uninstall");
            // The saved config names the drive letter and folder that CloudUninstall reads to know
            // what to undo.
            new AppConfig { SyncFolder = folder, DriveLetter = "U:" }.Save();
            var cloud = new CloudFiles(folder);
            string error;
            Assert.True(cloud.RegisterAndConnect(out error));
            cloud.Dispose();
            Assert.True(DriveMapper.Map("U:", folder, out error));
            AppConfig.SetAutostart(true);

            CloudUninstall.Run();

            Assert.Null(DriveMapper.GetTarget("U:"));
            Assert.False(AppConfig.IsAutostartEnabled());
            Assert.True(CfUnregisterSyncRoot(folder) < 0);
        }
    }
}
