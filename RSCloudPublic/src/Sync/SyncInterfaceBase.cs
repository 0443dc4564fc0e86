/*
 * Shared HTTP plumbing for the sync clients: each call resolves an access token through
 * TokenHelper, builds an HttpHelper with that token, and sends a request to an endpoint path
 * resolved against the token helper's service address. Sync_Internal posts a body and turns the
 * response status into a suggested retry delay, clearing the access token on 401. Fetch_Internal
 * does a GET and returns the typed result without any delay. Both turn thrown exceptions into a
 * failed result coded InternalServerError. Status changes go through SetStatus, so subscribers see
 * LogginIn while a missing token is being obtained.
 */
using System;
using System.Threading.Tasks;
using RSCloudPublic.Helpers;
using System.Net;

namespace RSCloudPublic.Sync
{
    public class SyncInterfaceBase
    {
        /// <summary>
        /// Last status passed to SetStatus; Sync_Internal reads it to restore the caller's status
        /// after a login step.
        /// </summary>
        private SyncStatus _syncStatus;

        protected TokenHelper TokenHelper { get; private set; }
        public Uri BaseServiceURI => new Uri(TokenHelper?.ServiceAddress ?? "");

        public event EventHandler<SyncStatus> OnSyncStatusUpdated;

        public SyncInterfaceBase(TokenHelper tokenHelper)
        {
            TokenHelper = tokenHelper;
        }

        protected void SetStatus(SyncStatus status)
        {
            _syncStatus = status;
            // Handlers run synchronously inside the calling method, so an exception from a handler
            // surfaces in that caller (inside Sync_Internal it becomes a failed result).
            OnSyncStatusUpdated?.Invoke(this, status);
        }

        /// <summary>
        /// Returns (success, HTTP result, retry delay); the delay stays zero on success and for any
        /// status not mapped below.
        /// </summary>
        protected async Task<(bool, HttpHelperResult<object>, TimeSpan)> Sync_Internal(string endpointQuery, object body, TimeSpan timeout)
        {
            TimeSpan retry = TimeSpan.FromSeconds(0);
            try
            {
                // Change status to LoggingIn if we don't have an access token
                SyncStatus prevStatus = _syncStatus;
                // LogginIn is shown only when no token is cached, and prevStatus was captured
                // first so that the earlier status can be put back once a token is in hand.
                if (string.IsNullOrEmpty(TokenHelper.AccessToken))
                {
                    SetStatus(SyncStatus.LogginIn);
                }

                // Get the access token
                string accessToken = await TokenHelper.ResolveAccessToken();
                // Without a token nothing is sent; the failure is reported as Forbidden with a
                // 15-minute delay and the token helper's last error text.
                if (string.IsNullOrEmpty(accessToken))
                    return (false, new HttpHelperResult<object>() { ErrorMessage = TokenHelper.LastErrorMessage, ResponseData = null, StatusCode = HttpStatusCode.Forbidden, Success = false }, TimeSpan.FromMinutes(15));

                // Create a new HTTP helper with the access token
                HttpHelper httpHelper = new HttpHelper(accessToken);

                // Change the status back from Logging In
                if (_syncStatus == SyncStatus.LogginIn)
                {
                    // Restores only if the status is still LogginIn, so a status a handler changed
                    // in the meantime is left alone.
                    SetStatus(prevStatus);
                }

                // Submit our data
                HttpHelper_Request request = new HttpHelper_Request();
                request.RequestUri = new Uri(BaseServiceURI, endpointQuery);
                request.PostData = body;
                request.Timeout = timeout;
                HttpHelperResult<object> submitResult = await httpHelper.Post<object>(request);

                // Translate our responses into changes to retry times and resetting our client token if needed
                if (submitResult.StatusCode == HttpStatusCode.BadRequest)
                {
                    // 400 and 503 both wait one minute, 500 waits fifteen minutes, 401 waits one
                    // second after clearing the token, and every other status keeps the zero delay
                    // set at the start.
                    retry = TimeSpan.FromMinutes(1);
                }
                else if (submitResult.StatusCode == HttpStatusCode.Unauthorized)
                {
                    TokenHelper.ResetAccessToken();
                    retry = TimeSpan.FromSeconds(1);  // Retry as soon as possible because we just need to revalidate our client id
                }
                else if (submitResult.StatusCode == HttpStatusCode.InternalServerError)
                {
                    retry = TimeSpan.FromMinutes(15);
                }
                else if (submitResult.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    retry = TimeSpan.FromMinutes(1);
                }

                // Done
                return (submitResult.Success, submitResult, retry);
            }
            catch (Exception ex)
            {
                // Any throw, including a bad service address or a failing status handler, becomes
                // a 500-coded failure with a one-minute delay.
                return (false, new HttpHelperResult<object>() { ErrorMessage = ex.Message, ResponseData = null, StatusCode = HttpStatusCode.InternalServerError, Success = false }, TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>
        /// Unlike Sync_Internal, this neither sets LogginIn nor suggests a delay, and a missing
        /// token is reported as Unauthorized with "Unknown Error" when the helper has no message.
        /// </summary>
        protected async Task<(bool, HttpHelperResult<T>)> Fetch_Internal<T>(string endpointQuery, TimeSpan timeout) where T: class
        {
            try
            {
                // Get the access token
                string accessToken = await TokenHelper.ResolveAccessToken();
                if (string.IsNullOrEmpty(accessToken))
                {
                    return (false, new HttpHelperResult<T>() { ErrorMessage = TokenHelper.LastErrorMessage ?? "Unknown Error", ResponseData = null, StatusCode = HttpStatusCode.Unauthorized, Success = false });
                }

                // Create a new HTTP helper with the access token
                HttpHelper httpHelper = new HttpHelper(accessToken);

                // Call the server
                HttpHelper_Request request = new HttpHelper_Request()
                {
                    RequestUri = new Uri(BaseServiceURI, endpointQuery),
                    Timeout = timeout
                };
                // The result's ResponseData is what the callers hand back as their typed payload.
                HttpHelperResult<T> result = await httpHelper.Get<T>(request);

                // Done
                return (result.Success, result);
            }
            catch (Exception ex)
            {
                return (false, new HttpHelperResult<T>() { ErrorMessage = ex.Message, ResponseData = null, StatusCode = HttpStatusCode.InternalServerError, Success = false });
            }
        }
    }
}
