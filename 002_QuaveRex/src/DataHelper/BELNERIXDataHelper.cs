/*
 * Reads the API base address from the registry once, builds one shared HttpClient for it, and
 * sends GET and POST requests through that client. Every outcome comes back as a Result<T> rather
 * than an exception. Get and Post report a missing client, a non-success status, a transport
 * exception or, for Post, an error-carrying body through IsSuccess and Message, and both leave
 * Table as an empty list rather than null. Post is the strictest path: it unwraps a body sent as a
 * quoted JSON string, rejects non-JSON text, looks for an Error row, and only then deserializes
 * and fills Data from the body's Table array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using QuaveRex.Helper;
using QuaveRex.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace QuaveRex.DataHelper
{
    // The base URL comes from the SWOTAPIBASEURL registry value. One HttpClient is created lazily
    // and shared by all calls.
    internal static class BelnerixHttp
    {
        private static readonly string RegistryPath = @"SOFTWARE\Talvolia\BELNERIXServiceSetup";
        /// <summary>
        /// Lock object that lets only one thread build the client; the unlocked null check in
        /// EnsureClient skips it once a client exists.
        /// </summary>
        private static readonly object Gate = new object();
        private static HttpClient _client;
        private static string _baseUrl;

        public static string BaseUrl
        {
            get
            {
                EnsureClient();
                return _baseUrl;
            }
        }

        // May be null when no API address is configured or the configured one is not absolute; every
        // caller treats that as a single failed call rather than as a service-breaking exception.
        public static HttpClient Client
        {
            get
            {
                EnsureClient();
                return _client;
            }
        }

        /// <summary>
        /// Double-checked creation. Nothing is cached when the registry read throws, the value is
        /// blank or it is not an absolute URI, so every later access to Client or BaseUrl repeats
        /// the registry read until a usable value appears.
        /// </summary>
        private static void EnsureClient()
        {
            if (_client != null)
                return;

            lock (Gate)
            {
                if (_client != null)
                    return;

                string baseUrl;
                try
                {
                    baseUrl = RegistryHelper.ReadRegistryKey<string>("SWOTAPIBASEURL", RegistryPath);
                }
                catch
                {
                    // Callers report the missing client as a failed call.
                    return;
                }

                if (string.IsNullOrWhiteSpace(baseUrl))
                    return;

                // Surrounding spaces are trimmed before parsing, so a padded registry value still
                // yields a base address; a relative value is rejected.
                if (!Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out Uri baseUri))
                    return;

                var client = new HttpClient
                {
                    BaseAddress = baseUri,
                    // Covers the whole exchange including the response body.
                    Timeout = TimeSpan.FromMinutes(5)
                };
                // Default headers belong to the shared client, so they apply to every Get, Post
                // and AddRecords call.
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("crossDomain", "true");

                // _baseUrl is assigned before _client, so BaseUrl is already filled by the time
                // the client becomes visible.
                _baseUrl = baseUrl;
                _client = client;
            }
        }
    }

    // Response bodies come in these shapes:
    //   { "Table": [ { "Error": "..." } ] }   <- the SQL error convention
    //   { "Table": [ <row>, ... ] }           <- plain table data
    //   { "IsSuccess": ..., "Message": ...,   <- Result<T>
    //     "Data": { "Table": [...] } }
    // Post checks for the SQL error convention before reading the body as Result<T>.
    public class BELNERIXDataHelper<T> where T : class, new()
    {
        public static string BaseUrl => BelnerixHttp.BaseUrl;

        /// <summary>
        /// Sends a GET to the route, resolved against the configured base address, and returns a
        /// Result&lt;T&gt; with failures reported through IsSuccess and Message.
        /// </summary>
        public static async Task<Result<T>> Get(string route)
        {
            var response = new Result<T>();
            var client = BelnerixHttp.Client;
            if (client == null)
            {
                response.IsSuccess = false;
                response.Message = "SWOTAPIBASEURL is not configured or is not a valid absolute URL.";
                response.Table = new List<T>();
                return response;
            }
            try
            {
                using (var httpResponse = await client.GetAsync(route).ConfigureAwait(false))
                {
                    var payload = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        // A success status is reported as success even when the body is empty or
                        // not valid JSON; Deserialize then gives null and an empty Result<T> is
                        // used.
                        response = Deserialize(payload) ?? new Result<T>();
                        response.IsSuccess = true;
                        response.Message = string.Empty;
                    }
                    else
                    {
                        // The server's own Message is preferred; without one the status line is
                        // used, e.g. a 404 with reason Not Found gives "404 Not Found".
                        var error = Deserialize(payload);
                        response.IsSuccess = false;
                        response.Message = error != null && !string.IsNullOrEmpty(error.Message)
                            ? error.Message
                            : ((int)httpResponse.StatusCode) + " " + httpResponse.ReasonPhrase;
                    }
                }
            }
            catch (Exception e)
            {
                response.IsSuccess = false;
                response.Message = e.Message;
            }
            // Runs on every path after the unconfigured check, including the exception path, so
            // callers can enumerate Table without a null check.
            if (response.Table == null)
                response.Table = new List<T>();
            return response;
        }

        /// <summary>
        /// Serializes payload to JSON, POSTs it, and classifies the reply in order: non-success
        /// status, non-JSON body, Error row, then data. Only the last step sets IsSuccess to true.
        /// </summary>
        public static async Task<Result<T>> Post(string route, object payload)
        {
            var response = new Result<T>();
            var client = BelnerixHttp.Client;
            if (client == null)
            {
                response.IsSuccess = false;
                response.Message = "SWOTAPIBASEURL is not configured or is not a valid absolute URL.";
                response.Table = new List<T>();
                return response;
            }
            try
            {
                var json = JsonConvert.SerializeObject(payload);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var httpResponse = await client.PostAsync(route, content).ConfigureAwait(false))
                {
                    var responsePayload = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        var error = Deserialize(responsePayload);
                        response.IsSuccess = false;
                        response.Message = error != null && !string.IsNullOrEmpty(error.Message)
                            ? error.Message
                            : ((int)httpResponse.StatusCode) + " " + httpResponse.ReasonPhrase;
                        response.Table = new List<T>();
                        return response;
                    }

                    // Unwrapped once here for the checks below; Deserialize later unwraps the raw
                    // payload again on its own, so both read the same JSON text.
                    var body = Unwrap(responsePayload);

                    // A body that is not JSON is reported as a failure rather than read as data.
                    if (!IsJsonBody(body))
                    {
                        response.IsSuccess = false;
                        response.Message = "unreadable response body: " + BodySnippet(body);
                        response.Table = new List<T>();
                        return response;
                    }

                    // Shape one ({ "Table": [ { "Error": ... } ] }) carries the SQL error convention
                    // from the controllers; treat it as failure rather than success with empty data.
                    var serverError = ExtractServerError(body);
                    if (serverError != null)
                    {
                        response.IsSuccess = false;
                        response.Message = serverError;
                        response.Table = new List<T>();
                        return response;
                    }

                    // Deserialize returns null for an empty or unparsable body, which becomes an
                    // empty success result.
                    response = Deserialize(responsePayload) ?? new Result<T>();
                    // The "Table" array when the body has one; otherwise the Data of a Result-shaped
                    // body stays as deserialized.
                    response.Data = TryReadTable(body) ?? response.Data;
                    response.IsSuccess = true;
                    response.Message = string.Empty;
                }
            }
            catch (Exception e)
            {
                // Serialization, transport and timeout exceptions all end here, and the Table
                // default below still applies to them.
                response.IsSuccess = false;
                response.Message = e.Message;
            }
            if (response.Table == null)
                response.Table = new List<T>();
            return response;
        }

        /// <summary>
        /// Checks only the first non-space character. A blank body counts as JSON, so it passes on
        /// to ExtractServerError and Deserialize; both give null for it, and the call ends as an
        /// empty success.
        /// </summary>
        private static bool IsJsonBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return true;

            // Indexing is safe because a whitespace-only body already returned above, so at least
            // one character remains after trimming.
            var first = body.TrimStart()[0];
            return first == '{' || first == '[' || first == '"';
        }

        /// <summary>
        /// Caps the text put into Message at 500 characters plus a marker; e.g. a 2,000-character
        /// HTML error page keeps only its first 500.
        /// </summary>
        private static string BodySnippet(string body)
        {
            if (string.IsNullOrEmpty(body))
                return "(empty body)";
            if (body.Length <= 500)
                return body;
            return body.Substring(0, 500) + " ...[truncated]";
        }

        // Returns the first non-empty "Error" value of the Table rows, or the message of a serialized
        // exception; null when the payload carries no error.
        private static string ExtractServerError(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
                return null;
            try
            {
                // A parse failure, or indexing a top-level array or plain value by name, throws
                // and is swallowed below. The method then yields null, and Post goes on to read
                // the body as data.
                var token = JToken.Parse(payload);
                var table = token["Table"] as JArray;
                if (table == null)
                {
                    // Without a Table array, a body is treated as a serialized .NET exception when
                    // it has a ClassName or StackTraceString member; its Message, capped at 500
                    // characters, becomes the error.
                    if (token["ClassName"] != null || token["StackTraceString"] != null)
                    {
                        var message = token["Message"] != null ? token["Message"].ToString() : "the API returned a serialized exception";
                        return message.Length > 500 ? message.Substring(0, 500) : message;
                    }
                    return null;
                }

                // Rows are scanned in order and the first Error that is neither JSON null nor
                // blank wins, so a row with an empty Error does not hide a later real one.
                foreach (var row in table)
                {
                    var error = row["Error"];
                    if (error != null && error.Type != JTokenType.Null)
                    {
                        var text = error.ToString();
                        if (!string.IsNullOrWhiteSpace(text))
                            return text.Length > 500 ? text.Substring(0, 500) : text;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Like Post but simpler. A non-success status yields only the status line, and the body is
        /// not checked for JSON or Error rows. Data is not filled from a Table array, and Table is
        /// not defaulted to an empty list.
        /// </summary>
        public static async Task<Result<T>> AddRecords(string route, object payload, ClientInfo clientInfo)
        {
            var response = new Result<T>();
            var client = BelnerixHttp.Client;
            if (client == null)
            {
                response.IsSuccess = false;
                response.Message = "SWOTAPIBASEURL is not configured or is not a valid absolute URL.";
                return response;
            }
            try
            {
                var json = JsonConvert.SerializeObject(payload);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var httpResponse = await client.PostAsync(route, content).ConfigureAwait(false))
                {
                    var responsePayload = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        response.IsSuccess = false;
                        // The body is ignored here, e.g. a 500 reply gives "500 Internal Server
                        // Error" whatever the server wrote.
                        response.Message = ((int)httpResponse.StatusCode) + " " + httpResponse.ReasonPhrase;
                        return response;
                    }

                    response = Deserialize(responsePayload) ?? new Result<T>();
                    response.IsSuccess = true;
                    response.Message = string.Empty;
                }
            }
            catch (Exception e)
            {
                response.IsSuccess = false;
                response.Message = e.Message;
            }
            return response;
        }

        // The controllers may return the serialized body inside a quoted JSON string; unwrap it once.
        private static string Unwrap(string raw)
        {
            // Blank input is returned as it is; Deserialize then treats it as no body.
            if (string.IsNullOrWhiteSpace(raw))
                return raw;

            var trimmed = raw.TrimStart();
            // Only a body whose first non-space character is a quote is taken for a wrapped
            // string; objects and arrays pass through unchanged.
            if (trimmed.Length == 0 || trimmed[0] != '"')
                return raw;

            try
            {
                // One level only: the text "{\"Table\":[]}" with its outer quotes becomes
                // {"Table":[]}, while a string nested inside that stays wrapped. A malformed
                // string falls to the catch and the raw text is kept.
                return JsonConvert.DeserializeObject<string>(raw) ?? raw;
            }
            catch (JsonException)
            {
                return raw;
            }
        }

        /// <summary>
        /// Shared by Get, Post and AddRecords. It unwraps first, reads dates with
        /// IsoDateTimeConverter, and returns null for a blank or malformed body instead of
        /// throwing.
        /// </summary>
        private static Result<T> Deserialize(string raw)
        {
            var json = Unwrap(raw);
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<Result<T>>(json, new IsoDateTimeConverter());
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the body as a DataSet, where each top-level property holding an array of row
        /// objects becomes a table of that name, and returns the one named Table. Any failure
        /// returns null, so Post keeps the Data already deserialized.
        /// </summary>
        private static DataTable TryReadTable(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
                return null;
            try
            {
                var dataSet = JsonConvert.DeserializeObject<DataSet>(payload);
                return dataSet != null && dataSet.Tables.Contains("Table") ? dataSet.Tables["Table"] : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
