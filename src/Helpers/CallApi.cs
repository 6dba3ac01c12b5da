/*
 * Wraps one HTTP round trip to the backend in a ResultModel, so callers never handle exceptions or
 * status codes themselves. CallAPI sends the fields form-encoded with the caller's method and
 * records whether the status was 2xx. It keeps the raw body, adds a code-and-reason Message on
 * failure, and turns any exception into a failed result with empty Data.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using backstage.Models;

namespace backstage.Helpers
{
    public interface ICallApi
    {
        Task<ResultModel> CallAPI(string url, Dictionary<string, string> data, HttpMethod method);
    }

    /// <summary>
    /// Sends the data as form fields to the backend and hands back the body text as Data.
    /// </summary>
    public class CallApi : ICallApi
    {
        private readonly HttpClient _client;

        public CallApi(HttpClient client)
        {
            _client = client;
        }

        public async Task<ResultModel> CallAPI(string url, Dictionary<string, string> data, HttpMethod method)
        {
            ResultModel result = new ResultModel();
            try
            {
                // The form body is attached for every method, GET included, so fields never go
                // into the query string.
                HttpRequestMessage request = new HttpRequestMessage(method, url)
                {
                    Content = new FormUrlEncodedContent(data)
                };
                HttpResponseMessage response = await _client.SendAsync(request);
                result.IsSuccess = response.IsSuccessStatusCode;
                result.Data = await response.Content.ReadAsStringAsync();
                if (!result.IsSuccess)
                {
                    // A 404 with reason Not Found gives "404 Not Found", and Data still keeps the
                    // body that came back.
                    result.Message = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.Message = ex.Message;
                result.Data = "";
            }
            return result;
        }
    }
}
