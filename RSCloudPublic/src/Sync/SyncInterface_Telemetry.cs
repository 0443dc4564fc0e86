/*
 * Uploads a telemetry session or a list of analysis laps through Sync_Internal, each with a
 * five-minute timeout, and converts the base tuple into a SyncResult. Each upload sets its own
 * status before posting and returns to Idle in finally, so a call with no cached token is seen by
 * subscribers as SubmitSession, LogginIn, SubmitSession, Idle. A 400 response is treated as the
 * server rejecting the data, while other failures keep the base's retry delay.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using RSCloudPublic.BindingModels;
using RSCloudPublic.Helpers;

namespace RSCloudPublic.Sync
{
    public class SyncInterface_Telemetry : SyncInterfaceBase, ISyncInterface_Telemetry
    {
        /// <summary>
        /// Version-2 paths, resolved from the root of the service address.
        /// </summary>
        private const string _sessionEndpoint = @"/api/v2/Telemetry/SaveSession";
        private const string _analysisLapEndpoint = @"/api/v2/Telemetry/SaveAnalysisLap";

        public SyncInterface_Telemetry(TokenHelper tokenHelper) : base(tokenHelper) { }

        /// <summary>
        /// The status is set before the post so that Sync_Internal's restore after a login returns
        /// to SubmitSession rather than to whatever came before.
        /// </summary>
        public async Task<SyncResult> Sync(Telemetry_SessionBindingModel session)
        {
            try
            {
                // Update the status
                SetStatus(SyncStatus.SubmitSession);

                // Post the data to the server
                var result = await Sync_Internal(_sessionEndpoint, session, TimeSpan.FromMinutes(5));
                // On failure a 400 becomes FromServerRejected, and the base's one-minute delay for
                // 400 is not used; any other failure carries the base's delay, e.g. fifteen
                // minutes after a 500 or a missing token.
                if (result.Item1 == false)
                {
                    if (result.Item2 == null)
                        return SyncResult.FromFailed("Unknown error, request result is null!", TimeSpan.FromMinutes(1));
                    else if (result.Item2?.StatusCode == HttpStatusCode.BadRequest)
                        return SyncResult.FromServerRejected();
                    else  // Other errors
                        return SyncResult.FromFailed(result.Item2.ErrorMessage, result.Item3);
                }
                else
                {
                    // Success!
                    return SyncResult.FromSuccess();
                }
            }
            catch (Exception ex)
            {
                // Reached only if something outside Sync_Internal's own catch throws; the finally
                // still resets the status to Idle.
                return SyncResult.FromFailed(ex.Message, TimeSpan.FromMinutes(1));
            }
            finally
            {
                // Finished
                SetStatus(SyncStatus.Idle);
            }
        }

        /// <summary>
        /// Same flow as the session upload, but with the SubmitAnalysisLaps status and the lap
        /// endpoint.
        /// </summary>
        public async Task<SyncResult> Sync(List<Analysis_LapBindingModel> lapInfo)
        {
            try
            {
                // Update the status
                SetStatus(SyncStatus.SubmitAnalysisLaps);

                // Post the data to the server
                var result = await Sync_Internal(_analysisLapEndpoint, lapInfo, TimeSpan.FromMinutes(5));
                if (result.Item1 == false)
                {
                    if (result.Item2 == null)
                        return SyncResult.FromFailed("Unknown error, request result is null!", TimeSpan.FromMinutes(1));
                    else if (result.Item2?.StatusCode == HttpStatusCode.BadRequest)
                        return SyncResult.FromServerRejected();
                    else  // Other errors
                        return SyncResult.FromFailed(result.Item2.ErrorMessage, result.Item3);
                }
                else
                {
                    // Success!
                    return SyncResult.FromSuccess();
                }
            }
            catch (Exception ex)
            {
                return SyncResult.FromFailed(ex.Message, TimeSpan.FromMinutes(1));
            }
            finally
            {
                // Finished
                SetStatus(SyncStatus.Idle);
            }
        }
    }
}
