/*
 * Keeps the licence state by talking to an account server over HTTP. A sign-in, by e-mail and
 * password or by device code, stores the returned token in account.json. Every path then ends in
 * Confirm, which asks the server for the licence status and keeps it in a static field shared by
 * all instances, but only when the licence is active and has not yet ended. IsActivated reads that
 * field first and, once per instance, falls back to checking the stored token. Failures travel as
 * RefusedException, which Run or the device flow's catch turns into a failed ActivationResult
 * whose message is also kept in LastMessage.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalteVio.Model;

namespace RalteVio.Services
{
    /// <summary>
    /// The licence, as the account server grants it. The server's address is "serverUrl" in
    /// account.json in <see cref="PluginPaths.UserDataDirectory"/>; the same file keeps the token of
    /// the last sign-in. A stored token counts only once the server confirms it in this session.
    /// </summary>
    public class ActivationService
    {
        /// <summary>
        /// One client serves all calls; its 20-second timeout surfaces as TaskCanceledException,
        /// which Send turns into a refusal.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>The licence the server confirmed in this Revit session; null until it does.</summary>
        private static Licence? _confirmed;

        /// <summary>Set once this instance has asked the server about the stored token.</summary>
        private bool _checked;

        /// <summary>The message of the last check or sign-in (the server's refusal among them).</summary>
        public string? LastMessage { get; private set; }

        /// <summary>
        /// Null whenever no unexpired confirmed licence is held; unlike IsActivated, reading it
        /// never asks the server.
        /// </summary>
        public string? Tariff => Current()?.Tariff;

        public static string SettingsPath => Path.Combine(PluginPaths.UserDataDirectory, "account.json");

        /// <summary>
        /// The server is asked at most once per instance, and only while no unexpired licence is
        /// held. A licence that ends later in the same instance makes this return false without a
        /// new check, while a new instance may check again.
        /// </summary>
        public bool IsActivated()
        {
            if (Current() != null) return true;
            if (!_checked)
            {
                _checked = true;
                // Refresh records its outcome in LastMessage; its result is otherwise ignored, and
                // the answer comes from the static licence it may have set.
                Refresh();
            }
            return Current() != null;
        }

        /// <summary>
        /// May trigger the one-time server check through IsActivated.
        /// </summary>
        public DateTime? ActiveUntil() => IsActivated() ? Current()?.Until : null;

        public bool CanUseTools() => IsActivated();

        /// <summary>Asks the server about the stored token.</summary>
        private ActivationResult Refresh()
        {
            return Run(() =>
            {
                var token = LoadSettings().Token;
                // Without a stored token no request is made at all.
                if (string.IsNullOrEmpty(token))
                    throw new RefusedException("Вход не выполнен: войдите в учётную запись или начните пробный период.");
                return Confirm(token);
            });
        }

        /// <summary>Signs in with e-mail and password; startTrial asks the server for a trial.</summary>
        public ActivationResult SignIn(string email, string password, bool startTrial)
        {
            return Run(() =>
            {
                if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
                    throw new RefusedException("Введите e-mail и пароль.");
                // The e-mail is trimmed but the password is sent as typed, and no bearer token is
                // attached.
                var raw = Send("api/auth/login", new AccountAuthRequest { Email = email.Trim(), Password = password, StartTrial = startTrial }, null);
                // A non-success status leaves reply null, so the refusal falls to Refusal(raw):
                // the server's own words from the body, else the status code and reason.
                var reply = raw.IsSuccess ? Read<AccountApiResponse>(raw.Body) : null;
                // An error field in a successful reply wins over any token it also carries.
                if (!string.IsNullOrEmpty(reply?.Error)) throw new RefusedException(reply.Error);
                if (string.IsNullOrEmpty(reply?.Token)) throw new RefusedException(Refusal(raw));
                // The token is written to account.json before the server confirms it, so a later
                // Refresh retries the same token even if this confirmation fails. The stored user
                // name falls back from display name to the user's e-mail, then the reply's e-mail,
                // then the trimmed input.
                return Confirm(SaveToken(reply.Token, reply.User?.DisplayName ?? reply.User?.Email ?? reply.Email ?? email.Trim()));
            });
        }

        /// <summary>
        /// Device login: the server hands out a code, showCode(userCode, verificationUrl) shows it,
        /// and the server is polled until the login is approved, denied or expired.
        /// </summary>
        public async Task<ActivationResult> SignInWithDeviceAsync(Action<string, string> showCode, CancellationToken cancellation)
        {
            try
            {
                // The blocking HTTP calls run on the thread pool so the caller's thread is not
                // held. A RefusedException from them surfaces through the await unwrapped and is
                // caught below.
                var device = await Task.Run(StartDevice);
                // showCode runs on the caller's context, before any poll is sent.
                showCode(device.UserCode ?? string.Empty, device.VerificationUrl ?? string.Empty);
                // A missing or zero interval from the server becomes one second.
                var interval = Math.Max(1, device.Interval);
                while (true)
                {
                    // Cancellation is seen only here, while waiting; a poll already sent runs to
                    // its end.
                    await Task.Delay(TimeSpan.FromSeconds(interval), cancellation);
                    var (kind, text, user) = await Task.Run(() => Poll(device.DeviceCode!));
                    switch (kind)
                    {
                        case DeviceLoginPollKind.Pending:
                            continue;
                        case DeviceLoginPollKind.SlowDown:
                            // The added delay stays for the rest of the login: an interval of 5
                            // after two slow-down answers becomes 15 seconds.
                            interval += 5;
                            continue;
                        case DeviceLoginPollKind.Approved:
                            // On approval the text is the token. Saving and confirming go through
                            // Run, so a refused licence returns a failed result rather than
                            // throwing.
                            return await Task.Run(() => Run(() => Confirm(SaveToken(text, user))));
                        default:
                            // Denied, expired and any other failure end the login with the
                            // server's message.
                            throw new RefusedException(text);
                    }
                }
            }
            catch (RefusedException ex)
            {
                return Remember(ActivationResult.Fail(ex.Message));
            }
            catch (OperationCanceledException)
            {
                // The TaskCanceledException from Task.Delay derives from
                // OperationCanceledException and lands here.
                return Remember(ActivationResult.Fail("Вход через браузер отменён."));
            }
        }

        private DeviceStartResponse StartDevice()
        {
            var request = new DeviceStartRequest
            {
                Client = "RALTEVIO",
                DeviceName = Environment.MachineName,
                PluginVersion = AppInfo.FullAssemblyVersion
            };
            var raw = Send("api/device/start", request, null);
            var device = raw.IsSuccess ? Read<DeviceStartResponse>(raw.Body) : null;
            // A missing device code, from a refused status or an unreadable body, ends the flow
            // before showCode is called.
            if (string.IsNullOrEmpty(device?.DeviceCode)) throw new RefusedException(Refusal(raw));
            return device;
        }

        /// <summary>One poll; the text is the token when approved, otherwise the server's message.</summary>
        private (DeviceLoginPollKind Kind, string Text, string? User) Poll(string deviceCode)
        {
            var raw = Send("api/device/poll", new DevicePollRequest { DeviceCode = deviceCode }, null);
            if (raw.IsSuccess)
            {
                var reply = Read<AccountApiResponse>(raw.Body);
                // A successful status without a token counts as a failure, not as still pending.
                return string.IsNullOrEmpty(reply?.Token)
                    ? (DeviceLoginPollKind.Failed, Refusal(raw), null)
                    : (DeviceLoginPollKind.Approved, reply.Token, reply.User?.DisplayName ?? reply.User?.Email ?? reply.Email);
            }

            // Only these four error codes are told apart; an unreadable body or any other code
            // gives Failed, which ends the login.
            var kind = Read<ApiErrorResponse>(raw.Body)?.Error switch
            {
                "authorization_pending" => DeviceLoginPollKind.Pending,
                "slow_down" => DeviceLoginPollKind.SlowDown,
                "access_denied" => DeviceLoginPollKind.Denied,
                "expired_token" => DeviceLoginPollKind.Expired,
                _ => DeviceLoginPollKind.Failed
            };
            return (kind, Refusal(raw), null);
        }

        /// <summary>The server's word on a token: only an active licence with a future end counts.</summary>
        private ActivationResult Confirm(string token)
        {
            // Cleared first, so a refused or failed check also drops any licence confirmed earlier
            // in the session.
            _confirmed = null;
            // A null body makes this a GET that carries the token as a bearer header.
            var raw = Send("api/license", null, token);
            var status = raw.IsSuccess ? Read<LicenceStatus>(raw.Body) : null;
            if (status == null) throw new RefusedException(Refusal(raw));
            // A date-only activeUntil parses as midnight at the start of that day, so the licence
            // lapses as that day begins.
            if (!status.Active || !DateTime.TryParse(status.ActiveUntil, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var until))
                throw new RefusedException("Лицензия не активна.");
            // An end at or before the present moment is refused, with the date in the message.
            if (until <= DateTime.Now)
                throw new RefusedException("Срок лицензии истёк " + until.ToString("dd.MM.yyyy") + ".");

            _confirmed = new Licence(until, status.Tariff);
            return ActivationResult.Ok("Лицензия активна до " + until.ToString("dd.MM.yyyy") + ".", until);
        }

        private static Licence? Current()
        {
            var licence = _confirmed;
            // Reads the shared field once, so a Confirm clearing it can't slip between the null
            // check and the date check. A licence that passes its end mid-session stops counting
            // without a server call.
            return licence != null && licence.Until > DateTime.Now ? licence : null;
        }

        private ActivationResult Run(Func<ActivationResult> flow)
        {
            // Only RefusedException becomes a failed result; other exceptions, such as a file
            // error in SaveToken, reach the caller and leave LastMessage unchanged.
            try { return Remember(flow()); }
            catch (RefusedException ex) { return Remember(ActivationResult.Fail(ex.Message)); }
        }

        private ActivationResult Remember(ActivationResult result)
        {
            LastMessage = result.Message;
            return result;
        }

        private static ApiRawResponse Send(string path, object? body, string? token)
        {
            // A missing or non-http server address is refused before any request is built.
            var server = ServerUri()
                ?? throw new RefusedException("Адрес сервера учётных записей не задан: укажите serverUrl в " + SettingsPath + ".");

            // Any body makes the call a POST of its JSON.
            using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, new Uri(server, path));
            if (body != null) request.Content = new StringContent(Write(body), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            try
            {
                // A synchronous send: a non-success status does not throw but comes back in
                // StatusCode for the caller to judge.
                using var response = Http.Send(request);
                using var reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8);
                return new ApiRawResponse { StatusCode = (int)response.StatusCode, Reason = response.ReasonPhrase ?? string.Empty, Body = reader.ReadToEnd() };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
            {
                // Only transport failures and timeouts become refusals here, and the message names
                // the server address.
                throw new RefusedException("Нет связи с сервером учётных записей (" + server + "): " + ex.Message);
            }
        }

        /// <summary>"serverUrl" of account.json as an http(s) address; null when it is unset or not one.</summary>
        internal static Uri? ServerUri() =>
            Uri.TryCreate(LoadSettings().ServerUrl?.TrimEnd('/') + "/", UriKind.Absolute, out var server) && server.Scheme.StartsWith("http") ? server : null;

        /// <summary>
        /// For example, a refusal whose body carries no readable message gives the fixed prefix
        /// followed by the status code and reason phrase.
        /// </summary>
        private static string Refusal(ApiRawResponse raw) =>
            ServerWords(raw.Body) ?? "Сервер учётных записей отказал: " + raw.StatusCode + " " + raw.Reason;

        /// <summary>The server's own words for a refusal: message, detail or error, whichever it sent.</summary>
        internal static string? ServerWords(string? body)
        {
            // Read yields null for a body it can't parse, and then every candidate below is null.
            var error = Read<ApiErrorResponse>(body);
            // The first non-blank of message, detail and error is taken, in that order.
            foreach (var text in new[] { error?.Message, error?.Detail, error?.Error })
                if (!string.IsNullOrWhiteSpace(text)) return text;
            return null;
        }

        private static string SaveToken(string token, string? user)
        {
            // Starts from the current file so that serverUrl survives the rewrite.
            var settings = LoadSettings();
            settings.Token = token;
            settings.User = user;
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, Write(settings));
            // Returns the token so the caller can chain it straight into Confirm.
            return token;
        }

        internal static AccountSettings LoadSettings()
        {
            // A missing file, or one that fails to parse, gives empty settings, so there is no
            // server address and no token.
            return File.Exists(SettingsPath) ? Read<AccountSettings>(File.ReadAllText(SettingsPath)) ?? new AccountSettings() : new AccountSettings();
        }

        internal static T? Read<T>(string? json) where T : class
        {
            try
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty));
                // Only SerializationException becomes null; any other error reaches the caller.
                return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
            }
            catch (SerializationException)
            {
                return null;
            }
        }

        internal static string Write(object value)
        {
            using var stream = new MemoryStream();
            // Serialized by the runtime type, so a derived object writes its own members.
            new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// The one exception the flows use for an expected refusal; its message is what the user
        /// sees.
        /// </summary>
        private sealed class RefusedException : Exception
        {
            public RefusedException(string message) : base(message) { }
        }

        private sealed class Licence
        {
            public Licence(DateTime until, string? tariff)
            {
                Until = until;
                Tariff = tariff;
            }

            public DateTime Until { get; }
            public string? Tariff { get; }
        }

        /// <summary>account.json: the server, and the session token and user name of the last sign-in.</summary>
        [DataContract]
        internal sealed class AccountSettings
        {
            /// <summary>
            /// EmitDefaultValue = false leaves null members out of the file rather than writing
            /// them as null.
            /// </summary>
            [DataMember(Name = "serverUrl", EmitDefaultValue = false)]
            public string? ServerUrl { get; set; }

            [DataMember(Name = "token", EmitDefaultValue = false)]
            public string? Token { get; set; }

            /// <summary>The name the server gave the signed-in user (comments and tasks carry it).</summary>
            [DataMember(Name = "user", EmitDefaultValue = false)]
            public string? User { get; set; }
        }

        [DataContract]
        private sealed class DeviceStartResponse
        {
            [DataMember(Name = "deviceCode")]
            public string? DeviceCode { get; set; }

            [DataMember(Name = "userCode")]
            public string? UserCode { get; set; }

            [DataMember(Name = "verificationUrl")]
            public string? VerificationUrl { get; set; }

            /// <summary>Seconds between polls.</summary>
            [DataMember(Name = "interval")]
            public int Interval { get; set; }
        }

        [DataContract]
        private sealed class DevicePollRequest
        {
            [DataMember(Name = "deviceCode")]
            public string? DeviceCode { get; set; }
        }

        [DataContract]
        private sealed class LicenceStatus
        {
            /// <summary>
            /// A missing active field reads as false, which Confirm refuses.
            /// </summary>
            [DataMember(Name = "active")]
            public bool Active { get; set; }

            [DataMember(Name = "tariff")]
            public string? Tariff { get; set; }

            /// <summary>ISO 8601 date or date and time.</summary>
            [DataMember(Name = "activeUntil")]
            public string? ActiveUntil { get; set; }
        }
    }
}
