using System.Collections.Generic;

namespace DralaVik
{
    // One sync round.
    sealed class SyncResult
    {
        /// <summary>
        /// Counts for one round; DeletedLocal and DeletedRemote are summed into a single deletion
        /// figure.
        /// </summary>
        public int Downloaded, Uploaded, DeletedLocal, DeletedRemote, Conflicts, Skipped, OnlineOnly;
        public bool PausedForRestore;
        public string Summary
        {
            get
            {
                var p = new List<string>();
                if (Downloaded > 0) p.Add("受信 " + Downloaded);
                if (Uploaded > 0) p.Add("送信 " + Uploaded);
                if (OnlineOnly > 0) p.Add("オンラインのみ " + OnlineOnly);
                if (DeletedLocal + DeletedRemote > 0) p.Add("削除 " + (DeletedLocal + DeletedRemote));
                if (Conflicts > 0) p.Add("競合 " + Conflicts);
                if (Skipped > 0) p.Add("保留 " + Skipped);
                // Zero counts are omitted; e.g. Downloaded 3 and Conflicts 1 give "受信 3 / 競合 1".
                // PausedForRestore never affects this text.
                return p.Count == 0 ? "変更はありません" : string.Join(" / ", p.ToArray());
            }
        }
    }

    sealed class LocalEntry { public string Path; public bool IsFolder; public long Size; public long MtimeMs; }
}
