namespace TORBETOR.SDK.Kernel
{
    /// <summary>
    /// Statuses the payroll side sets on a record. The numbers are those of Sync.SyncStatus: a
    /// Saved record is ModifiedByClient, so the next sync sends it; a Waiting user is AddUser.
    /// </summary>
    public enum SyncStatus
    {
        Saved = 2,
        Waiting = 5
    }
}
