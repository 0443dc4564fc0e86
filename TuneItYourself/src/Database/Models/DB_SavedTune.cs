using System;
using System.ComponentModel.DataAnnotations;

namespace TuneItYourself.Database.Models
{
    /// <summary>
    /// Entity for one saved tune. Its columns here go beyond those the shown migrations create
    /// (CarID, GameID, MD5Hash, sync flags and others are not in them).
    /// </summary>
    public class DB_SavedTune
    {
        /// <summary>
        /// GUID of the tune (primary key)
        /// </summary>
        [Key]
        [Required]
        public Guid TuneID { get; set; } = System.Guid.NewGuid();

        /// <summary>
        /// Version of the tune settings (for backwards compatability)
        /// </summary>
        [Required]   
        public int TuneDataVersion { get; set; }

        /// <summary>
        /// Tune name
        /// </summary>
        [Required(AllowEmptyStrings = false), StringLength(maximumLength: 128)]
        public string TuneName { get; set; } = "";

        /// <summary>
        /// Date and time as UTC that the tune was first created
        /// </summary>
        [Required]
        public DateTime CreatedDateTimeUTC { get; set; }

        /// <summary>
        /// Date time as UTC that the tune was last used
        /// </summary>
        [Required]
        public DateTime LastUsedDateTimeUTC { get; set; }
        
        /// <summary>
        /// ID of the car this tune is based on
        /// </summary>
        public string CarID { get; set; }

        /// <summary>
        /// ID of the game
        /// </summary>
        public int GameID { get; set; }

        /// <summary>
        /// Serialised tune data - dictionary of the tune fields and values
        /// </summary>
        [Required]
        public string SerialisedTuneData { get; set; }

        /// <summary>
        /// Date and time as UTC that the tune was last updated
        /// </summary>
        public DateTime LastUpdatedDateTimeUTC { get; set; }

        /// <summary>
        /// Hash carried to and from the cloud binding model unchanged; nothing here computes it.
        /// </summary>
        [StringLength(64)]
        public string MD5Hash { get; set; }

        /// <summary>
        /// Date and time as UTC that the tune was deleted
        /// </summary>
        public DateTime? DeletedDateTimeUTC { get; set; }

        /// <summary>
        /// Neither sync flag is copied by FromBindingModel or ToBindingModel, so callers must set
        /// them.
        /// </summary>
        public bool HasBeenSynced { get; set; }

        /// <summary>
        /// Not written by the binding-model conversions; an incoming cloud model leaves this value
        /// as it was.
        /// </summary>
        public bool IsSynced { get; set; }
    }
}
