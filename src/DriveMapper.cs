using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DralaVik
{
    /// <summary>
    /// Shows the sync folder as a drive letter for this logon session (the same mechanism as
    /// subst).
    /// </summary>
    static class DriveMapper
    {
        private const uint DDD_REMOVE_DEFINITION = 0x00000002;
        private const string DosPrefix = @"\??\";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DefineDosDevice(uint flags, string deviceName, string targetPath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint QueryDosDevice(string deviceName, StringBuilder targetPath, int max);

        /// <summary>"k", "k:" and "K:\" all give "K:"; an empty value gives the default "K:".</summary>
        public static string NormalizeLetter(string letter)
        {
            var t = (letter ?? string.Empty).Trim();
            return (t.Length == 0 ? 'K' : char.ToUpperInvariant(t[0])) + ":";
        }

        /// <summary>The folder the letter points to, or null when it is not defined.</summary>
        public static string GetTarget(string letter)
        {
            var sb = new StringBuilder(1024);
            if (QueryDosDevice(NormalizeLetter(letter), sb, sb.Capacity) == 0) return null;
            var target = sb.ToString();
            return target.StartsWith(DosPrefix, StringComparison.Ordinal) ? target.Substring(DosPrefix.Length) : target;
        }

        /// <summary>
        /// True when the letter now points at the folder, including when it already did. A letter
        /// that another target holds is left alone.
        /// </summary>
        public static bool Map(string letter, string folder, out string error)
        {
            error = null;
            letter = NormalizeLetter(letter);
            try
            {
                var full = Path.GetFullPath(folder);
                var current = GetTarget(letter);
                if (current != null)
                {
                    if (SamePath(current, full)) return true;
                    error = letter + " は別の場所 (" + current + ") で使われています。設定で別のドライブ文字を選んでください。";
                    return false;
                }
                if (DefineDosDevice(0, letter, full)) return true;
                error = letter + " を割り当てられませんでした (エラー " + Marshal.GetLastWin32Error() + ")";
            }
            catch (Exception ex)
            {
                error = letter + " を割り当てられませんでした: " + ex.Message;
            }
            Log.Write("map drive failed: " + error);
            return false;
        }

        /// <summary>Removes the letter only when it points at this folder.</summary>
        public static void Unmap(string letter, string folder)
        {
            try
            {
                letter = NormalizeLetter(letter);
                var current = GetTarget(letter);
                if (current == null || !SamePath(current, Path.GetFullPath(folder))) return;
                if (!DefineDosDevice(DDD_REMOVE_DEFINITION, letter, null))
                    Log.Write("unmap " + letter + " failed (error " + Marshal.GetLastWin32Error() + ")");
            }
            catch (Exception ex) { Log.Error("unmap " + letter, ex); }
        }

        private static bool SamePath(string a, string b)
        {
            return string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
