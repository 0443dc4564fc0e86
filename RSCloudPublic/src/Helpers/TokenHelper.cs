using System;
using System.Threading.Tasks;

namespace RSCloudPublic.Helpers
{
    /// <summary>
    /// Signs in to the cloud service and keeps the bearer token it gives.
    /// The sign-in request: POST /api/v1/Account/Token with the user name, password, device id,
    /// app code and app version; the answer holds the AccessToken.
    /// </summary>
    public class TokenHelper
    {
        private const string _post_TokenEndpoint = @"/api/v1/Account/Token";

        private readonly string _username, _password, _deviceID, _appCode, _appVersion;

        public string ServiceAddress { get; set; } = Environment.GetEnvironmentVariable("RSCLOUD_URL") ?? "https://accounts.tuningdocs.example/";
        public string AccessToken { get; private set; }
        public string LastErrorMessage { get; private set; }

        public TokenHelper(string username, string password, string deviceID, string appCode, string appVersion)
        {
            _username = username;
            _password = password;
            _deviceID = deviceID;
            _appCode = appCode;
            _appVersion = appVersion;
        }

        public async Task<string> ResolveAccessToken()
        {
            if (string.IsNullOrEmpty(AccessToken))
                await Login(null);
            return AccessToken;
        }

        public void ResetAccessToken()
        {
            AccessToken = null;
        }

        /// <summary>
        /// Signs in with the stored credentials; a null timeout takes 30 seconds.
        /// </summary>
        public async Task<bool> Login(TimeSpan? timeout)
        {
            try
            {
                var request = new HttpHelper_Request()
                {
                    RequestUri = new Uri(new Uri(ServiceAddress), _post_TokenEndpoint),
                    PostData = new { UserName = _username, Password = _password, DeviceID = _deviceID, AppCode = _appCode, AppVersion = _appVersion },
                    Timeout = timeout ?? TimeSpan.FromSeconds(30)
                };
                var result = await new HttpHelper(null).Post<TokenResponse>(request);
                AccessToken = result.Success ? result.ResponseData?.AccessToken : null;
                LastErrorMessage = result.Success ? null : result.ErrorMessage;
                return !string.IsNullOrEmpty(AccessToken);
            }
            catch (Exception ex)
            {
                AccessToken = null;
                LastErrorMessage = ex.Message;
                return false;
            }
        }

        private class TokenResponse
        {
            public string AccessToken { get; set; }
        }
    }
}
