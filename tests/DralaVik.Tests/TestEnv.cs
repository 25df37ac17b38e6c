using System;
using System.IO;
using Xunit;

// AppPaths, the state file and the sync engine are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DralaVik.Tests
{
    /// <summary>Points the app's per-user folder (LocalApplicationData under Mono) at a scratch folder.</summary>
    static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dralavik-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnv()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "appdata"));
        }

        public static string NewFolder(string name)
        {
            var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
