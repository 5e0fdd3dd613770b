/*
 * Wraps one shared HttpClient for a reservations REST API, taking its base address, venue,
 * credentials and limits from PluginSettings.Current. Every public call goes through SendRequest,
 * which first runs Authorize: a cached token is reused until its stored expiry passes, and
 * otherwise a fresh one is fetched. Reads page through or fetch reservations and deserialize them
 * with Newtonsoft.Json into ReserveFromSite. Writes post multipart forms or JSON and, except
 * UpdateBasket, return without sending anything when RestrictSendingRequestsCount is set. Non-OK
 * responses become a WebException through ThrowWebException, except in GetReserve under
 * SimpleMode.
 */
using LormeDor.Front.SevenRooms.Api.Models;
using LormeDor.Front.SevenRooms.Cache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace LormeDor.Front.SevenRooms.Api
{
    /// <summary>
    /// Lazily created singleton, so the token expiry and the HttpClient default headers are shared
    /// by every caller in the process.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Guards only the lazy creation in Current; the request methods themselves take no lock.
        /// </summary>
        private static readonly object _lock = new object();
        private static ApiClient _current;
        private readonly HttpClient _httpClient;
        private readonly string _source = "Api";
        /// <summary>
        /// Null until the first successful Authorize; afterwards holds the expiry from the last
        /// token response and decides whether Authorize calls the auth endpoint again.
        /// </summary>
        private DateTime? _tokenExpirationDatetime;

        /// <summary>
        /// ServerAddress is read once here, so changing it later has no effect on the existing
        /// client, and a non-absolute value makes the Uri constructor throw. Relative request paths
        /// resolve against this base: a base ending in /v1/ turns "reservations" into
        /// .../v1/reservations, while a base ending in /v1 drops that segment and gives
        /// .../reservations.
        /// </summary>
        private ApiClient()
        {
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(PluginSettings.Current.ServerAddress, UriKind.Absolute)
            };
        }

        public static ApiClient Current
        {
            get
            {
                lock (_lock)
                {
                    // Created on first access under the lock, so concurrent first callers still
                    // get the same instance.
                    return _current ?? (_current = new ApiClient());
                }
            }
        }

        /// <summary>
        /// Gets reserves from Seven Rooms.
        /// </summary>
        /// <returns>List with reserves.</returns>
        public List<ReserveFromSite> GetReserves(bool ignoreLastUpdateTime = false)
        {
            PluginLogger.GetInMethod(_source, nameof(GetReserves));
            PluginLogger.LogInfo(_source, "Getting reserves...");

            var limit = PluginSettings.Current.MaxReservesQuantity;
            var venueId = PluginSettings.Current.VenueId;

            // The window is centred on today: with ReservesCheckDaysAheadAgo = 3 it runs from
            // three days before today to three days after, and both ends are sent as yyyy-MM-dd.
            string dateFrom = (DateTime.Today.AddDays(-PluginSettings.Current.ReservesCheckDaysAheadAgo)).ToString("yyyy-MM-dd");
            string dateTo = (DateTime.Today.AddDays(PluginSettings.Current.ReservesCheckDaysAheadAgo)).ToString("yyyy-MM-dd");

            // Starts at 0 so the loop runs at least once and the first page is requested with
            // cursor=0; a null cursor ends the loop.
            int? cursor = 0;
            var reservesFromSite = new List<ReserveFromSite>();
            while (cursor != null)
            {
                // When a last-update time is cached and not ignored, only reservations changed
                // since that time are requested, in round-trip "o" format and with no date window;
                // otherwise the date window is used. The cache is consulted again for each page.
                var uri = !ignoreLastUpdateTime && LastUpdateCache.TryGet(out var dateTime)
                    ? $"reservations?venue_id={venueId}&limit={limit}&cursor={cursor}&updated_since={dateTime.Value:o}"
                    : $"reservations?venue_id={venueId}&from_date={dateFrom}&to_date={dateTo}&limit={limit}&cursor={cursor}";

                // Authorize runs inside SendRequest, so a token that expires mid-paging is renewed
                // before the next page.
                var response = SendRequest(HttpMethod.Get, uri);
                var responseString = response.Content.ReadAsStringAsync().Result;
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    ThrowWebException("Unable to get reserves", response, "");
                }

                PluginLogger.LogRequestInfo(_source, response);

                var nextCursor = JObject.Parse(responseString).SelectToken("$.data.cursor");
                // Only a positive cursor continues paging. A response cursor of 50 makes the next
                // request use cursor=50, while 0, a negative value or JSON null sets cursor to
                // null and stops the loop once this page is added.
                cursor = nextCursor.Value<int?>() > 0 ? nextCursor.Value<int?>() : null;

                // Each element of data.results is deserialized on its own into ReserveFromSite;
                // the response text is parsed a second time for this.
                var reserves = JObject.Parse(responseString)
                                        .SelectTokens("$.data.results.[*]").ToList()
                                        .Select(n => JsonConvert.DeserializeObject<ReserveFromSite>(n.ToString()))
                                        .ToList();
                if (reserves.Count > 0)
                {
                    reservesFromSite.AddRange(reserves);
                }

                // The logged count is the running total over all pages so far, not the size of
                // this page.
                PluginLogger.LogInfo(_source, $"{reservesFromSite.Count} reserves received.");
                PluginLogger.OutFromMethod(_source, nameof(GetReserves));
            }

            return reservesFromSite;
        }

        /// <summary>
        /// Gets reserve from Seven Rooms.
        /// </summary>
        /// <param name="reserveId">Seven rooms reserve id to get reserve.</param>
        /// <returns>Reserve.</returns>
        public ReserveFromSite GetReserve(string reserveId)
        {
            PluginLogger.GetInMethod(_source, nameof(GetReserve));
            PluginLogger.LogInfo(_source, $"Getting reserve '{reserveId}'...");

            // Fetched by id from the reservations/{id} path; the reservation object sits under
            // data in the response.
            var response = SendRequest(HttpMethod.Get, $"reservations/{reserveId}");

            // Return null if reserve not found
            if (!PluginSettings.Current.SimpleMode && response.StatusCode != HttpStatusCode.OK)
                ThrowWebException("Unable to get reserve", response, $"Reserve id '{reserveId}'");
            // In SimpleMode any non-OK status, not just not-found, returns null; outside
            // SimpleMode the check above has already thrown.
            if (PluginSettings.Current.SimpleMode && response.StatusCode != HttpStatusCode.OK)
            {
                PluginLogger.LogInfo(_source, $"Reserve '{reserveId}' not found.");
                PluginLogger.OutFromMethod(_source, nameof(GetReserve));
                return null;
            }

            var responseAsString = response.Content.ReadAsStringAsync().Result;

            PluginLogger.LogRequestInfo(_source, response, null, responseAsString);

            // Only the data object of the response is deserialized.
            var reserve = JsonConvert.DeserializeObject<ReserveFromSite>(
                JObject.Parse(responseAsString).SelectToken("$.data").ToString());

            PluginLogger.LogInfo(_source, $"Reserve '{reserveId}' received.");
            PluginLogger.OutFromMethod(_source, nameof(GetReserve));

            return reserve;
        }

        /// <summary>
        /// Cancels reserve by Seven Rooms reserve id.
        /// </summary>
        /// <param name="reserveId">Seven Rooms reserve id.</param>
        public void CancelReserve(string reserveId)
        {
            PluginLogger.GetInMethod(_source, nameof(CancelReserve));
            PluginLogger.LogInfo(_source, $"Cancelling reserve '{reserveId}'...");

            // With this setting on, the method logs and returns as if it had succeeded, so callers
            // get no signal that nothing was sent.
            if (PluginSettings.Current.RestrictSendingRequestsCount)
            {
                PluginLogger.LogInfo(_source, $"The request will not be sent, disabled in the config.");
                PluginLogger.OutFromMethod(_source, nameof(CancelReserve));
                return;
            }

            // The cancel action is a POST with no body.
            var response = SendRequest(HttpMethod.Post, $"reservations/{reserveId}/cancel");
            if (response.StatusCode != HttpStatusCode.OK)
                ThrowWebException("Unable to cancel reserve.", response, $"Reserve id '{reserveId}'");

            var text = response.Content.ReadAsStringAsync().Result;

            PluginLogger.LogRequestInfo(_source, response, null, text);

            PluginLogger.LogInfo(_source, $"Reserve canceled.");
            PluginLogger.OutFromMethod(_source, nameof(CancelReserve));
        }

        /// <summary>
        /// Updates reserve in Seven Rooms.
        /// </summary>
        /// <param name="reserveId">Seven Rooms reserve id.</param>
        /// <param name="status">Reserve status.</param>
        /// <param name="orderNumber">Iiko order number by reserve.</param>
        public void UpdateReserve(string reserveId, SiteReserveStatuses status, decimal? orderNumber)
        {
            PluginLogger.GetInMethod(_source, nameof(UpdateReserve));
            PluginLogger.LogInfo(_source, $"Updating reserve '{reserveId}'...");

            if (PluginSettings.Current.RestrictSendingRequestsCount)
            {
                PluginLogger.LogInfo(_source, $"The request will not be sent, disabled in the config.");
                PluginLogger.OutFromMethod(_source, nameof(UpdateReserve));
                return;
            }

            // Sent as multipart/form-data; UpdateCourse and ChangeTableNumbers use the same
            // reservations/{id} endpoint with different fields.
            var multipartContent = new MultipartFormDataContent();

            // check_numbers is included only when an order number is given, as the decimal's
            // ToString text, so 1234 is sent as "1234".
            if (orderNumber != null)
                multipartContent.Add(new StringContent(orderNumber.Value.ToString()), "check_numbers");

            // The enum member's name is sent, so SiteReserveStatuses.COMPLETE becomes "COMPLETE".
            multipartContent.Add(new StringContent(status.ToString()), "status");

            var response = SendRequest(HttpMethod.Post, $"reservations/{reserveId}", multipartContent);
            if (response.StatusCode != HttpStatusCode.OK)
                ThrowWebException("Unable to update reserve", response, $"ReserveId: '{reserveId}', Status: '{status}', OrderNumber: '{orderNumber}'");

            var text = response.Content.ReadAsStringAsync().Result;

            PluginLogger.LogRequestInfo(_source, response, null, text);

            PluginLogger.LogInfo(_source, $"Reserve '{reserveId}' status updated on '{status}'.");
            PluginLogger.OutFromMethod(_source, nameof(UpdateReserve));
        }

        /// <summary>
        /// Updates course.
        /// </summary>
        /// <param name="reserveId">Seven Rooms reserve id.</param>
        /// <param name="course">Course status.</param>
        public void UpdateCourse(string reserveId, string course)
        {
            PluginLogger.GetInMethod(_source, nameof(UpdateCourse));
            PluginLogger.LogInfo(_source, $"Updating reserve '{reserveId}'...");

            // Checked before the lookup below, so with the setting on not even the GET is made.
            if (PluginSettings.Current.RestrictSendingRequestsCount)
            {
                PluginLogger.LogInfo(_source, $"The request will not be sent, disabled in the config.");
                return;
            }

            // Costs an extra GET per course update; outside SimpleMode a failed lookup throws here
            // before any update is tried.
            var reserveOnSite = Current.GetReserve(reserveId);

            // Course updates are not sent for reserves that are not found (null in SimpleMode) or
            // are already cancelled or complete.
            if (reserveOnSite == null || reserveOnSite.Status == SiteReserveStatuses.CANCELED || reserveOnSite.Status == SiteReserveStatuses.COMPLETE)
                return;

            // The course text is sent in the same status field that UpdateReserve uses.
            var multipartContent = new MultipartFormDataContent { { new StringContent(course), "status" } };

            var response = SendRequest(HttpMethod.Post, $"reservations/{reserveId}", multipartContent);
            if (response.StatusCode != HttpStatusCode.OK)
                ThrowWebException("Unable to update course", response, $"ReserveId: {reserveId} Course: {course}");

            var text = response.Content.ReadAsStringAsync().Result;

            PluginLogger.LogRequestInfo(_source, response, null, text);

            PluginLogger.LogInfo(_source, $"Reserve '{reserveId}' course updated on '{course}'.");
            PluginLogger.OutFromMethod(_source, nameof(UpdateCourse));
        }

        /// <summary>
        /// Updates basket.
        /// </summary>
        /// <param name="basketContent">Basket content.</param>
        public void UpdateBasket(Basket basketContent)
        {
            PluginLogger.GetInMethod(_source, nameof(UpdateBasket));
            PluginLogger.LogInfo(_source, $"Updating basket for {basketContent.CheckNumber} order...");

            // Serialized with default Newtonsoft settings; the same JSON string is reused in the
            // request log and as the exception's source data.
            var objectAsString = JsonConvert.SerializeObject(basketContent);

            var jsonContent = new StringContent(objectAsString);
            jsonContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var venueId = PluginSettings.Current.VenueId;
            var posId = PluginSettings.Current.PosId;
            // Posted to a webhook path specific to the venue and POS; unlike the other writes,
            // this one does not check RestrictSendingRequestsCount.
            var response = SendRequest(HttpMethod.Post, $"venues/{venueId}/webhooks/{posId}/basket/updates", jsonContent);
            if (response.StatusCode != HttpStatusCode.OK)
                ThrowWebException("Unable to update basket", response, objectAsString);

            string text = response.Content.ReadAsStringAsync().Result;

            PluginLogger.LogRequestInfo(_source, response, objectAsString, text);

            PluginLogger.LogInfo(_source, $"Basket for {basketContent.CheckNumber} order updated.");
            PluginLogger.OutFromMethod(_source, nameof(UpdateBasket));
        }

        /// <summary>
        /// Changes table numbers.
        /// </summary>
        /// <param name="reserveId"></param>
        /// <param name="tableNumbers"></param>
        public void ChangeTableNumbers(string reserveId, List<string> tableNumbers)
        {
            PluginLogger.GetInMethod(_source, nameof(ChangeTableNumbers));
            PluginLogger.LogInfo(_source, $"Changing table numbers in '{reserveId}' reserve");

            if (PluginSettings.Current.RestrictSendingRequestsCount)
            {
                PluginLogger.LogInfo(_source, $"The request will not be sent, disabled in the config.");
                PluginLogger.OutFromMethod(_source, nameof(ChangeTableNumbers));
                return;
            }

            // Joined with bare commas, so ["12", "14"] becomes "12,14"; an empty list sends an
            // empty table field.
            var tables = string.Join(",", tableNumbers);

            var multipartContent = new MultipartFormDataContent
            {
                { new StringContent(tables), "table" }
            };
            var response = SendRequest(HttpMethod.Post, $"reservations/{reserveId}", multipartContent);
            if (response.StatusCode != HttpStatusCode.OK)
                ThrowWebException($"Unable to change table numbers in reserve '{reserveId}'", response, tables);

            var text = response.Content.ReadAsStringAsync().Result;
            PluginLogger.LogRequestInfo(_source, response, null, text);
            PluginLogger.LogInfo(_source, $"Table numbers in '{reserveId}' reserve changed.");
            PluginLogger.OutFromMethod(_source, nameof(ChangeTableNumbers));
        }

        /// <summary>
        /// Authorize runs before sending because HttpClient applies DefaultRequestHeaders when the
        /// request is sent, so this request picks up the token set there. Blocking on Result makes
        /// every API call synchronous, and network failures surface as AggregateException.
        /// </summary>
        private HttpResponseMessage SendRequest(HttpMethod method, string uri, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, uri);

            if (content != null)
                request.Content = content;

            Authorize();

            return _httpClient.SendAsync(request).Result;
        }

        private void Authorize()
        {
            // The token is reused while the stored expiry is later than the local DateTime.Now; a
            // null or past expiry triggers a new auth call.
            if (_tokenExpirationDatetime != null && _tokenExpirationDatetime > DateTime.Now)
                return;

            PluginLogger.LogInfo(_source, $"Authorizing...");

            // Credentials go as application/x-www-form-urlencoded fields named client_id and
            // client_secret.
            var postData = new FormUrlEncodedContent(new Dictionary<string, string> {
                { "client_id", PluginSettings.Current.ClientId },
                { "client_secret", PluginSettings.Current.ClientSecret }
            });

            // Posted directly rather than through SendRequest, which would call Authorize again
            // and recurse.
            var response = _httpClient.PostAsync("auth", postData).Result;

            // A failure here propagates out of SendRequest before the original request is sent,
            // and the stored expiry stays unchanged, so the next call tries to authorize again.
            if (response.StatusCode != HttpStatusCode.OK)
                ThrowWebException("Unable to get auth token", response, "Here is auth data.");
            var responseString = response.Content.ReadAsStringAsync().Result;

            PluginLogger.LogRequestInfo(_source, response);

            var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(responseString);
            _tokenExpirationDatetime = tokenResponse.Data.TokenExpirationDatetime;
            var token = tokenResponse.Data.Token;

            var headerKey = "Authorization";
            // Removing first keeps a single Authorization value; the token becomes the whole
            // header value, and no scheme prefix is added here.
            _httpClient.DefaultRequestHeaders.Remove(headerKey);
            _httpClient.DefaultRequestHeaders.Add(headerKey, token);
            PluginLogger.LogInfo(_source, $"Authorization completed.");
        }

        /// <summary>
        /// Always throws, so code after a call to it runs only for OK responses. The message has
        /// four lines: the caller's message, the reason phrase with the response body, the
        /// request's HTTP method and URI, and the caller's source data.
        /// </summary>
        private void ThrowWebException(string message, HttpResponseMessage response, string sourceData)
        {
            var responseString = response.Content.ReadAsStringAsync().Result;
            var exceptionMessageBuilder = new StringBuilder();
            exceptionMessageBuilder.AppendLine(message);
            exceptionMessageBuilder.Append($"Reason: '{response.ReasonPhrase}'.").AppendLine($" Content: '{responseString}'")
                                   .AppendLine($"Requested Url: '{response.RequestMessage.Method}' '{response.RequestMessage.RequestUri}'")
                                   .AppendLine($"Source Data: '{sourceData}'");

            throw new WebException(exceptionMessageBuilder.ToString());
        }
    }
}
