/*
 * Test implementation of ISyncInterface_Telemetry that makes no network calls: each Sync raises
 * the submit status, hands the payload to OnSyncSession or OnSyncAnalysisLaps, raises Idle and
 * reports success. This mirrors the status sequence of the real class without any login step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RSCloudPublic.Sync;
using RSCloudPublic.BindingModels;

namespace RSCloudPublic.Sync
{
    public class SyncInterface_TelemetryTestStub : ISyncInterface_Telemetry
    {
        /// <summary>
        /// Lets a test capture exactly what would have been uploaded.
        /// </summary>
        public event EventHandler<Telemetry_SessionBindingModel> OnSyncSession;
        public event EventHandler<List<Analysis_LapBindingModel>>  OnSyncAnalysisLaps;
        public event EventHandler<SyncStatus> OnSyncStatusUpdated;

        public async Task<SyncResult> Sync(Telemetry_SessionBindingModel session)
        {
            OnSyncStatusUpdated?.Invoke(this, SyncStatus.SubmitSession);
            OnSyncSession?.Invoke(this, session);
            // The task is already complete, so the await does not yield and the whole method runs
            // synchronously.
            var result = await Task.FromResult(SyncResult.FromSuccess());
            OnSyncStatusUpdated?.Invoke(this, SyncStatus.Idle);
            return result;
        }

        public async Task<SyncResult> Sync(List<Analysis_LapBindingModel> lapInfo)
        {
            OnSyncStatusUpdated?.Invoke(this, SyncStatus.SubmitAnalysisLaps);
            OnSyncAnalysisLaps?.Invoke(this, lapInfo);
            var result = await Task.FromResult(SyncResult.FromSuccess());
            OnSyncStatusUpdated?.Invoke(this, SyncStatus.Idle);
            return result;
        }
    }
}
