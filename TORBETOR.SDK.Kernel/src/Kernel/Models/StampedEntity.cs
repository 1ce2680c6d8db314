using System;

namespace TORBETOR.SDK.Kernel.Models
{
    /// <summary>
    /// The stamp every saved record carries: the time of the save that last wrote it.
    /// </summary>
    public abstract class StampedEntity
    {
        public DateTime? DTStamp { get; set; }

        public void UpdateDTS(DateTime dtStamp)
        {
            DTStamp = dtStamp;
        }
    }
}
