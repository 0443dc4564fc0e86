/*
 * Plain data for one saved tune: its Guid, name, last-used and last-updated UTC times, and a
 * synced flag.
 */
using System;

namespace TuneItYourself.Models
{
    public class SelectSavedTuneModel
    {
        public Guid TuneID { get; set; }
        public string TuneName { get; set; }

        public DateTime LastUsedDateTimeUTC { get; set; }
        public DateTime LastUpdatedDateTimeUTC { get; set; }

        public bool IsSynced { get; set; }
    }
}
