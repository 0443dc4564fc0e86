/*
 * Summary row of a saved tune as JSON: name, id, checksum, deleted flag and last update time. The
 * MD5Hash property travels under the key "Checksum".
 */
using System;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace RSCloudPublic.ViewModels
{
    public class TIY_SavedTunesSummaryViewModel
    {
        [Required(AllowEmptyStrings = false)]
        [StringLength(128)]
        [JsonProperty("TuneName")]
        public string TuneName { get; set; } = string.Empty;


        /// <summary>
        /// Required on non-nullable value types such as this Guid and the bool and DateTime below
        /// never fails, since they cannot be null.
        /// </summary>
        [JsonProperty("TuneID")]
        [Required]
        public Guid TuneID { get; set; }


        [Required(AllowEmptyStrings = false)]
        [StringLength(128)]
        [JsonProperty("Checksum")]
        public string MD5Hash { get; set; } = string.Empty;


        [Required]
        [JsonProperty("IsDeleted")]
        public bool IsDeleted { get; set; }


        [Required]
        [JsonProperty("LastUpdatedDateTimeUTC")]
        public DateTime LastUpdatedDateTimeUTC { get; set; }
    }
}
