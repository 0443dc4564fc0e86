/*
 * Wraps one HTTP call at a time. Post serialises the payload to JSON and Get sends no body, and
 * both go through Send. Send attaches the bearer token, applies the request's timeout and turns
 * the answer into an HttpHelperResult. A non-success status code becomes an error message instead
 * of data, and a success body is deserialised into T.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RSCloudPublic.Helpers
{
    public class HttpHelper_Request
    {
        public Uri RequestUri { get; set; }
        public object PostData { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
    }

    public class HttpHelperResult<T>
    {
        public bool Success { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
        public T ResponseData { get; set; }
    }

    /// <summary>
    /// Sends JSON requests with the bearer token and reads JSON answers.
    /// </summary>
    public class HttpHelper
    {
        private readonly string _accessToken;

        public HttpHelper(string accessToken)
        {
            _accessToken = accessToken;
        }

        public Task<HttpHelperResult<T>> Post<T>(HttpHelper_Request request)
        {
            // A null PostData serialises to the JSON literal null, not to an empty body.
            var content = new StringContent(JsonConvert.SerializeObject(request.PostData), Encoding.UTF8, "application/json");
            return Send<T>(new HttpRequestMessage(HttpMethod.Post, request.RequestUri) { Content = content }, request.Timeout);
        }

        public Task<HttpHelperResult<T>> Get<T>(HttpHelper_Request request)
        {
            return Send<T>(new HttpRequestMessage(HttpMethod.Get, request.RequestUri), request.Timeout);
        }

        private async Task<HttpHelperResult<T>> Send<T>(HttpRequestMessage message, TimeSpan timeout)
        {
            // A new client is made for each call so it can carry this request's timeout, and it is
            // disposed when the call ends.
            using (var client = new HttpClient() { Timeout = timeout })
            {
                // A null or empty token sends the request without an Authorization header.
                if (!string.IsNullOrEmpty(_accessToken))
                    message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                // Timeouts and connection errors are not caught here, so they surface as a faulted
                // task rather than as a failed result.
                using (var response = await client.SendAsync(message))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    var result = new HttpHelperResult<T>() { StatusCode = response.StatusCode, Success = response.IsSuccessStatusCode };
                    // A failed call keeps its status code and uses the body as error text when
                    // there is one; e.g. a 404 with an empty body yields the reason phrase.
                    // ResponseData stays at its default, as it also does for a success with an
                    // empty body.
                    if (!result.Success)
                        result.ErrorMessage = string.IsNullOrWhiteSpace(body) ? response.ReasonPhrase : body;
                    else if (!string.IsNullOrWhiteSpace(body))
                        result.ResponseData = JsonConvert.DeserializeObject<T>(body);
                    return result;
                }
            }
        }
    }
}
