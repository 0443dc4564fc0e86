/*
 * Client for the tune endpoints: it uploads a saved tune through Sync_Internal and reads the tune
 * summary list or a single tune through Fetch_Internal, flattening the base tuples into named
 * tuples. None of these methods change the sync status, and failures come back as a message string
 * rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RSCloudPublic.BindingModels;
using RSCloudPublic.Helpers;
using RSCloudPublic.ViewModels;

namespace RSCloudPublic.Sync
{
    public class SyncInterface_TIY : SyncInterfaceBase, ISyncInterface_TIY
    {
        /// <summary>
        /// Paths begin with "/", so they resolve from the root of the service address.
        /// </summary>
        private const string _post_SaveTuneEndpoint = @"/api/v1/TIY/SaveTune";
        private const string _get_GetTuneEndpoint = @"/api/v1/TIY/GetTune";
        private const string _get_SavedTuneSummaryEndpoint = @"/api/v1/TIY/SavedTuneSummary";

        public SyncInterface_TIY(TokenHelper tokenHelper) : base(tokenHelper) { }

        /// <summary>
        /// Uses a two-minute timeout; the retry delay is passed through unchanged from the base,
        /// e.g. fifteen minutes after a 500.
        /// </summary>
        public async Task<(bool Success, string ErrorMessage/*or null*/, TimeSpan RetryTimeout)> Sync(TIY_SavedTuneBindingModel savedTune)
        {
            try
            {
                // Post the data to the server
                var result = await Sync_Internal(_post_SaveTuneEndpoint, savedTune, TimeSpan.FromMinutes(2));

                // Return results
                return (result.Item1, result.Item2.ErrorMessage, result.Item3);
            }
            catch (Exception ex)
            {
                // One minute matches the delay the base uses for its own exceptions.
                return (false, ex.Message, TimeSpan.FromMinutes(1));
            }
        }

        public async Task<(bool Success, string ErrorMessage, List<TIY_SavedTunesSummaryViewModel> Result)> GetSavedTunesSummary()
        {
            try
            {
                var result = await Fetch_Internal<List<TIY_SavedTunesSummaryViewModel>>(_get_SavedTuneSummaryEndpoint, TimeSpan.FromSeconds(30));
                // ResponseData may be null when Success is false.
                return (result.Item1, result.Item2.ErrorMessage, result.Item2.ResponseData);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, null);
            }
        }

        public async Task<(bool Success, string ErrorMessage, TIY_SavedTuneBindingModel Result)> GetSavedTune(Guid tuneID)
        {
            try
            {
                // A Guid's default string is the hyphenated 36-character form, which needs no URL
                // escaping.
                string endpoint = _get_GetTuneEndpoint + "?tuneID=" + tuneID.ToString();
                var result = await Fetch_Internal<TIY_SavedTuneBindingModel>(endpoint, TimeSpan.FromSeconds(30));
                return (result.Item1, result.Item2.ErrorMessage, result.Item2.ResponseData);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, null);
            }
        }
    }
}
