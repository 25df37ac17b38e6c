/*
 * Runs the on-demand cycle end to end in a throwaway root. It registers the root, creates an
 * online-only placeholder, hydrates it through a downloader that supplies known bytes, checks the
 * content and state, then dehydrates it and checks the state again. The steps are chained with &&,
 * so the first failure skips the rest. Cleanup runs in every case.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DralaVik
{
    /// <summary>
    /// --cloud-selftest: checks on-demand files on this PC in a scratch sync root of its own.
    /// Each step and the verdict go to the log and to standard output; the exit code is 0 only
    /// when every step passed.
    /// </summary>
    static class CloudSelfTest
    {
        /// <summary>
        /// The only id the test downloader answers; any other id gets null.
        /// </summary>
        private const string RemoteId = "selftest-file";

        public static void Run()
        {
            // A new GUID-named root under the temp folder keeps each run apart from other runs and
            // from the real sync folder.
            var root = Path.Combine(AppPaths.TempDir, "selftest-" + Guid.NewGuid().ToString("N"));
            // The byte length of this content becomes the placeholder size given to
            // CreateFilePlaceholder.
            var content = Encoding.UTF8.GetBytes("DralaVik cloud self-test " + DateTime.UtcNow.ToString("o"));
            var file = Path.Combine(root, "selftest.txt");
            var cloud = new CloudFiles(root);
            bool ok = true;
            try
            {
                cloud.SetDownloader(id =>
                {
                    if (id != RemoteId) return null;
                    // Each request writes the expected bytes to a fresh .part file and returns its
                    // path.
                    var temp = Path.Combine(AppPaths.TempDir, "selftest-" + Guid.NewGuid().ToString("N") + ".part");
                    File.WriteAllBytes(temp, content);
                    return temp;
                });
                string error;
                bool placeholder, hydrated, pinned;
                ok = Step("register and connect", cloud.RegisterAndConnect(out error), error)
                    && Step("create placeholder", cloud.CreateFilePlaceholder(root, "selftest.txt", content.Length, DateTime.UtcNow, RemoteId), null)
                    && Step("placeholder is online-only", cloud.TryGetState(file, out placeholder, out hydrated, out pinned) && placeholder && !hydrated, null)
                    && Step("hydrate", cloud.Hydrate(file), null)
                    && Step("content matches", File.ReadAllBytes(file).SequenceEqual(content), null)
                    && Step("placeholder is on this device", cloud.TryGetState(file, out placeholder, out hydrated, out pinned) && placeholder && hydrated, null)
                    && Step("dehydrate", cloud.Dehydrate(file, RemoteId), null)
                    && Step("placeholder is online-only again", cloud.TryGetState(file, out placeholder, out hydrated, out pinned) && placeholder && !hydrated, null);
            }
            catch (Exception ex)
            {
                // An exception anywhere in the chain is reported as one failed step with its
                // message.
                ok = Step("self-test", false, ex.Message);
            }
            finally
            {
                // Unregistering comes before deleting the folder. A failed delete is only logged,
                // so it cannot change the verdict.
                cloud.Unregister();
                try { Directory.Delete(root, true); } catch (Exception ex) { Log.Error("remove self-test root", ex); }
            }
            Report("cloud self-test " + (ok ? "PASSED" : "FAILED"));
            Environment.ExitCode = ok ? 0 : 1;
        }

        private static bool Step(string name, bool passed, string detail)
        {
            // The padded prefix lines up the step names. The result is returned so steps can be
            // chained.
            Report((passed ? "OK   " : "FAIL ") + name + (string.IsNullOrEmpty(detail) ? string.Empty : ": " + detail));
            return passed;
        }

        private static void Report(string line)
        {
            Log.Write("selftest: " + line);
            Console.WriteLine(line);
        }
    }
}
