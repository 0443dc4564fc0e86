/*
 * Defines how saved tunes are synced and fetched. Every call returns a tuple of a success flag and
 * an error message. Sync adds a RetryTimeout, and the two reads add either a summary list or one
 * tune found by its ID.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RSCloudPublic.BindingModels;
using RSCloudPublic.ViewModels;

namespace RSCloudPublic.Sync
{
    public enum SyncStatus
    {
        Idle,
        LogginIn,
        SubmitSession,
        SubmitAnalysisLaps
    }

    public interface ISyncInterface_TIY
    {
        Task<(bool Success, string ErrorMessage, TimeSpan RetryTimeout)> Sync(TIY_SavedTuneBindingModel savedTune);
        Task<(bool Success, string ErrorMessage, List<TIY_SavedTunesSummaryViewModel> Result)> GetSavedTunesSummary();
        Task<(bool Success, string ErrorMessage, TIY_SavedTuneBindingModel Result)> GetSavedTune(Guid tuneID);
    }
}
