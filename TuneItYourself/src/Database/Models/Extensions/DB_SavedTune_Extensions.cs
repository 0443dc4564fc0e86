/*
 * Converts saved tune records to and from the RSCloudPublic binding model. FromBindingModel copies
 * a model's fields into an existing record and guards against overwriting a different tune.
 * ToBindingModel builds an outgoing model from a record, adding the app version, the device ID and
 * a text game code that ResolveGameInterfaceCode derives from the numeric game ID.
 */
using System;

using RSCloudPublic.BindingModels;

using TuneItYourself.Helpers;
using TuneItYourself.Interfaces;

using Xamarin.Forms;

using TuningEngine.Enums;

namespace TuneItYourself.Database.Models.Extensions
{
    public static class DB_SavedTune_Extensions
    {
        public static void FromBindingModel(this DB_SavedTune record, TIY_SavedTuneBindingModel model, bool bForceUpdate = false)
        {
            // A new DB_SavedTune already holds a fresh non-empty GUID, so filling one from a model
            // with another ID throws unless bForceUpdate is true; only a record whose ID is
            // Guid.Empty accepts any model.
            if ((!bForceUpdate) && (record.TuneID != Guid.Empty) && (record.TuneID != model.TuneID))
            {
                throw new InvalidOperationException("Cannot overwrite one tune record with another using a different ID");
            }

            record.CarID = model.CarID;
            record.CreatedDateTimeUTC = model.CreatedDateTimeUTC;
            record.DeletedDateTimeUTC = model.DeletedDateTimeUTC;
            record.GameID = model.GameID;
            record.LastUpdatedDateTimeUTC = model.LastUpdatedDateTimeUTC;
            record.LastUsedDateTimeUTC = model.LastUsedDateTimeUTC;
            record.MD5Hash = model.MD5Hash;
            record.SerialisedTuneData = model.SerialisedTuneData;
            record.TuneDataVersion = model.TuneDataVersion;
            // The ID is copied too, so a forced update re-keys the record to the model's TuneID;
            // HasBeenSynced and IsSynced are left untouched.
            record.TuneID = model.TuneID;
            record.TuneName = model.TuneName;
        }

        public static TIY_SavedTuneBindingModel ToBindingModel(this DB_SavedTune record)
        {
            var appversion = DependencyService.Get<IAppVersionAndBuild>()
                                               .GetDisplayVersion();

            // A null app version becomes "" and a null or empty CarID becomes "0"; the calculated
            // result is always null, and both tune states are always Normal.
            return new TIY_SavedTuneBindingModel()
            {
                AppVersion = appversion ?? "",
                CarID = string.IsNullOrEmpty(record.CarID) ? "0" : record.CarID,
                CreatedDateTimeUTC = record.CreatedDateTimeUTC,
                DeletedDateTimeUTC = record.DeletedDateTimeUTC,
                DeviceID = DeviceIDHelper.DeviceID,
                GameID = record.GameID,
                SourceGameID = ResolveGameInterfaceCode(record.GameID),
                LastUpdatedDateTimeUTC = record.LastUpdatedDateTimeUTC,
                LastUsedDateTimeUTC = record.LastUsedDateTimeUTC,
                MD5Hash = record.MD5Hash,
                SerialisedCalculatedTuneResult = null,
                SerialisedTuneData = record.SerialisedTuneData,
                TuneDataVersion = record.TuneDataVersion,
                TuneID = record.TuneID,
                TuneName = record.TuneName,

                ChassisState = RSCloudPublic.Enums.TIY_TuneState.Normal,
                GearState = RSCloudPublic.Enums.TIY_TuneState.Normal
            };
        }

        private static string ResolveGameInterfaceCode(int tiyGameID)
        {
            // Any exception during resolution also falls back to "TIY" followed by the ID.
            try
            {
                // An ID outside GameIDs, for example 99, yields "TIY99".
                if (!Enum.IsDefined(typeof(GameIDs), tiyGameID))
                {
                    // Return an unknown game code
                    return "TIY" + tiyGameID;
                }

                var gameEnum = (GameIDs)tiyGameID;

                switch (gameEnum)
                {
                    case GameIDs.FH4: return "FH4";
                    case GameIDs.FH5: return "FH5";
                    case GameIDs.FM7: return "FM7";
                    case GameIDs.FM8: return "FM8";
                    // Any other defined member returns its enum name.
                    default: return gameEnum.ToString();
                }
            }
            catch (Exception ex)
            {
                // Return an unknown game code
                return "TIY" + tiyGameID;
            }
        }
    }
}
