using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace DralaVik.Tests
{
    public class AppSetupTests
    {
        public AppSetupTests()
        {
            Assert.StartsWith(TestEnv.Root, AppPaths.ConfigFile);
            if (File.Exists(AppPaths.ConfigFile)) File.Delete(AppPaths.ConfigFile);
        }

        [Fact]
        public void ConfigRoundTripsWithoutThePlainToken()
        {
            var config = new AppConfig
            {
                ServerUrl = "http://127.0.0.1:5080",
                Token = "secret-token-value",
                AccountEmail = "a@example.com",
                OrgName = "組織",
                DriveLetter = "q:",
                SyncFolder = TestEnv.NewFolder("sync"),
                PollMinutes = 5,
                DownloadNewFiles = true,
            };
            config.Save();

            var text = File.ReadAllText(AppPaths.ConfigFile);
            Assert.DoesNotContain("secret-token-value", text);
            var loaded = AppConfig.Load();
            Assert.Equal("secret-token-value", loaded.Token);
            Assert.True(loaded.IsSignedIn);
            Assert.Equal("Q:", loaded.DriveLetter);
            Assert.Equal(config.SyncFolder, loaded.SyncFolder);
            Assert.Equal("組織", loaded.OrgName);
            Assert.Equal(5, loaded.PollMinutes);
            Assert.True(loaded.DownloadNewFiles);
            Assert.Equal("http://127.0.0.1:5080", loaded.NormalizedServer);
        }

        [Fact]
        public void TokenThatCannotBeUnprotectedReadsAsNone()
        {
            var config = new AppConfig { TokenProtected = Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }) };
            Assert.Null(config.Token);
            config.Token = "";
            Assert.Null(config.TokenProtected);
        }

        [Fact]
        public void BrokenOrOutOfRangeSettingsFallBack()
        {
            File.WriteAllText(AppPaths.ConfigFile, "{ not json");
            Assert.Equal(AppConfig.DefaultServer, AppConfig.Load().ServerUrl);

            File.WriteAllText(AppPaths.ConfigFile, "{\"ServerUrl\":\" \",\"DriveLetter\":\"KK\",\"SyncFolder\":\"\",\"PollMinutes\":500}");
            var loaded = AppConfig.Load();
            Assert.Equal(AppConfig.DefaultServer, loaded.ServerUrl);
            Assert.Equal("K:", loaded.DriveLetter);
            Assert.Equal(AppPaths.DefaultSyncFolder, loaded.SyncFolder);
            Assert.Equal(60, loaded.PollMinutes);

            var low = new AppConfig { PollMinutes = 0, ServerUrl = "telrafen.example/" };
            low.Normalize();
            Assert.Equal(1, low.PollMinutes);
            Assert.Equal("https://telrafen.example", low.NormalizedServer);
        }

        [Fact]
        public void SyncStateHoldsLargeTreesAndSetsAsideAnUnreadableFile()
        {
            File.WriteAllText(AppPaths.StateFile, "{\"Entries\": [");
            var state = SyncState.Load();
            Assert.Empty(state.Entries);
            Assert.Equal("{\"Entries\": [", File.ReadAllText(AppPaths.StateFile + ".broken"));

            // Far past the serializer's default 2 MB cap.
            for (int i = 0; i < 20000; i++)
                state.Entries["id" + i] = new StateEntry { Id = "id" + i, Path = "Folder " + (i % 50) + "/file " + i + ".txt", Type = "file", RemoteSize = i, Placeholder = i % 2 == 0 };
            state.Save();
            Assert.True(new FileInfo(AppPaths.StateFile).Length > 3000000);
            var loaded = SyncState.Load();
            Assert.Equal(20000, loaded.Entries.Count);
            Assert.Equal("Folder 1/file 151.txt", loaded.Entries["id151"].Path);
            Assert.False(loaded.Entries["id151"].Placeholder);
            Assert.False(loaded.Entries["id151"].IsFolder);
        }

        [Fact]
        public void SecondLaunchHandsItsArgumentsToTheRunningCopy()
        {
            var received = new BlockingCollection<string[]>();
            SingleInstancePipe.StartServer(args => received.Add(args));

            Assert.True(SingleInstancePipe.Send(new[] { "dralavik://auth?code=abc", "--background" }));
            string[] got;
            Assert.True(received.TryTake(out got, 10000));
            Assert.Equal(new[] { "dralavik://auth?code=abc", "--background" }, got);

            // Under Mono a pipe is a Unix socket whose listener closes only after the handler
            // returns; a client queued on it before then would be dropped, which Windows pipes
            // never do. The second launch therefore comes a moment later.
            Thread.Sleep(1000);
            Assert.True(SingleInstancePipe.Send(new string[0]));
            Assert.True(received.TryTake(out got, 10000));
            Assert.Equal(new[] { "__show__" }, got);
        }

        [Fact]
        public void AutostartAndProtocolAreRegisteredForThisUser()
        {
            var exe = typeof(AppConfig).Assembly.Location;
            AppConfig.SetAutostart(true);
            Assert.True(AppConfig.IsAutostartEnabled());
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + exe + "\" --background", run.GetValue(AppConfig.RunKeyName));
            AppConfig.SetAutostart(false);
            Assert.False(AppConfig.IsAutostartEnabled());

            AppConfig.RegisterProtocol();
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\dralavik"))
            {
                Assert.Equal("", key.GetValue("URL Protocol"));
                using (var cmd = key.OpenSubKey(@"shell\open\command"))
                    Assert.Equal("\"" + exe + "\" \"%1\"", cmd.GetValue(null));
            }
        }
    }
}
