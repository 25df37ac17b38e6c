namespace DralaVik
{
    enum SyncStatusKind
    {
        Idle,
        Syncing,
        Paused,
        Error,
    }
}
