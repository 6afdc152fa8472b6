/*
 * Wraps the loyalty service's HTTP API as static methods that return a deserialized result and
 * report failure through an error text and a status code instead of throwing. Public calls build a
 * query path or fill request defaults from Settings, then go through Get or Post into Request.
 * Request attaches either an API key header or a bearer token, sends with WebClient, retries
 * transport and 5xx failures, and re-authenticates once after a 401 when token auth is in use. The
 * access token, refresh token and expiry are static state shared by all callers, written by
 * LoginCore and RefreshTokenCore under authLock. Bodies pass through MaskForLog before they are
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Plugins.Common.Json;
using Resto.Front.Api.Plugins.Common.Logger;
using Resto.Front.Api.ProBonusPlugin.Models;
using Resto.Front.Api.ProBonusPlugin.Properties;

namespace Resto.Front.Api.ProBonusPlugin
{
    public static class PaymentApi
    {
        private static readonly PluginLogger _logger = new PluginLogger("PaymentApi");

        /// <summary>
        /// Property names whose values MaskToken hides. The comparer ignores case, so "Password" or
        /// "API_KEY" also match, but the underscore and camel-case token names each need their own
        /// entry.
        /// </summary>
        private static readonly HashSet<string> SecretPropertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "password", "api_key", "login", "access_token", "refresh_token", "accessToken", "refreshToken"
        };

        /// <summary>
        /// Serializes every read-then-write of the token fields, so that concurrent callers do not
        /// log in or refresh at the same time.
        /// </summary>
        private static readonly object authLock = new object();
        /// <summary>
        /// Counts the first try, so a failing call is sent at most three times with two 5-second
        /// waits, about 10 seconds of sleeping, plus one extra send after a successful re-auth.
        /// </summary>
        private const int MaxAttempts = 3;
        private const int RetryDelayMs = 5000;

        /// <summary>
        /// None sends no credentials (login itself), Auto picks the API key or a fresh token, and
        /// BearerExisting sends the current token without trying to renew it.
        /// </summary>
        private enum AuthMode
        {
            None,
            Auto,
            BearerExisting
        }

        private static string accessToken;
        private static string refreshToken;
        /// <summary>
        /// Local time at which the stored access token stops being valid; EnsureAccessToken treats
        /// it as expired 30 seconds earlier.
        /// </summary>
        private static DateTime expireAt;

        /// <summary>
        /// Public entry points take authLock around the core methods, so a manual login cannot
        /// interleave with an automatic refresh.
        /// </summary>
        public static TokenResponse Login(out string error, out int errorCode)
        {
            lock (authLock)
            {
                return LoginCore(out error, out errorCode);
            }
        }

        public static TokenResponse RefreshToken(out string error, out int errorCode)
        {
            lock (authLock)
            {
                return RefreshTokenCore(out error, out errorCode);
            }
        }

        public static AuthInfoResponse GetInfo(out string error, out int errorCode)
        {
            return Get<AuthInfoResponse>("/api/v0/auth/info", out error, out errorCode);
        }

        public static Account FindByPhone(string phone, out string error, out int errorCode)
        {
            // Only leading plus signs are removed; other characters are passed on, escaped, to the
            // server. A lone "+" becomes empty and is rejected below with 422.
            var cleanPhone = phone.TrimStart('+');

            if (string.IsNullOrEmpty(cleanPhone))
            {
                error = "value_error: номер телефона пустой";
                errorCode = 422;
                return null;
            }

            // The location code is sent as a number, so a non-numeric setting fails here before
            // any request is made, with errorCode 0 to mark it as a local configuration error.
            if (!int.TryParse(Settings.Default.ProBonusLocationCode, out var restaurantCode))
            {
                error = "ProBonusLocationCode не задан или не является числом";
                errorCode = 0;
                return null;
            }

            return Get<Account>($"/api/v0/accounts/find_by_phone?phone={Uri.EscapeDataString(cleanPhone)}&restaurant_code={restaurantCode}", out error, out errorCode);
        }

        public static List<BalanceRecord> GetBalanceExtended(int id, out string error, out int errorCode)
        {
            var result = Get<List<BalanceRecord>>($"/api/v0/accounts/get_balance_extended?id={id}", out error, out errorCode);

            // On failure this returns null, while a successful empty or "null" body yields an
            // empty list, so callers can tell "no data" from "call failed".
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            return result ?? new List<BalanceRecord>();
        }

        public static AvailableBonusesResponse GetAvailableBonuses(int accountId, int checkSum, string dishCodes, out string error, out int errorCode)
        {
            var url = $"/api/v0/accounts/get_available_bonuses?account_id={accountId}&check_sum={checkSum}";
            // dish_codes is added only when given; the value is escaped as one parameter, so
            // separators inside it are not read as extra parameters.
            if (!string.IsNullOrEmpty(dishCodes)) url += $"&dish_codes={Uri.EscapeDataString(dishCodes)}";
            return Get<AvailableBonusesResponse>(url, out error, out errorCode);
        }

        public static Account FindByIdentifier(string code, out string error, out int errorCode)
        {
            // A null code is sent as an empty code parameter, and the server's reply decides the
            // outcome.
            return Get<Account>($"/api/v0/accounts/find_by_identifier?code={Uri.EscapeDataString(code ?? "")}", out error, out errorCode);
        }

        public static FindByPhonePartResponse FindByPhonePart(string phonePart, out string error, out int errorCode)
        {
            // Non-digits are stripped rather than rejected, e.g. "12-34" is sent as "1234"; input
            // with no digits at all gets the local 422 error.
            var digits = DigitsOnly(phonePart);
            if (string.IsNullOrEmpty(digits))
            {
                error = "value_error.str.regex: phone_part должен содержать только цифры";
                errorCode = 422;
                return null;
            }
            return Get<FindByPhonePartResponse>($"/api/v0/accounts/find_by_phone_part?phone_part={Uri.EscapeDataString(digits)}", out error, out errorCode);
        }

        public static Account GetAccount(int id, out string error, out int errorCode)
        {
            return Get<Account>($"/api/v0/accounts/get?id={id}", out error, out errorCode);
        }

        public static TransactionsResponse GetTransactions(int accountId, int? limit, string dateStart, string dateEnd, out string error, out int errorCode)
        {
            var url = $"/api/v0/accounts/transactions?account_id={accountId}";
            // Each optional filter is appended only when it has a value, so the server applies its
            // own defaults for the missing ones.
            if (limit.HasValue) url += $"&limit={limit.Value}";
            if (!string.IsNullOrEmpty(dateStart)) url += $"&date_start={Uri.EscapeDataString(dateStart)}";
            if (!string.IsNullOrEmpty(dateEnd)) url += $"&date_end={Uri.EscapeDataString(dateEnd)}";
            return Get<TransactionsResponse>(url, out error, out errorCode);
        }

        public static Account InsertByTemplate(InsertByTemplateRequest request, out string error, out int errorCode)
        {
            if (request == null)
            {
                error = "value_error.missing: request";
                errorCode = 422;
                return null;
            }

            _logger.Info($"AccountGroupId is {Settings.Default.accountGroupId}", nameof(InsertByTemplate));
            // The configured group always replaces whatever the caller set; the request object
            // passed in is changed in place.
            request.accountGroupId = Settings.Default.accountGroupId;

            // An empty list is sent instead of null, and phones are rewritten to "+digits" form
            // before serialization.
            if (request.identifiers == null) request.identifiers = new List<object>();
            NormalizePhones(request.phones);

            var response = Post("/api/v0/accounts/insert_by_template", request, out error, out errorCode);

            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return Deserialize<Account>(response, ref error, ref errorCode);
        }

        public static Account Insert(InsertAccountRequest request, out string error, out int errorCode)
        {
            if (request == null)
            {
                error = "value_error.missing: request";
                errorCode = 422;
                return null;
            }

            // Unlike InsertByTemplate, the group and starting balance are filled only when
            // missing, so a caller's values win here.
            if (request.accountGroup == null) request.accountGroup = new AccountGroupRef { id = Settings.Default.accountGroupId };
            if (request.startingBalance == null) request.startingBalance = new StartingBalance { sum = 0 };
            if (request.identifiers == null) request.identifiers = new List<object>();
            NormalizePhones(request.phones);

            var response = Post("/api/v0/accounts/insert", request, out error, out errorCode);

            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }
            return Deserialize<Account>(response, ref error, ref errorCode);
        }

        public static bool RegisterCheck(RegisterCheckRequest request, out string error, out int errorCode)
        {
            if (request == null)
            {
                error = "value_error.missing: request";
                errorCode = 422;
                return false;
            }

            if (string.IsNullOrEmpty(request.restCode))
            {
                request.restCode = Settings.Default.ProBonusLocationCode;
            }

            // rkUnit stays unset when the setting is 0, so in that case the field goes to the
            // server as whatever null serializes to under JsonSettings.Default.
            if (!request.rkUnit.HasValue && Settings.Default.RkUnitCode != 0)
            {
                request.rkUnit = Settings.Default.RkUnitCode;
            }

            // A new hyphenated GUID is written into the request, so the caller can read back the
            // check id that was actually sent.
            if (string.IsNullOrEmpty(request.checkGuid))
            {
                request.checkGuid = Guid.NewGuid().ToString("D");
            }

            // Checked after the defaults are filled and before any network call; any negative
            // amount gets the local 400 error and nothing is sent.
            if (request.bonusSpentSum < 0 || request.discountSum < 0 || request.bonusAccruedSum < 0 || request.moneySpentSum < 0)
            {
                error = "InternalValidationException: bonusSpentSum, discountSum, bonusAccruedSum и moneySpentSum должны быть >= 0";
                errorCode = 400;
                return false;
            }

            // The response body is ignored; success means only that Request reported no error.
            Post("/api/v0/external/register_check", request, out error, out errorCode);

            // Status 500 also covers local exceptions from Request, so all of them are reported
            // with the same no-connection text.
            if (errorCode == 500)
            {
                error = "Отсутствует соединение с интернетом";
            }

            return string.IsNullOrEmpty(error);
        }

        public static bool ReturnCheck(ReturnCheckRequest request, out string error, out int errorCode)
        {
            if (request == null)
            {
                error = "value_error.missing: request";
                errorCode = 422;
                return false;
            }

            if (string.IsNullOrEmpty(request.restCode))
            {
                request.restCode = Settings.Default.ProBonusLocationCode;
            }

            // Here rkUnit is filled whenever it is 0, even if the configured code is also 0; there
            // is no sum check as in RegisterCheck.
            if (request.rkUnit == 0)
            {
                request.rkUnit = Settings.Default.RkUnitCode;
            }

            Post("/api/v0/external/return_check", request, out error, out errorCode);
            return string.IsNullOrEmpty(error);
        }

        public static string BuildCheckData(IEnumerable<CheckItem> items)
        {
            // A null sequence serializes as an empty item list, and the JSON is built with the
            // same settings Request uses for bodies.
            return JsonConvert.SerializeObject(new CheckData { items = items == null ? new List<CheckItem>() : items.ToList() }, JsonSettings.Default);
        }

        private static TokenResponse LoginCore(out string error, out int errorCode)
        {
            // Sent with AuthMode.None, so no header is added and ApplyAuth does not try to obtain
            // a token for the login call itself.
            var response = Request("POST", "/api/v0/auth/login", new LoginRequest
            {
                login = Settings.Default.login,
                password = Settings.Default.password
            }, AuthMode.None, out error, out errorCode);

            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            // A successful but blank or "null" body gives a null token, which StoreToken ignores,
            // so the previous tokens stay in place.
            var token = Deserialize<TokenResponse>(response, ref error, ref errorCode);
            StoreToken(token);
            return token;
        }

        private static TokenResponse RefreshTokenCore(out string error, out int errorCode)
        {
            // Sends the current token pair and uses BearerExisting. With Auto, ApplyAuth would
            // call EnsureAccessToken, which is the very method that calls this one under authLock.
            var response = Request("POST", "/api/v0/auth/refresh_token", new RefreshTokenRequest
            {
                accessToken = accessToken,
                refreshToken = refreshToken
            }, AuthMode.BearerExisting, out error, out errorCode);

            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            var token = Deserialize<TokenResponse>(response, ref error, ref errorCode);
            StoreToken(token);
            return token;
        }

        private static void StoreToken(TokenResponse token)
        {
            // A null token leaves all three fields unchanged.
            if (token == null)
            {
                return;
            }

            accessToken = token.accessToken;
            refreshToken = token.refreshToken;
            // The expiry text is parsed with the current culture; if it cannot be parsed, the
            // token is assumed to last 4 minutes, which EnsureAccessToken's 30-second margin turns
            // into a refresh after about 3.5 minutes.
            if (!DateTime.TryParse(token.expire, out var parsedExpire))
            {
                parsedExpire = DateTime.Now.AddMinutes(4);
            }

            expireAt = parsedExpire;
        }

        private static void EnsureAccessToken()
        {
            // Fast path without the lock. For example, with expireAt at 12:10:00 the token is
            // reused until 12:09:30 and renewed from then on.
            if (!string.IsNullOrEmpty(accessToken) && DateTime.Now < expireAt.AddSeconds(-30))
            {
                return;
            }

            lock (authLock)
            {
                // Checked again inside the lock, because another thread may have renewed the token
                // while this one waited.
                if (!string.IsNullOrEmpty(accessToken) && DateTime.Now < expireAt.AddSeconds(-30))
                {
                    return;
                }

                // A refresh needs both tokens. If it fails, a full login follows; login errors are
                // dropped here, and ApplyAuth then sends no Authorization header if no token was
                // obtained.
                if (!string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(accessToken))
                {
                    var refreshed = RefreshTokenCore(out var refreshError, out _);
                    if (string.IsNullOrEmpty(refreshError) && refreshed != null)
                    {
                        return;
                    }
                }

                LoginCore(out _, out _);
            }
        }

        /// <summary>
        /// Same refresh-then-login order as EnsureAccessToken, but it skips the expiry check and
        /// reports whether a token was obtained. Request calls it after a 401.
        /// </summary>
        private static bool Reauth()
        {
            lock (authLock)
            {
                if (!string.IsNullOrEmpty(refreshToken) && !string.IsNullOrEmpty(accessToken))
                {
                    var refreshed = RefreshTokenCore(out var refreshError, out _);
                    if (string.IsNullOrEmpty(refreshError) && refreshed != null)
                    {
                        return true;
                    }
                }

                var loginToken = LoginCore(out var loginError, out _);
                return string.IsNullOrEmpty(loginError) && loginToken != null;
            }
        }

        private static T Get<T>(string path, out string error, out int errorCode)
        {
            var response = Request("GET", path, null, AuthMode.Auto, out error, out errorCode);
            // 500 marks both server errors and local failures in Request, so either is reported to
            // the caller as the no-connection text.
            if (errorCode == 500)
            {
                error = "Отсутствует соединение с интернетом";
            }
            if (!string.IsNullOrEmpty(error))
            {
                return default(T);
            }

            return Deserialize<T>(response, ref error, ref errorCode);
        }

        private static string Post(string path, object body, out string error, out int errorCode)
        {
            return Request("POST", path, body, AuthMode.Auto, out error, out errorCode);
        }

        private static void ApplyAuth(WebClient wc, AuthMode authMode)
        {
            if (authMode == AuthMode.None)
            {
                return;
            }

            // A configured API key takes precedence in Auto mode and no bearer token is fetched at
            // all; whitespace-only keys count as missing.
            if (authMode == AuthMode.Auto && !string.IsNullOrWhiteSpace(Settings.Default.api_key))
            {
                wc.Headers.Add("X-API-Key", Settings.Default.api_key);
            }
            else
            {
                // Only Auto renews the token here; BearerExisting uses whatever token is stored,
                // possibly an expired one.
                if (authMode == AuthMode.Auto)
                {
                    EnsureAccessToken();
                }

                if (!string.IsNullOrEmpty(accessToken))
                {
                    wc.Headers.Add("Authorization", "Bearer " + accessToken);
                }
            }

        }

        private static string Request(string method, string path, object body, AuthMode authMode, out string error, out int errorCode)
        {
            error = null;
            errorCode = 0;

            // True only when Auto mode is used without an API key, that is when the bearer-token
            // path is active and a 401 can be cured by re-authenticating.
            var usesBearerToken = authMode == AuthMode.Auto && string.IsNullOrWhiteSpace(Settings.Default.api_key);
            // Guard: re-auth on 401 only once to avoid infinite loop.
            var reauthDone = false;

            // Serialized once, so every retry sends exactly the same body text.
            var requestBody = body == null ? null : JsonConvert.SerializeObject(body, JsonSettings.Default);

            for (var attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    // A new client per attempt re-runs ApplyAuth, so a token obtained by Reauth is
                    // picked up on the next pass.
                    using (var wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        ApplyAuth(wc, authMode);

                        var url = Combine(Settings.Default.server, path);
                        _logger.Info($"{method.ToUpperInvariant()} to URL: {url}", nameof(Request));
                        string response;

                        // GET sends no body; any body object is ignored for it.
                        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
                        {
                            response = wc.DownloadString(url);
                            _logger.Info($"Response: {MaskForLog(response)}", nameof(Request));
                            error = null;
                            errorCode = (int)HttpStatusCode.OK;
                            return response;
                        }

                        // The JSON content type is set only for bodies sent with UploadString; a
                        // null body is sent as an empty string.
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                        _logger.Info($"Request: {MaskForLog(requestBody)}", nameof(Request));
                        response = wc.UploadString(url, method, requestBody ?? "");
                        _logger.Info($"Response: {MaskForLog(response)}", nameof(Request));

                        error = null;
                        errorCode = (int)HttpStatusCode.OK;
                        return response;
                    }
                }
                catch (WebException webex)
                {
                    // This fills error and errorCode first, so the checks below see the HTTP
                    // status, or 500 when there was none.
                    ReadWebException(webex, out error, out errorCode);

                    if (usesBearerToken && errorCode == 401 && !reauthDone)
                    {
                        reauthDone = true;
                        // Undoing the increment makes the repeat after a successful re-auth free,
                        // so the normal attempt count still applies afterwards; reauthDone limits
                        // this to once per call.
                        if (Reauth())
                        {
                            attempt--;
                            continue;
                        }
                    }

                    // Non-retryable failures and the last attempt return null with the error
                    // already filled in.
                    if (attempt < MaxAttempts && IsRetryable(webex, errorCode))
                    {
                        _logger.Info($"Retry {attempt}/{MaxAttempts} for {path} in {RetryDelayMs} ms, status {errorCode}", nameof(Request));
                        System.Threading.Thread.Sleep(RetryDelayMs);
                        continue;
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    _logger.Error("Error on send request", ex, nameof(Request));
                    error = ex.Message;
                    errorCode = (int)HttpStatusCode.InternalServerError;
                    return null;
                }
            }

            return null;
        }

        private static bool IsRetryable(WebException webex, int errorCode)
        {
            // ReadWebException reports 500 when there is no HTTP response, so such transport
            // failures also take this branch.
            if (errorCode >= 500 && errorCode <= 599)
            {
                return true;
            }

            if (webex.Response is HttpWebResponse)
            {
                // HTTP response (4xx): do not retry.
                return false;
            }

            switch (webex.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.RequestCanceled:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return true;
                default:
                    return false;
            }
        }

        private static void ReadWebException(WebException webex, out string error, out int errorCode)
        {
            // Defaults to 500 and the exception message. A real HTTP status replaces the code, and
            // a readable error body replaces the text.
            _logger.Error("WebException on request", webex, nameof(ReadWebException));
            errorCode = (int)HttpStatusCode.InternalServerError;
            error = webex.Message;

            var httpResponse = webex.Response as HttpWebResponse;
            if (httpResponse != null)
            {
                errorCode = (int)httpResponse.StatusCode;
            }

            // Failures without a response (for example, a refused connection) have no body to read
            // and keep the defaults above.
            var stream = webex.Response?.GetResponseStream();
            if (stream == null)
            {
                return;
            }

            using (stream)
            using (var reader = new System.IO.StreamReader(stream))
            {
                string body;
                try
                {
                    // A failure while reading the body is logged and swallowed; the status code
                    // and exception message set above are kept.
                    body = reader.ReadToEnd();
                }
                catch (Exception ex)
                {
                    _logger.Error("Error on read WebException response", ex, nameof(ReadWebException));
                    return;
                }

                _logger.Error($"WebException response: {MaskForLog(body)}", null, nameof(ReadWebException));
                var formatted = FormatErrorBody(body);
                if (!string.IsNullOrEmpty(formatted))
                {
                    error = formatted;
                }
            }

            // Runs only when a body was read; the earlier return skips it, and Get and
            // RegisterCheck apply the same mapping for those cases.
            if (errorCode == 500)
            {
                error = "Отсутствует соединение с интернетом";
            }

            // An error text that contains the fixed host fragment is also replaced by the
            // no-connection message.
            if (error.Contains("probonus.pro"))
            {
                error = "Отсутствует соединение с интернетом";
            }
        }

        private static string FormatErrorBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            var trimmed = body.Trim();
            try
            {
                // An array body is read as ApiError items, e.g.
                // [{"code":"x","message":"y"},{"message":"z"}] gives "x: y; z". An empty array
                // falls through and the raw text is returned.
                if (trimmed.StartsWith("["))
                {
                    var list = JsonConvert.DeserializeObject<List<ApiError>>(trimmed);
                    if (list != null && list.Count > 0)
                    {
                        return string.Join("; ", list.Select(e => !string.IsNullOrEmpty(e.code)
                            ? (!string.IsNullOrEmpty(e.message) ? e.code + ": " + e.message : e.code)
                            : e.message));
                    }
                }

                // An object body is read in this order: a "detail" array of type and msg pairs,
                // then "message", then "code".
                if (trimmed.StartsWith("{"))
                {
                    var jo = JObject.Parse(trimmed);
                    // Example: {"detail":[{"type":"value_error","msg":"field required"}]} gives
                    // "value_error: field required"; entries with neither field are skipped.
                    var detail = jo["detail"] as JArray;
                    if (detail != null)
                    {
                        var parts = new List<string>();
                        foreach (var t in detail)
                        {
                            var msg = t?["msg"]?.ToString();
                            var type = t?["type"]?.ToString();
                            if (!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(msg))
                            {
                                parts.Add($"{type}: {msg}");
                            }
                            else if (!string.IsNullOrEmpty(msg))
                            {
                                parts.Add(msg);
                            }
                            else if (!string.IsNullOrEmpty(type))
                            {
                                parts.Add(type);
                            }
                        }

                        if (parts.Count > 0)
                        {
                            return string.Join("; ", parts);
                        }
                    }

                    var msgWhole = jo["message"]?.ToString();
                    if (string.IsNullOrEmpty(msgWhole) && jo["code"] != null)
                    {
                        msgWhole = jo["code"].ToString();
                    }

                    if (!string.IsNullOrEmpty(msgWhole))
                    {
                        return msgWhole;
                    }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON is logged here and the trimmed raw body is returned below.
                _logger.Error("Error on parse error response", ex, nameof(FormatErrorBody));
            }

            // Also reached when the body is plain text or a JSON shape the branches above do not
            // recognise.
            return trimmed;
        }

        private static string MaskForLog(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                // A null input is logged as an empty string; whitespace is returned unchanged.
                return json ?? "";
            }

            try
            {
                var token = JToken.Parse(json);
                MaskToken(token);
                // Re-serialized without indentation, so a masked body is logged on one line;
                // non-JSON text such as HTML is logged unchanged.
                return token.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                _logger.Error("Error on mask response", ex, nameof(MaskForLog));
                return json;
            }
        }

        private static void MaskToken(JToken token)
        {
            var obj = token as JObject;
            if (obj != null)
            {
                // Iterates over a copy of the property list while values are replaced.
                foreach (var prop in obj.Properties().ToList())
                {
                    if (SecretPropertyNames.Contains(prop.Name))
                    {
                        // The value is replaced whatever its type, so a secret holding an object
                        // or array is hidden whole; only "<empty>" or "<set>" shows whether it had
                        // content.
                        var s = prop.Value.Type == JTokenType.Null ? null : prop.Value.ToString();
                        prop.Value = string.IsNullOrEmpty(s) ? "<empty>" : "<set>";
                    }
                    else
                    {
                        // Non-secret properties are searched recursively, so secrets nested in
                        // objects or arrays are masked at any depth.
                        MaskToken(prop.Value);
                    }
                }

                return;
            }

            // Scalars other than object properties are left as they are.
            var arr = token as JArray;
            if (arr == null)
            {
                return;
            }

            foreach (var t in arr)
            {
                MaskToken(t);
            }
        }

        private static T Deserialize<T>(string response, ref string error, ref int errorCode)
        {
            // A blank body or the JSON literal null gives default(T) without calling the
            // serializer, e.g. null for Account or 0 for a number.
            if (string.IsNullOrWhiteSpace(response) || response.Trim() == "null")
            {
                return default(T);
            }

            // A body that is not valid JSON is reported like a local failure in Request.
            try
            {
                return JsonConvert.DeserializeObject<T>(response);
            }
            catch (JsonException ex)
            {
                error = ex.Message;
                errorCode = (int)HttpStatusCode.InternalServerError;
                return default(T);
            }
        }

        private static string Combine(string server, string path)
        {
            // Exactly one slash joins the two parts, e.g. "base/" and "/api/v0/auth/info" give
            // "base/api/v0/auth/info"; a null server yields a path starting with "/".
            return (server ?? "").TrimEnd('/') + "/" + (path ?? "").TrimStart('/');
        }

        private static string DigitsOnly(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                // char.IsDigit also accepts non-Latin Unicode decimal digits, which are kept as
                // they are.
                if (char.IsDigit(c))
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        private static void NormalizePhones(List<PhoneInput> phones)
        {
            if (phones == null)
            {
                return;
            }

            foreach (var phone in phones)
            {
                if (phone != null && !string.IsNullOrEmpty(phone.number))
                {
                    // Example: "8 (900) 12-34" becomes "+89001234". A number with no digits
                    // becomes just "+", and null or empty numbers are left untouched.
                    phone.number = "+" + DigitsOnly(phone.number);
                }
            }
        }
    }
}
