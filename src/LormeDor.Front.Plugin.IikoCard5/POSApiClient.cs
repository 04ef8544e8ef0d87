/*
 * Wraps an HttpClient for a POS server's JSON API and logs each request and response when full
 * logging is enabled in settings. The constructor builds the client and fetches an access token
 * right away. Every later POST carries that token in an AccessToken header. Request is the one
 * transport path: it sends a GET for token URLs and a POST for anything else, and on a 401 it
 * refreshes the token once and retries. GetPayments blocks on that task and turns any non-OK reply
 * into an exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LormeDor.Front.Plugin.IIkoCard5.DTOs;
using LormeDor.Front.Plugin.IIkoCard5.Properties;
using Get.Binaries.IikoTransportDTOs.Responses;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.Front.Plugin.IIkoCard5
{
    public class POSApiClient : IDisposable
    {
        /// <summary>
        /// Cleared before each fetch and attached to every non-token request, so all calls share
        /// the most recently issued token.
        /// </summary>
        private string _token;
        private readonly bool _logging = Settings.Default.FullLogging;

        private HttpClient _webClient;

        public POSApiClient()
        {
            if (_logging)
            {
                PluginContext.Log.Info(
                    $" === Settings [POS] ===\nURL: {Settings.Default.PosUrl}\nPosUserName: {Settings.Default.PosUserName}\nPosPassword: ***\n" +
                    $"TimeOut: {Settings.Default.RequestTimOut}");
            }

            _webClient = new HttpClient
            {
                BaseAddress = new Uri(Settings.Default.PosUrl),
                Timeout = TimeSpan.FromMinutes(5)
            };
            // GetToken throws when the server does not answer OK, so a failed login aborts
            // construction.
            GetToken();
        }

        /// <summary>
        /// Swaps in a new client whose timeout is the RequestTimOut setting in milliseconds; for
        /// example, 30000 becomes 00:00:30. The token stays in _token and is added again on the
        /// next request.
        /// </summary>
        public void SetTimeOut()
        {
            _webClient = new HttpClient
            {
                BaseAddress = new Uri(Settings.Default.PosUrl),
                Timeout = new TimeSpan(Settings.Default.RequestTimOut * TimeSpan.TicksPerMillisecond)
            };
            PluginContext.Log.Info($"Requests timeout changed to {_webClient.Timeout}");
        }

        private async Task<KeyValuePair<HttpStatusCode, string>> Request<T>(string url, T requestObject, bool tokenRefreshed = false)
        {
            try
            {
                var requestString = JsonConvert.SerializeObject(requestObject, Formatting.Indented);
                // Token URLs carry the user name and password in the query string, so only the
                // part before '?' is logged.
                var logUrl = url.Contains("getAccessToken") ? url.Split('?')[0] : url;
                if (_logging) { PluginContext.Log.Info("<- <- Request to POS[" + logUrl + "]" + (string.IsNullOrEmpty(requestString) ? "" : ":\n" + requestString)); }

                HttpResponseMessage response;

                if (!url.Contains("getAccessToken"))
                {
                    var content = new StringContent(requestString, Encoding.UTF8, "application/json");

                    // Add would append a second value to an existing header, so the old token is
                    // removed first.
                    if (_webClient.DefaultRequestHeaders.Contains("AccessToken"))
                    {
                        _webClient.DefaultRequestHeaders.Remove("AccessToken");
                    }
                    _webClient.DefaultRequestHeaders.Add("AccessToken", _token);

                    response = await _webClient.PostAsync(url, content);
                }
                else
                {
                    response = await _webClient.GetAsync(url);
                }

                var repsonseString = await response.Content.ReadAsStringAsync();
                if (_logging) { PluginContext.Log.Info($" -> -> Resp from POS [{response.StatusCode}]:\n" + repsonseString); }

                // The wrong-credentials exception is thrown inside the try, so the general catch
                // below returns it as BadRequest with that message. Any other 401 refreshes the
                // token and retries once; the true flag stops a second refresh, and token requests
                // pass true so they are never retried.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    if (repsonseString.Contains($"Wrong user name [{Settings.Default.PosUserName}] or password"))
                    {
                        throw new Exception($"Wrong user name [{Settings.Default.PosUserName}] or password.");
                    }

                    if (!tokenRefreshed)
                    {
                        GetToken();
                        return await Request(url, requestObject, true);
                    }
                }

                return new KeyValuePair<HttpStatusCode, string>(response.StatusCode, repsonseString);
            }
            catch (HttpRequestException re)
            {
                PluginContext.Log.Info($"[HttpRequestException]: {re}");
                return new KeyValuePair<HttpStatusCode, string>(HttpStatusCode.BadRequest, GetInnerExeption(re));
            }
            catch (WebException we)
            {
                PluginContext.Log.Info($"[WebException]: {we}");
                return new KeyValuePair<HttpStatusCode, string>(HttpStatusCode.BadRequest, GetInnerExeption(we));
            }
            catch (Exception e)
            {
                PluginContext.Log.Info($"[Exception]: {e}");
                return new KeyValuePair<HttpStatusCode, string>(HttpStatusCode.BadRequest, GetInnerExeption(e));
            }
        }

        /// <summary>
        /// Follows the InnerException chain to the deepest exception and returns its message.
        /// </summary>
        private static string GetInnerExeption(Exception ex)
        {
            if (ex.InnerException != null) return GetInnerExeption(ex.InnerException);
            return ex.Message;
        }

        private void GetToken()
        {
            if (_logging) { PluginContext.Log.Info("GetToken method."); }

            _token = string.Empty;
            var request = Request($"/api/v1/getAccessToken?userName={Uri.EscapeDataString(Settings.Default.PosUserName ?? string.Empty)}&password={Uri.EscapeDataString(Settings.Default.PosPassword ?? string.Empty)}", new object { }, true);
            // Blocks until the task finishes, because GetToken and its callers are synchronous.
            var response = request.Result;

            if (response.Key == HttpStatusCode.OK)
            {
                // The body is a JSON string literal, so removing the quotes leaves the raw token.
                _token = response.Value.Replace("\"", "");
            }
            else
            {
                throw new Exception("An error occurred while trying to get a token.");
            }
        }

        public PosCalculateResponse GetPayments(Guid orderId, Guid paymentMarketingCampaignId)
        {
            if (_logging) { PluginContext.Log.Info("GetPayments method."); }

            var request = Request("/api/v2/getPayments", new PosCalculateRequest(orderId, paymentMarketingCampaignId));
            var response = request.Result;

            if (response.Key == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<PosCalculateResponse>(response.Value);
            }

            // A non-OK body is read as an ErrorResponse, and its description becomes the exception
            // message.
            var error = JsonConvert.DeserializeObject<ErrorResponse>(response.Value);
            throw new Exception(error.ErrorDescription);
        }

        public void Dispose()
        {
            // Disposes only the client currently held in _webClient.
            _webClient?.Dispose();
        }
    }
}
