/*
 * Plain data shapes exchanged with the cloud service. A saved tune is keyed by a Guid and carries
 * its tune data and calculated result as serialised strings. It also records the game and car it
 * belongs to, the device and app version that wrote it, UTC timestamps and per-part tune states. A
 * second shape carries licence purchase verification data.
 */
using System;
using RSCloudPublic.Enums;

namespace RSCloudPublic.BindingModels
{
    /// <summary>
    /// A saved tune as the TIY endpoints send and receive it.
    /// </summary>
    public class TIY_SavedTuneBindingModel
    {
        public Guid TuneID { get; set; }
        public string TuneName { get; set; }
        public string CarID { get; set; }
        public string SourceGameID { get; set; }
        public int GameID { get; set; }
        public string MD5Hash { get; set; }
        public int TuneDataVersion { get; set; }
        public string SerialisedTuneData { get; set; }
        public string SerialisedCalculatedTuneResult { get; set; }
        public string AppVersion { get; set; }
        public string DeviceID { get; set; }
        public DateTime CreatedDateTimeUTC { get; set; }
        public DateTime LastUsedDateTimeUTC { get; set; }
        public DateTime LastUpdatedDateTimeUTC { get; set; }
        /// <summary>
        /// Null means no deletion time is set for the tune.
        /// </summary>
        public DateTime? DeletedDateTimeUTC { get; set; }
        public TIY_TuneState ChassisState { get; set; }
        public TIY_TuneState GearState { get; set; }
    }

    public class Licensing_PurchaseVerificationBindingModel
    {
        public LicensePurchaseState LicenseState { get; set; }
        public bool IsAutoRenewing { get; set; }
        public DateTime TransactionDateTimeUTC { get; set; }
    }

    public class Licensing_AppLicenseDescriptionBindingModel
    {
    }
}
