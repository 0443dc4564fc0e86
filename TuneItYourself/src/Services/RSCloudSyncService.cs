/*
 * Keeps tunes saved on the device in step with a cloud account, using two static queues: full
 * tunes to upload and server tune summaries to download. A resync fetches the server summary and
 * compares it with local tunes by ID and update time. It deletes local copies the server marks
 * deleted and refills both queues; between resyncs, local edits are queued one at a time through
 * QueueUpload. BeginSync starts at most one background task, which works through the downloads and
 * then the uploads, each with its own retry limit. One lock guards both queues, the sync-task
 * field and the initial-sync flag, and progress is reported through a status message and two
 * events.
 */
using Newtonsoft.Json;
using RSCloudPublic.BindingModels;
using RSCloudPublic.Helpers;
using RSCloudPublic.Sync;
using RSCloudPublic.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TuneItYourself.Database.Models;
using TuneItYourself.Database.Models.Extensions;
using TuneItYourself.Helpers;
using TuneItYourself.Interfaces;
using TuneItYourself.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TuneItYourself.Services
{
    public static class RSCloudSyncService
    {
        #region Fields

        /// <summary>
        /// Null means cloud sync is off, because RSCloudSyncEnabled reads only this field. It is
        /// set by Initialise, or by ValidateCredentials when the login succeeds.
        /// </summary>
        static TokenHelper _tokenHelper = null;

        /// <summary>
        /// Tunes to send, handled front first. An entry leaves the queue only after its upload
        /// succeeds, when QueueUpload replaces it, or when a resync clears the queue. Guarded by
        /// _syncLock.
        /// </summary>
        static List<TIY_SavedTuneBindingModel> _pendingUpload = new List<TIY_SavedTuneBindingModel>();
        /// <summary>
        /// Server summaries whose full tunes still need fetching, handled front first. Entries
        /// leave on a successful fetch, when QueueUpload drops them for a local edit, or when a
        /// resync clears the queue.
        /// </summary>
        static List<TIY_SavedTunesSummaryViewModel> _pendingDownload = new List<TIY_SavedTunesSummaryViewModel>();

        /// <summary>
        /// The running sync task, or null. BeginSync starts a task only while this is null, so at
        /// most one task works through the queues at a time.
        /// </summary>
        static Task _syncTask = null;
        static object _syncLock = new object();

        /// <summary>
        /// While true, QueueUpload starts a full resync instead of queuing a single tune. It starts
        /// true, is cleared when a resync begins, and is set again when that resync does not
        /// succeed.
        /// </summary>
        static bool _initialSyncPending = true;

        #endregion


        #region Public Accessors
        /// <summary>
        /// Most recent text passed to UpdateStatus; it is emptied whenever syncing finishes or
        /// finds nothing to do.
        /// </summary>
        public static string LastStatusMessage { get; private set; } = string.Empty;

        public static bool RSCloudSyncEnabled
        {
            get
            {
                return (_tokenHelper != null);
            }
        }

        #endregion


        #region Events

        /// <summary>
        /// Raised with each new status text on whichever thread is syncing; the sender is null.
        /// </summary>
        public static event EventHandler<string> OnStatusUpdated;
        /// <summary>
        /// Raised with the tune ID after an upload is recorded as complete, or after a downloaded
        /// tune has been stored locally.
        /// </summary>
        public static event EventHandler<Guid> OnSynced;

        #endregion


        #region Initialisation and Login 

        /// <summary>
        /// A null or empty username turns sync off and leaves the queues as they are. Otherwise a
        /// token helper is built without logging in, and a full resync is started in the
        /// background.
        /// </summary>
        public static void Initialise(string username, string password)
        {
            if (string.IsNullOrEmpty(username))
            {
                _tokenHelper = null;
            }
            else
            {
                // CreateTokenHelper returns a newly constructed object, so RSCloudSyncEnabled is
                // true right after this assignment.
                _tokenHelper = CreateTokenHelper(username, password);

                // If cloud sync is enabled, we need to begin the initial resync
                if (RSCloudSyncEnabled)
                {
                    BeginResync();
                }
            }
        }

        /// <summary>
        /// Logs in with a fresh token helper and makes it the active one only when login succeeds
        /// and returns a non-empty access token. On failure it returns false with a message, or the
        /// exception text, and the current helper stays unchanged. It does not start a resync.
        /// </summary>
        public static async Task<ValueTuple<bool, string>> ValidateCredentials(string username, string password)
        {
            try
            {
                if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
                {
                    return new ValueTuple<bool, string>(false, "Username and/or password was not provided");
                }

                var tokenHelper = CreateTokenHelper(username, password);
                
                var loginResult = await tokenHelper.Login(null);
                if(!loginResult)
                {
                    return new ValueTuple<bool, string>(false, tokenHelper.LastErrorMessage ?? "An unknown error occured!");
                }
                else if(string.IsNullOrEmpty(tokenHelper.AccessToken))
                {
                    return new ValueTuple<bool, string>(false, "No valid access token was returned from the login!");
                }

                _tokenHelper = tokenHelper;
                return new ValueTuple<bool, string>(true, null);
            }
            catch(Exception ex)
            {
                return new ValueTuple<bool, string>(false, ex.Message);
            }
        }

        /// <summary>
        /// The helper carries the device ID, app code and display version; if no
        /// IAppVersionAndBuild service is registered, the last two are empty strings.
        /// </summary>
        static TokenHelper CreateTokenHelper(string username, string password)
        {
            var appVersionAndBuild = DependencyService.Get<IAppVersionAndBuild>();
            return new TokenHelper(username, password, DeviceIDHelper.DeviceID, appVersionAndBuild?.GetAppCode() ?? "", appVersionAndBuild?.GetDisplayVersion() ?? "");
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// A null status is stored as an empty string, so listeners never receive null.
        /// </summary>
        static void UpdateStatus(string status)
        {
            LastStatusMessage = status ?? "";
            OnStatusUpdated?.Invoke(null, LastStatusMessage);
        }

        #endregion

        #region Synchronisation

        // Begins an asynchronous sync if one is not already running
        static void BeginSync()
        {
            try
            {
                lock (_syncLock)
                {
                    if (_syncTask != null)
                    {
                        return;
                    }
                    else if (_pendingUpload.Count == 0 && _pendingDownload.Count == 0)
                    {
                        // Both queues are empty, so there is nothing to send or fetch; clearing
                        // the status removes any leftover progress text.
                        UpdateStatus("");
                        return;
                    }

                    // The task is started inside the lock, so a second caller cannot also see
                    // _syncTask as null and start a parallel sync.
                    _syncTask = Task.Run(SyncPending);
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Runs a download pass and then an upload pass. While either queue still has entries, it
        /// waits one second and repeats, for at most three rounds. Each pass stops after three
        /// failures in a row, so entries left after the third round stay queued until the next
        /// BeginSync.
        /// </summary>
        static async Task SyncPending()
        {
            try
            {
                int retry = 3;
                while(retry > 0)
                {
                    await SyncPending_Downloads();

                    await SyncPending_Uploads();

                    // The queues are checked under the lock because QueueUpload and resyncs can
                    // add entries from other threads while the passes run.
                    lock (_syncLock)
                    {
                        if(_pendingUpload.Count == 0 && _pendingDownload.Count == 0)
                        {
                            _syncTask = null;
                            break;
                        }
                    }

                    await Task.Delay(1000);
                    --retry;
                }
            }
            finally
            {
                // Runs after a break, after the rounds run out, or after an exception. The status
                // is always cleared and _syncTask reset, so a later BeginSync can start a new
                // task.
                UpdateStatus("");
                lock (_syncLock)
                {
                    _syncTask = null;
                }
            }
        }

        /// <summary>
        /// Uploads the front tune until the queue is empty, sync is turned off, or three uploads
        /// fail in a row; any success resets the count. A failure waits failureCount * 5 seconds
        /// (5, 10, then 15) and retries the same front entry, so the third failure ends the loop
        /// after a 15-second wait.
        /// </summary>
        static async Task SyncPending_Uploads()
        {
            try
            {
                int failureCount = 0;

                TIY_SavedTuneBindingModel tune = null;

                while (failureCount < 3)
                {
                    if (_tokenHelper == null)
                        return;

                    int remaining = 0;
                    lock (_syncLock)
                    {
                        if (_pendingUpload.Count == 0)
                            return;

                        remaining = _pendingUpload.Count;
                        // The entry is only read, not removed, so it stays queued while the upload
                        // runs and is still in place if the upload fails.
                        tune = _pendingUpload.First();
                    }

                    UpdateStatus($"Uploading tune \"{tune.TuneName}\".. ({remaining} remaining)");

                    var result = await new SyncInterface_TIY(_tokenHelper).Sync(tune);
                    if (!result.Item1)
                    {
                        ++failureCount;

                        UpdateStatus($"Upload tune \"{tune.TuneName}\" failed, waiting for retry..");
                        
                        await Task.Delay(TimeSpan.FromSeconds(failureCount * 5));
                        continue;
                    }

                    failureCount = 0;

                    using (var svc = new TuneStorageService())
                    {
                        lock (_syncLock)
                        {
                            // Removed by reference, since QueueUpload can remove and re-add
                            // entries while the upload is in flight.
                            _pendingUpload.Remove(tune);
                            remaining = _pendingUpload.Count;
                        }

                        UpdateStatus($"Successfully uploaded tune \"{tune.TuneName}\".. ({remaining} remaining)");

                        // Marks the local tune as synced using the ID and hash of the model that
                        // was sent. This happens even if QueueUpload queued a newer edit of the
                        // same tune during the upload; that entry stays queued and is sent later.
                        await svc.SetSyncCompleted(tune.TuneID, tune.MD5Hash);

                        OnSynced?.Invoke(null, tune.TuneID);
                    }

                    // Pause of one second between successful uploads.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }

                // The loop only ends this way when failureCount reaches 3, since every other exit
                // is a return; the test therefore always holds here.
                if (failureCount > 0)
                {
                    // Some tunes failed to upload for unknown reasons
                    UpdateStatus($"Upload aborted, too many failure attempts!");
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Same loop as SyncPending_Uploads, applied to server tunes: fetch the full tune by ID and
        /// count a failed call or a null tune as a failure. Failures back off 5, 10 and 15 seconds,
        /// and the pass stops after three in a row; successes are followed by a 250 ms pause.
        /// </summary>
        static async Task SyncPending_Downloads()
        {
            try
            {
                int failureCount = 0;

                TIY_SavedTunesSummaryViewModel tune = null;

                while (failureCount < 3)
                {
                    if (_tokenHelper == null)
                        return;

                    int remaining = 0;
                    lock (_syncLock)
                    {
                        if (_pendingDownload.Count == 0)
                            return;

                        remaining = _pendingDownload.Count;
                        tune = _pendingDownload.First();
                    }

                    UpdateStatus($"Downloading tune \"{tune.TuneName}\".. ({remaining} remaining)");

                    var result = await new SyncInterface_TIY(_tokenHelper).GetSavedTune(tune.TuneID);
                    
                    if(!result.Item1 || result.Item3 == null)
                    {
                        ++failureCount;

                        UpdateStatus($"Download tune \"{tune.TuneName}\" failed, waiting for retry..");

                        await Task.Delay(TimeSpan.FromSeconds(failureCount * 5));
                        continue;
                    }

                    failureCount = 0;

                    using (var svc = new TuneStorageService())
                    {
                        bool stillQueued;
                        lock (_syncLock)
                        {
                            // Remove returns false if QueueUpload dropped this entry during the
                            // fetch because the tune was edited locally. The fetched copy is then
                            // thrown away, so it cannot overwrite that local edit.
                            stillQueued = _pendingDownload.Remove(tune);
                            remaining = _pendingDownload.Count;
                        }

                        UpdateStatus($"Successfully downloaded tune \"{tune.TuneName}\".. ({remaining} remaining)");

                        if (stillQueued)
                        {
                            await svc.InsertOrUpdateFromServer(result.Item3);

                            OnSynced?.Invoke(null, tune.TuneID);
                        }
                    }

                    await Task.Delay(TimeSpan.FromMilliseconds(250));
                }

                if (failureCount > 0)
                {
                    // Some tunes failed to download for unknown reasons
                    UpdateStatus($"Download aborted, too many failure attempts!");
                }
            }
            catch (Exception)
            {
            }
        }
    
    
        #endregion

        #region Re-Synchronisation (Bidirectional)

        /// <summary>
        /// The flag is cleared before the background task starts, so QueueUpload calls made while
        /// this resync runs queue normally instead of starting another resync. The task sets the
        /// flag again from its outcome.
        /// </summary>
        public static void BeginResync()
        {
            lock (_syncLock)
            {
                _initialSyncPending = false;
            }

            // The task is not awaited, so the caller returns at once.
            Task.Run(async () => { await BeginResync_Internal(); }).ConfigureAwait(false);
        }

        /// <summary>
        /// Rebuilds both queues from the server summary and from locally modified tunes, then
        /// starts the sync. A server tune is deleted locally or queued for download when it is new
        /// or newer. A locally modified tune is queued for upload unless it is already queued for
        /// download.
        /// </summary>
        static async Task BeginResync_Internal()
        {
            bool success = false;
            try
            {
                lock (_syncLock)
                {
                    // Entries queued earlier are dropped here; locally modified tunes are read
                    // back from storage further down.
                    _pendingUpload.Clear();
                    _pendingDownload.Clear();
                }

                // With sync off the method returns with both queues empty, and the finally block
                // sets _initialSyncPending back to true.
                if (!RSCloudSyncEnabled)
                {
                    return;
                }

                UpdateStatus("Checking for changes..");

                var result = await new SyncInterface_TIY(_tokenHelper).GetSavedTunesSummary();

                List<TIY_SavedTunesSummaryViewModel> serverTunes = null;
                if (result.Item1)
                {
                    serverTunes = result.Item3;
                }
                // If the summary call fails, serverTunes stays null and only uploads are queued.
                // success also stays false, so the next QueueUpload starts another resync.
                success = result.Item1;

                using (var svc = new TuneStorageService())
                {
                    var localTunes = (await svc.EnumerateSavedTunes(null, true));

                    if (serverTunes != null && serverTunes.Count > 0)
                    {
                        foreach (var svrTune in serverTunes)
                        {
                            var localTune = localTunes.Where(e => e.TuneID == svrTune.TuneID).FirstOrDefault();
                            // The server copy is used when the tune is missing locally or has a
                            // later UTC update time; equal or older times leave the local tune
                            // alone. Example: server 10:05 against local 10:00 queues a download,
                            // while server 10:00 against local 10:05 does nothing here.
                            if (localTune == null ||
                                svrTune.LastUpdatedDateTimeUTC > localTune.LastUpdatedDateTimeUTC)
                            {
                                // New or updated tune from the server has been found..
                                if (svrTune.IsDeleted)
                                {
                                    // The tune has been marked as deleted
                                    if (localTune != null)
                                    {
                                        // Delete the local copy
                                        await svc.DeleteTune(svrTune.TuneID);
                                    }
                                }
                                else
                                {
                                    // Add to the pending download list
                                    lock (_syncLock)
                                    {
                                        _pendingDownload.Add(svrTune);
                                    }
                                }
                            }
                        }
                    }

                    // See if the locally modified tunes need to be uploaded too..
                    var locallyModified = await svc.GetSavedTunesRequiringSync();

                    if(locallyModified.Count > 0)
                    {
                        lock(_syncLock)
                        {
                            foreach(var dbSavedTune in locallyModified)
                            {
                                // A tune already queued for download is not uploaded, so a newer
                                // server copy takes precedence over the local modification.
                                var alreadyQueuedForDownload = _pendingDownload.Where(e => e.TuneID == dbSavedTune.TuneID).Any();
                                if (!alreadyQueuedForDownload)
                                {
                                    // This is just for syncing the tune states well
                                    CurrentTune currentTune = null;
                                    // The chassis state, gearing state and calculated result come
                                    // from the serialised data. If the data is null or fails to
                                    // parse, currentTune stays null and those fields keep the
                                    // values dbRecord.ToBindingModel gave them.
                                    if (dbSavedTune.SerialisedTuneData != null)
                                    {
                                        try
                                        {
                                            currentTune = JsonConvert.DeserializeObject<CurrentTune>(dbSavedTune.SerialisedTuneData);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }

                                    // Add to pending uploads list
                                    _pendingUpload.Add(ToBindingModel(dbSavedTune, currentTune));
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                // The finally block still runs, but BeginSync below is skipped, so any entries
                // already queued wait for the next BeginSync.
                return;
            }
            finally
            {
                lock (_syncLock)
                {
                    // Runs on every exit path: an incomplete or failed resync leaves the flag set,
                    // so the next QueueUpload tries a full resync again.
                    _initialSyncPending = (!success);
                }
            }

            BeginSync();
        }

        /// <summary>
        /// Tells the synchroniser that a tune has been added or updated
        /// </summary>
        /// <param name="dbSavedTune"></param>
        public static void QueueUpload(DB_SavedTune dbSavedTune, CurrentTune currentTune)
        {
            try
            {
                if (!RSCloudSyncEnabled)
                    return;

                // Until a resync has succeeded, this tune is not queued on its own; a full resync
                // is started instead.
                bool initialSyncPending = false;

                lock (_syncLock)
                {
                    initialSyncPending = _initialSyncPending;
                }

                if(initialSyncPending)
                {
                    // An initial sync needs to be performed..
                    BeginResync();
                    return;
                }

                var pendingUpload = ToBindingModel(dbSavedTune, currentTune);

                lock (_syncLock)
                {
                    // Replacing an earlier entry keeps one upload per tune ID, holding the latest
                    // data. A pending download of the same tune is dropped so the local edit wins;
                    // if that download is already being fetched, SyncPending_Downloads throws the
                    // result away.
                    var existingTune = _pendingUpload.Where(e => e.TuneID == dbSavedTune.TuneID).FirstOrDefault();
                    if (existingTune != null)
                        _pendingUpload.Remove(existingTune);

                    var existingTune2 = _pendingDownload.Where(e => e.TuneID == dbSavedTune.TuneID).FirstOrDefault();
                    if (existingTune2 != null)
                        _pendingDownload.Remove(existingTune2);

                    _pendingUpload.Add(pendingUpload);
                }

                BeginSync();
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Starts from dbRecord.ToBindingModel. When a CurrentTune is given, it adds the chassis
        /// and gearing states and the serialised calculated result. An exception there is caught,
        /// and the model is returned with whatever fields were already set.
        /// </summary>
        static TIY_SavedTuneBindingModel ToBindingModel(DB_SavedTune dbRecord, CurrentTune currentTune)
        {
            var tune = dbRecord.ToBindingModel();

            if (currentTune != null)
            {
                try
                {
                    var tuneResult = currentTune.ToCalculatedTuneResultViewModel();

                    // DataEntry maps to NotStarted, TuneComplete to Complete, and every other step
                    // to InProgress.
                    tune.ChassisState = (currentTune.TuningStep_Chassis == TuningEngine.Enums.TuningSteps_Chassis.TuneComplete) ? RSCloudPublic.Enums.TIY_TuneState.Complete :
                        (currentTune.TuningStep_Chassis == TuningEngine.Enums.TuningSteps_Chassis.DataEntry) ? RSCloudPublic.Enums.TIY_TuneState.NotStarted : RSCloudPublic.Enums.TIY_TuneState.InProgress;
                    tune.GearState = (currentTune.TuningStep_Gearing == TuningEngine.Enums.TuningSteps_Gearing.TuneComplete) ? RSCloudPublic.Enums.TIY_TuneState.Complete :
                        (currentTune.TuningStep_Gearing == TuningEngine.Enums.TuningSteps_Gearing.Step0_DataEntry) ? RSCloudPublic.Enums.TIY_TuneState.NotStarted : RSCloudPublic.Enums.TIY_TuneState.InProgress;

                    tune.SerialisedCalculatedTuneResult = (tuneResult != null) ? JsonConvert.SerializeObject(tuneResult) : null;
                }
                catch(Exception)
                {
                }
            }

            return tune;
        }
   
        #endregion
    }
}
