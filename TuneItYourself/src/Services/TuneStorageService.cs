/*
 * Wraps a tune repository so that saving, listing, loading, deleting and syncing saved tunes
 * report failures through LastErrorMessage and LastExceptionStackTrace instead of throwing. Most
 * methods await one repository call inside a try/catch and return a fallback value (null, 0, false
 * or (0,0)) when it throws. Saving and deleting can also queue an upload with RSCloudSyncService,
 * and saving records the current game interface in the settings. RunMaintenance runs integrity
 * checks, compaction and a warning scan, and returns readable result lines. The service creates
 * its own repository and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RSCloudPublic.BindingModels;
using TuneItYourself.Database;
using TuneItYourself.Database.Models;
using TuneItYourself.Database.Repositories;
using TuneItYourself.Models;
using TuningEngine.Enums;

namespace TuneItYourself.Services
{
    public class TuneStorageService : IDisposable
    {
        /// <summary>
        /// Holds the most recent failure message, prefixed with the operation name. No method
        /// resets it after a success, so a stale message can remain; check the returned value
        /// before reading it.
        /// </summary>
        public string LastErrorMessage { get; private set; } = string.Empty;
        public string LastExceptionStackTrace { get; private set; } = string.Empty;

        /// <summary>
        /// Created in the constructor and owned by this service; it is released only through
        /// Dispose.
        /// </summary>
        private TIYRepository _repo;
        private bool disposed = false; // To detect redundant calls

        public TuneStorageService()
        {
            _repo = new TIYRepository();
        }

        /// <summary>
        /// The repository is released only on the disposing path, and the flag turns any repeated
        /// call into a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    _repo?.Dispose();
                }
            }
            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Exceptions are caught and recorded, so the returned Task completes normally even when
        /// the save fails. Callers can only detect a failure through LastErrorMessage.
        /// </summary>
        public async Task SaveTuneParams(CurrentTune tune, bool bSyncWithRSCloud = false)
        {
            try
            {
                DB_SavedTune syncedTune = await _repo.InsertOrUpdateSavedTune(tune);

                // Settings are written only when the interface has changed, which avoids a
                // settings save on every tune save.
                if (App.GameInterface != App.SettingsSvc.Settings.LastGameInterface)
                {
                    App.SettingsSvc.Settings.LastGameInterface = App.GameInterface;
                    App.SettingsSvc.Save();
                }

                // Tunes already marked as synced, or saved unchanged (null), are not queued again.
                if(bSyncWithRSCloud && syncedTune != null && !syncedTune.IsSynced)
                    RSCloudSyncService.QueueUpload(syncedTune, tune);
            }
            catch (Exception e)
            {
                LastErrorMessage = $"Save failed! {e.Message}";
                LastExceptionStackTrace = e.ToString();
            }
        }

        /// <summary>
        /// Returns null on failure, which a caller can tell apart from an empty list meaning no
        /// tunes matched.
        /// </summary>
        public async Task<List<SelectSavedTuneModel>> EnumerateSavedTunes(GameIDs? gameIDFilter, bool bIncludeDeleted=false)
        {
            try
            {
                return await _repo.EnumerateSavedTunes(gameIDFilter, bIncludeDeleted);
            }
            catch (Exception e)
            {
                LastErrorMessage = $"Enumerate failed! {e.Message}";
                LastExceptionStackTrace = e.ToString();
                return null;
            }
        }

        /// <summary>
        /// Uses the same "Enumerate failed!" prefix as EnumerateSavedTunes, so the message text
        /// alone does not show which call failed.
        /// </summary>
        public async Task<List<DB_SavedTune>> GetSavedTunesRequiringSync()
        {
            try
            {
                return await _repo.GetSavedTunesPendingSync();
            }
            catch (Exception e)
            {
                LastErrorMessage = $"Enumerate failed! {e.Message}";
                LastExceptionStackTrace = e.ToString();
                return null;
            }
        }

        /// <summary>
        /// A failure returns 0, which has the same value as an empty store.
        /// </summary>
        public async Task<int> CountSavedTunes()
        {
            try
            {
                return await _repo.CountSavedTunes();
            }
            catch (Exception e)
            {
                LastErrorMessage = $"Count failed! {e.Message}";
                LastExceptionStackTrace = e.ToString();
                return 0;
            }
        }

        /// <summary>
        /// The repository can return null without throwing. To find a reason, the start time is
        /// recorded and compared with the timestamp of the last message from the EF Core logger.
        /// </summary>
        public async Task<CurrentTune> LoadTune(Guid tuneID)
        {
            try
            {
                DateTime startTime = DateTime.Now;
                CurrentTune tune = await _repo.GetSavedTune(tuneID);
                if (tune != null)
                    return tune;

                TIYEFCoreLoggerProvider.LogItem msg = TIYEFCoreLoggerProvider.LastMessage;
                // The log message is used only if it was logged during this call. For example,
                // with startTime 10:00:00.000, a message at 10:00:00.050 becomes the error text,
                // while an older message at 09:59:59.900 is ignored and the error fields stay as
                // they were.
                if (msg!=null && msg.DateTime>=startTime)
                {
                    LastErrorMessage = $"Load failed! {msg.Message}";
                    // No exception was raised on this path, so any trace left from an earlier
                    // failure is cleared.
                    LastExceptionStackTrace = "";
                }

                return null;
            }
            catch (Exception e)
            {
                LastErrorMessage = $"Load failed! {e.Message}";
                LastExceptionStackTrace = e.ToString();
                return null;
            }
        }

        public async Task<bool> DeleteTune(Guid tuneID)
        {
            try
            {
                // Returns the affected record, or null when no tune matched.
                var dbTune = await _repo.DeleteSavedTune(tuneID, false);

                // Only tunes that were synced before have their deleted record queued for upload.
                if (dbTune != null && dbTune.HasBeenSynced)
                {
                    CurrentTune tune = null;
                    try
                    {
                        // If deserialisation fails, tune stays null and the upload is still
                        // queued, with a null tune.
                        tune = JsonConvert.DeserializeObject<CurrentTune>(dbTune.SerialisedTuneData);
                    }
                    catch (Exception) { }

                    RSCloudSyncService.QueueUpload(dbTune, tune);
                }

                // Also returns true when no matching tune was found.
                return true;
            }
            catch (Exception e)
            {
                LastErrorMessage = $"Delete failed! {e.Message}";
                LastExceptionStackTrace = e.ToString();
                return false;
            }
        }

        public async Task<bool> SetSyncCompleted(Guid tuneID, string md5Hash)
        {
            try
            {
                return await _repo.SetSyncCompleted(tuneID, md5Hash);
            }
            catch (Exception e)
            {
                LastErrorMessage = $"SetSyncCompleted failed! {e.Message}";
                LastExceptionStackTrace = e.ToString();
                return false;
            }
        }

        public async Task<bool> InsertOrUpdateFromServer(TIY_SavedTuneBindingModel model)
        {
            try
            {
                return await _repo.InsertOrUpdateFromServer(model);
            }
            catch (Exception e)
            {
                LastErrorMessage = $"InsertOrUpdateFromServer failed! {e.Message}";
                LastExceptionStackTrace = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// On failure this returns (0,0). Otherwise both values are passed through from the
        /// repository unchanged.
        /// </summary>
        public async Task<(int, int)> GetLastBalanceAdjustmentForCarID(string carID, Guid ignoreTuneID)
        {
            try
            {
                return await _repo.GetLastBalanceAdjustmentForCarID(carID, ignoreTuneID);
            }
            catch (Exception e)
            {
                LastErrorMessage = $"GetLastBalanceAdjustmentForCarID failed! {e.Message}";
                LastExceptionStackTrace = e.ToString();
                return (0,0);
            }
        }

        public async Task<bool> MarkAllSavedTunesForResync()
        {
            try
            {
                return await _repo.MarkAllSavedTunesForResync();
            }
            catch (Exception e)
            {
                LastErrorMessage = $"MarkAllSavedTunesForResync failed! {e.Message}";
                LastExceptionStackTrace = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Each step runs in its own try/catch, so a failed check or compaction does not stop the
        /// later steps. Exceptions here are written into the result lines and do not touch
        /// LastErrorMessage.
        /// </summary>
        public async Task<List<string>> RunMaintenance()
        {
            List<string> results = new List<string>();

            //Check the integrity of the DB to begin with.

            try
            {
                // The first check reports only the error count. The second check, after
                // compaction, also lists each error.
                List<string> dbErrors = await _repo.IntegrityCheck(true);
                if (dbErrors.Count == 0)
                {
                    results.Add($"[OK] - Database Integrity check successful, no errors.");  
                }
                else
                {
                    results.Add($"[FAIL] - Database Integrity check failed, {dbErrors.Count} errors detected!");
                }
            }
            catch (Exception e)
            {
                results.Add($"[FAIL] - Database Integrity check exception! {e.Message}");
            }

            try
            {
                await _repo.CompactDatabase();
                results.Add($"[OK] - Database Compaction successful");
            }
            catch (Exception e)
            {
                results.Add($"[FAIL] - Database Compaction failed! {e.Message}");
            }

            //Check the integrity of the DB once again.

            try
            {
                List<string> dbErrors = await _repo.IntegrityCheck(false);
                if (dbErrors.Count == 0)
                {
                    results.Add($"[OK] - Database Integrity check successful, no errors.");
                }
                else
                {
                    results.Add($"[FAIL] - Database Integrity check failed, {dbErrors.Count} errors detected!");
                    foreach (string err in dbErrors)
                        results.Add($"       - {err}");
                }
            }
            catch (Exception e)
            {
                results.Add($"[FAIL] - Database Integrity check exception! {e.Message}");
            }

            try
            {
                int warningCount = TIYEFCoreLoggerProvider.MessageCount;
                if (warningCount > 0)
                {
                    results.Add($"[INFO] - Found {warningCount} DB Warnings.");
                    foreach (TIYEFCoreLoggerProvider.LogItem item in TIYEFCoreLoggerProvider.RecentHistory)
                    {
                        results.Add($"       - {item.Message}");
                        // The cap counts every line in results, including lines from earlier
                        // steps, and is checked after each line is added. For example, with 3
                        // earlier lines plus the INFO line, 13 warnings are added before the count
                        // reaches 17. If the second check listed many errors, only a single
                        // warning line is added.
                        if (results.Count > 16)
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                results.Add($"[FAIL] - DB Warnings check exception! {e.Message}");
            }

            return results;
        }

    }
}
