/*
 * Talks to a remote generation service over HTTPS: it signs in, submits image jobs, polls them to
 * completion and saves or downloads what they return. Nearly all JSON calls go through Request,
 * which adds the fixed identity headers and the sign-in token, bounds each call with its own
 * cancellation timeout and turns transport and HTTP failures into DGError. Login sets Token and
 * Account, and the action and font methods refuse to start without a token. RunAction and
 * GenerateFont submit first and then hand the returned job id to AwaitJob or AwaitFontJob. Those
 * loops poll every PollIntervalS seconds until they get a final state, hit a deadline or see too
 * many failures in a row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DesignGrabberDocker
{
    // HTTPS client for the Design Grabber API.
    internal class DgClient
    {
        // ---- identity ---------------------------------------------------------------
        private const string PluginOrigin = "https://illustrator-plugin.designgrabber.local";
        /// <summary>
        /// These values are sent as Origin, Referer and User-Agent on every request, by both
        /// Request and AddHeaders.
        /// </summary>
        private const string UserAgent = "DesignGrabber-Illustrator-Plugin/1.0";

        // Poll interval, the job deadlines and the limit on consecutive transient failures.
        private const double PollIntervalS = 2.5;
        /// <summary>
        /// Deadlines in seconds; the give-up message divides by 60, so 1200 reports 20 minutes and
        /// 300 reports 5.
        /// </summary>
        private const int PollTimeoutS = 1200;
        private const int PollTimeoutFastS = 300;
        private const int MaxConsecutiveFailures = 60;
        /// <summary>
        /// Status 0 stands for no HTTP answer at all, because Request throws with status 0 on both
        /// a timeout and a failed connection.
        /// </summary>
        private static readonly HashSet<int> TransientStatuses
            = new HashSet<int> { 0, 408, 500, 502, 503, 504 };

        // Slow designer tools keep the longer bound; every other tool uses PollTimeoutFastS.
        private static readonly HashSet<string> SlowToolIds = new HashSet<string>
        {
            "ai-designer-layers", "ai-designer-layers-2k", "ai-designer-layers-evolink"
        };

        // Only the submit is retried, and only after a connection failure.
        private const int SubmitRetryAttempts = 3;
        /// <summary>
        /// The wait grows with the attempt number: 1.5 s after the first failure and 3 s after the
        /// second; a third failure is rethrown.
        /// </summary>
        private const double SubmitRetryBackoffS = 1.5;
        // Upper bound on waiting for a font job.
        private const int FontPollTimeoutS = 420;

        /// <summary>
        /// Read once per process; a DG_BASE_URL that is unset or only whitespace falls back to the
        /// built-in host, and otherwise its trimmed value is used.
        /// </summary>
        public static readonly string DefaultBaseUrl =
            string.IsNullOrEmpty((Environment.GetEnvironmentVariable("DG_BASE_URL") ?? "").Trim())
                ? "https://dg-server.example"
                : Environment.GetEnvironmentVariable("DG_BASE_URL").Trim();

        public readonly string BaseUrl;
        public string Token;               // sign-in token (x-auth-token), null when signed out
        public Account Account;            // identity from login / sync; null until then

        /// <summary>
        /// Replaced by NewHttp, so code holding a reference to an older client must not rely on it
        /// staying usable.
        /// </summary>
        private HttpClient http;

        static DgClient()
        {
            // The OR adds TLS 1.2 to the enabled protocols and keeps the ones already set; it runs
            // once, before any DgClient exists.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        }

        public DgClient(string baseUrl = null)
        {
            // A null argument uses DefaultBaseUrl.
            BaseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            NewHttp();
        }

        // A fresh connection pool after a connect failure.
        private void NewHttp()
        {
            // The old client is disposed before it is replaced, so its pooled connections are
            // released.
            if (http != null) http.Dispose();
            // The client-wide timeout is switched off, so the per-call CancellationTokenSource is
            // the only time limit on a request.
            http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        // ---- Request ----------------------------------------------------------------
        // One HTTPS call returning the decoded JSON response.
        //
        // Every request takes a strict timeout; a connection that cannot open or finish
        // surfaces as a DGError.
        private async Task<object> Request(HttpMethod method, string path, object body, bool auth, int timeoutS)
        {
            // The path is appended to BaseUrl as given, so callers pass root-relative paths that
            // start with "/".
            var req = new HttpRequestMessage(method, BaseUrl + path);

            req.Headers.TryAddWithoutValidation("Origin", PluginOrigin);
            req.Headers.TryAddWithoutValidation("Referer", PluginOrigin + "/");
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            // The token is sent only when the call asks for auth and one is set; Login passes auth
            // false so a stale token is not sent.
            if (auth && !string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("x-auth-token", Token);

            // A null body sends no content at all; Post swaps null for an empty object so its
            // requests carry "{}".
            if (body != null)
                req.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");

            // Disposing the source ends its timer once the call finishes, whichever way it
            // finishes.
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutS)))
            {
                HttpResponseMessage resp;
                string text;
                try
                {
                    // SendAsync buffers the whole response body by default, so the timeout covers
                    // the body download as well as the headers.
                    resp = await http.SendAsync(req, cts.Token);
                    text = await resp.Content.ReadAsStringAsync();
                }
                catch (TaskCanceledException)
                {
                    // Cancellation here comes from the timeout token, so it is reported as a slow
                    // server, with status 0 and no connection flag.
                    throw new DGError(BaseUrl + " did not respond in time.", 0, false, 0, false);
                }
                catch (HttpRequestException ex)
                {
                    // Only this path passes true as the last argument, which marks the error as a
                    // connection failure for the submit retry in RunAction.
                    throw new DGError(ConnectMessage(ex), 0, false, 0, true);
                }
                object doc;
                // A body that is not JSON, such as an HTML error page, becomes an empty object, so
                // the status check below still runs.
                try { doc = Json.Parse(text); }
                catch { doc = new Dictionary<string, object>(); }

                // Success returns the decoded document whatever its shape; callers read the fields
                // they need from it.
                if (!resp.IsSuccessStatusCode)
                {
                    // The error field may be an object with message, refunded and creditsRefunded,
                    // or a bare string used as the message.
                    var errObj = Json.Get(doc, "error");
                    string msg = errObj is Dictionary<string, object> ? Json.Str(errObj, "message")
                                 : (errObj as string ?? "");
                    // For example, a 502 with no usable error text gives "Request failed (502)."
                    if (msg.Length == 0) msg = "Request failed (" + (int)resp.StatusCode + ").";
                    throw new DGError(msg, (int)resp.StatusCode,
                        errObj is Dictionary<string, object> && Json.Bool(errObj, "refunded"),
                        errObj is Dictionary<string, object> ? Json.Int(errObj, "creditsRefunded") : 0, false);
                }
                return doc;
            }
        }

        // Windows error 10013 (WSAEACCES) on connect means something on this PC, such as a
        // firewall or antivirus, is blocking the program from reaching the server.
        private string ConnectMessage(Exception ex)
        {
            // Walks the whole chain of inner exceptions, because the socket error usually sits
            // below the HttpRequestException wrapper.
            for (var e = ex; e != null; e = e.InnerException)
                if (e is System.Net.Sockets.SocketException && ((System.Net.Sockets.SocketException)e).ErrorCode == 10013)
                    return "This PC is blocking CorelDRAW from reaching the Design Grabber server " +
                        "(Windows error 10013). It is your firewall or antivirus, not your account or " +
                        "our server.\n\nFix: allow CorelDRW.exe through Windows Firewall (Private + " +
                        "Public), and in your antivirus turn off web / network protection for CorelDRAW " +
                        "(or add " + BaseUrl + " as trusted), then sign in again.\n\nCheck: if " + BaseUrl +
                        " opens in your browser but not here, it is a per-program block.";
            // Other connect failures report the deepest inner message, which usually names the
            // actual network cause.
            return "Could not reach " + BaseUrl + ": " + Inner(ex);
        }

        /// <summary>
        /// Returns the innermost exception's message; with no inner exception it is the exception's
        /// own message.
        /// </summary>
        private static string Inner(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }

        // ---- typed API methods ------------------------------------------------------
        private Task<object> Post(string path, object body, bool auth = true, int timeoutS = 120)
        {
            // The default 120 s timeout applies unless a caller passes its own.
            return Request(HttpMethod.Post, path, body ?? new Dictionary<string, object>(), auth, timeoutS);
        }

        private Task<object> Get(string path, int timeoutS = 60)
        {
            // Every GET sends the token when one is set.
            return Request(HttpMethod.Get, path, null, true, timeoutS);
        }

        private static Account ToAccount(object user, string fallbackEmail)
        {
            // If the user object has no email field, the email typed at login is used; Sync passes
            // an empty fallback.
            return new Account
            {
                Email = Json.Has(user, "email") ? Json.Str(user, "email") : fallbackEmail,
                Name = Json.Str(user, "name"),
                Credits = Json.Int(user, "credits"),
                IsAdmin = Json.Bool(user, "isAdmin"),
            };
        }

        public async Task<Account> Login(string email, string password)
        {
            // Sent without the token header, so a signed-out or expired token cannot interfere
            // with a new login.
            var login = await Post("/api/auth/login", new Dictionary<string, object>
            {
                { "email", email }, { "password", password },
            }, false, 120);
            string token = Json.Str(login, "token");
            // Token and Account stay as they were when no token comes back, so a failed login does
            // not half sign in.
            if (token.Length == 0) throw new DGError("The server did not return a session token.", 0, false, 0, false);
            Token = token;
            Account = ToAccount(Json.Get(login, "user"), email);
            return Account;
        }

        // GET /api/user/sync refreshes the signed-in identity and balance.
        public async Task<Account> Sync()
        {
            if (string.IsNullOrEmpty(Token))
                throw new DGError("Not signed in.", 0, false, 0, false);
            // A rejected token shows up here as a DGError from Request carrying the HTTP status.
            var sync = await Get("/api/user/sync");
            var user = Json.Get(sync, "user");
            // A successful reply without a non-empty user object is treated as an expired session;
            // Token is left set.
            if (!(user is Dictionary<string, object>) || Json.Obj(user).Count == 0)
                throw new DGError("Session expired. Please sign in again.", 0, false, 0, false);
            Account = ToAccount(user, "");
            return Account;
        }

        public void SignOut()
        {
            // Only clears local state; no request is sent to the server.
            Token = null;
            Account = null;
        }

        // ---- RunAction --------------------------------------------------------------
        // One generate-job call: submit, poll until done, hand back the result.
        // operationType / provider / model / toolId / options are forwarded as-is.
        public async Task<RunPayload> RunAction(string imagePath, string prompt, string operationType,
            string provider, string model, string toolId, Dictionary<string, object> options, Action<string> onStatus)
        {
            if (string.IsNullOrEmpty(Token))
                throw new DGError("Sign in before running an action.", 0, false, 0, false);

            // The body is built once, so every submit retry resends the same requestId and the
            // image is read and encoded only once.
            var body = new Dictionary<string, object>
            {
                { "requestId", Guid.NewGuid().ToString("N") },
                { "imageBase64", EncodeImage(imagePath) },
                { "prompt", prompt ?? "" },
                { "operationType", operationType ?? "" },
                { "options", options ?? new Dictionary<string, object>() },
                { "provider", provider ?? "" },
                { "model", model ?? "" },
                { "toolId", toolId ?? "" },
            };

            Say(onStatus, "Uploading artwork…");

            // The one retried call in the client.
            object created = null;
            // The loop ends either at the break after a successful post or at a throw; it never
            // runs past the last attempt without one.
            for (int attempt = 1; attempt <= SubmitRetryAttempts; attempt++)
            {
                bool retry = false;
                try
                {
                    created = await Post("/api/generate-job", body, true, 180);
                    break;
                }
                catch (DGError e)
                {
                    // Timeouts and HTTP error statuses are not retried, only connection failures,
                    // and the last attempt always rethrows.
                    if (!e.Connection || attempt == SubmitRetryAttempts) throw;
                    Say(onStatus, "Connection dropped, retrying (" + attempt + "/" + (SubmitRetryAttempts - 1) + ")…");
                    // A new HttpClient gives the next attempt fresh connections instead of the
                    // pooled ones that just failed.
                    NewHttp();
                    retry = true;
                }
                // The delay runs outside the catch block, after the client has been replaced.
                if (retry) await Task.Delay(TimeSpan.FromSeconds(SubmitRetryBackoffS * attempt));
            }

            // A submit that already carries result or layers finished synchronously, so no polling
            // is done.
            if (Json.Has(created, "result") || Json.Has(created, "layers"))
                return ToPayload(created);

            string jobId = Json.Str(created, "jobId");
            if (jobId.Length == 0)
                throw new DGError("The server accepted the job but returned no job id.", 0, false, 0, false);
            // A missing toolId is treated as an empty string, which picks the fast deadline.
            int timeoutS = SlowToolIds.Contains(toolId ?? "") ? PollTimeoutS : PollTimeoutFastS;
            return await AwaitJob(jobId, onStatus, timeoutS);
        }

        private static RunPayload ToPayload(object data)
        {
            var payload = new RunPayload();
            int i = 0;
            // i counts every entry, skipped ones included, so an unnamed third entry is called
            // "Layer 3" even when the first was dropped.
            foreach (var item in Json.Arr(Json.Get(data, "layers")))
            {
                i++;
                if (!(item is Dictionary<string, object>)) continue;
                // result is read first and image is the fallback; entries with neither are
                // skipped.
                var image = Json.Has(item, "result") ? Json.Str(item, "result") : Json.Str(item, "image");
                if (image.Length == 0) continue;
                payload.Layers.Add(new LayerResult
                {
                    Name = Json.Has(item, "name") ? Json.Str(item, "name") : ("Layer " + i),
                    Image = image,
                    BoundingBox = Json.Get(item, "boundingBox"),
                });
            }
            // The first key present wins, in the order result, resultUrl, resultText.
            foreach (string key in new[] { "result", "resultUrl", "resultText" })
                if (Json.Has(data, key)) { payload.Result = Json.Str(data, key); break; }
            payload.ResultType = Json.Str(data, "resultType");
            // recoveryId names a recoverable result that AckRecovery confirms later.
            payload.RecoveryId = Json.Str(data, "recoveryId");
            return payload;
        }

        // Confirms a recovered result so it is not offered again; failures are ignored.
        public async Task AckRecovery(string recoveryId)
        {
            // With no id there is nothing to confirm, so no request is made.
            if (string.IsNullOrEmpty(recoveryId)) return;
            try { await Post("/api/recoverable/" + recoveryId + "/ack", null); }
            catch (DGError) { }
        }

        private async Task<RunPayload> AwaitJob(string jobId, Action<string> onStatus, int timeoutS)
        {
            var started = DateTime.UtcNow;
            // The deadline is checked only at the top of each pass, so the real wait can run past
            // it by one delay plus one request.
            var deadline = started.AddSeconds(timeoutS);
            int failures = 0;

            while (true)
            {
                // The error status is 0 and refunded is false, because the job's outcome is
                // unknown at this point.
                if (DateTime.UtcNow > deadline)
                    throw new DGError("Gave up waiting after " + (timeoutS / 60) + " minutes (job " + jobId +
                        "). The run may still finish, and may already have been charged. Open the web app and " +
                        "look for an Unclaimed Result before running this again, or you will pay for it twice.",
                        0, false, 0, false);

                // The delay comes before every poll, including the first, so a job is never polled
                // right after it is submitted.
                await Task.Delay(TimeSpan.FromSeconds(PollIntervalS));

                object doc;
                try { doc = await Get("/api/generate-job/" + jobId, 180); }
                catch (DGError e)
                {
                    // A connect failure and a transient server status both poll again;
                    // the job may still finish and charge, so the message carries the job id.
                    if (TransientStatuses.Contains(e.Status))
                    {
                        // Only failures in a row count: any successful poll resets the counter
                        // below, and non-transient errors such as 401 or 404 are rethrown at once.
                        failures++;
                        Say(onStatus, "Server busy (" + (e.Status == 0 ? "no response" : e.Status.ToString()) + "), retrying…");
                        if (failures >= MaxConsecutiveFailures)
                            throw new DGError("Lost contact with the server " + failures + " times in a row (job " +
                                jobId + "). The run may still finish and may already have been charged — check " +
                                "the web app for an Unclaimed Result before running it again.", e.Status, false, 0, false);
                        continue;
                    }
                    throw;
                }
                // A reply of any status other than completed, failed or error just leads to
                // another poll.
                failures = 0;

                // The status is lowercased so "Completed" and "COMPLETED" also match the checks
                // below.
                string status = Json.Str(doc, "status").ToLowerInvariant();
                if (status.Length > 0)
                {
                    var elapsed = DateTime.UtcNow - started;
                    // The first letter is capitalised and the elapsed time is shown as minutes and
                    // seconds; for example, "running" after 125 s shows "Running… 2:05".
                    Say(onStatus, char.ToUpper(status[0]) + status.Substring(1) + "… "
                        + (int)elapsed.TotalMinutes + ":" + elapsed.Seconds.ToString("00"));
                }

                if (status == "completed")
                {
                    if (!Json.Has(doc, "result") && !Json.Has(doc, "layers"))
                        throw new DGError("The job completed but returned no image.", 0, false, 0, false);
                    return ToPayload(doc);
                }
                // A failed job is reported with status 0, and the refund details come from the
                // job's error object when there is one.
                if (status == "failed" || status == "error")
                {
                    var err = Json.Get(doc, "error");
                    string message = err is Dictionary<string, object> ? Json.Str(err, "message")
                                     : (err as string ?? "");
                    throw new DGError(message.Length > 0 ? message : "The job failed.",
                        0,
                        err is Dictionary<string, object> && Json.Bool(err, "refunded"),
                        err is Dictionary<string, object> ? Json.Int(err, "creditsRefunded") : 0, false);
                }
            }
        }

        // ---- GenerateFont -----------------------------------------------------------
        // Submits an image to the mix-font route, waits for the font job when the answer
        // carries no font yet, then downloads the font file.
        public async Task<FontResult> GenerateFont(string imagePath, Action<string> onStatus)
        {
            if (string.IsNullOrEmpty(Token))
                throw new DGError("Sign in before running an action.", 0, false, 0, false);

            Say(onStatus, "Uploading image…");
            var body = new Dictionary<string, object> { { "imageBase64", EncodeImage(imagePath) } };
            var response = await Post("/api/mixfont-generate", body, true, 180);
            // When the first answer already has ttfUrl, no polling is done and the font is
            // downloaded at once.
            string ttfUrl = Json.Str(response, "ttfUrl").Trim();
            string fontName = Json.Str(response, "fontName");
            int charged = Json.Int(response, "charged");
            // Without a ttfUrl the answer must carry a jobId, and the job is then polled until it
            // finishes.
            if (ttfUrl.Length == 0)
            {
                string jobId = Json.Str(response, "jobId").Trim();
                if (jobId.Length == 0)
                    throw new DGError("The server did not start a font job.", 0, false, 0, false);
                // Only the first 8 characters of the job id are shown in the status text; the full
                // id is used for polling and in errors.
                Say(onStatus, "Font job " + jobId.Substring(0, Math.Min(8, jobId.Length)) + " started - waiting for the font…");
                var finished = await AwaitFontJob(jobId, onStatus);
                ttfUrl = Json.Str(finished, "ttfUrl").Trim();
                // Name and charge from the finished job replace the first answer's values only
                // when they are present and non-zero or non-empty.
                if (Json.Str(finished, "fontName").Length > 0) fontName = Json.Str(finished, "fontName");
                if (Json.Int(finished, "charged") > 0) charged = Json.Int(finished, "charged");
                if (ttfUrl.Length == 0)
                    throw new DGError("The font job " + jobId + " finished without a font file.", 0, false, 0, false);
            }

            Say(onStatus, "Downloading font…");
            // ttfUrl is appended to BaseUrl, so it is expected to be a root-relative path.
            var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + ttfUrl);
            AddHeaders(req);
            byte[] bytes;
            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                HttpResponseMessage resp;
                try
                {
                    resp = await http.SendAsync(req, cts.Token);
                }
                catch (TaskCanceledException)
                {
                    throw new DGError("The font download timed out.", 0, false, 0, false);
                }
                catch (HttpRequestException ex)
                {
                    throw new DGError("Could not download the font: " + Inner(ex), 0, false, 0, true);
                }
                // A non-success download throws with the real HTTP status but not as a connection
                // failure, so it is not retried.
                if (!resp.IsSuccessStatusCode)
                    throw new DGError("Could not download the font (" + (int)resp.StatusCode + ").", (int)resp.StatusCode, false, 0, false);
                bytes = await resp.Content.ReadAsByteArrayAsync();
            }
            // An empty font name becomes "custom-font".
            return new FontResult { Bytes = bytes, FontName = fontName.Length == 0 ? "custom-font" : fontName, Charged = charged };
        }

        // Shared headers for a raw HttpClient request.
        private void AddHeaders(HttpRequestMessage req)
        {
            // These are the same headers Request sets, but the token is added whenever one exists,
            // with no auth switch.
            req.Headers.TryAddWithoutValidation("Origin", PluginOrigin);
            req.Headers.TryAddWithoutValidation("Referer", PluginOrigin + "/");
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            if (!string.IsNullOrEmpty(Token))
                req.Headers.TryAddWithoutValidation("x-auth-token", Token);
        }

        private async Task<object> AwaitFontJob(string jobId, Action<string> onStatus)
        {
            var started = DateTime.UtcNow;
            int failures = 0;
            while (true)
            {
                // Elapsed time is checked instead of a fixed deadline; 420 / 60 shows "7 minutes"
                // in the message.
                if ((DateTime.UtcNow - started).TotalSeconds > FontPollTimeoutS)
                    throw new DGError("Still waiting for font job " + jobId + " after " + (FontPollTimeoutS / 60) + " minutes. The server stops a font job at 5 minutes and refunds it; check your balance before running it again.", 0, false, 0, false);
                // The same 2.5 s interval as AwaitJob, applied before each poll.
                await Task.Delay(TimeSpan.FromSeconds(PollIntervalS));
                object doc = null;
                int status = 0;
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/mixfont-generate/" + jobId);
                    AddHeaders(req);
                    using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60)))
                    {
                        var resp = await http.SendAsync(req, cts.Token);
                        status = (int)resp.StatusCode;
                        string text = await resp.Content.ReadAsStringAsync();
                        // A body that is not JSON leaves doc null, but the HTTP status is kept for
                        // the checks below.
                        try { doc = Json.Parse(text); } catch { doc = null; }
                    }
                }
                catch (Exception) { doc = null; }   // connect failure / timeout is transient

                // A null or non-object reply yields an empty state and falls through to the status
                // checks.
                string state = doc is Dictionary<string, object> ? Json.Str(doc, "status").ToLowerInvariant() : "";
                // The raw document is returned so GenerateFont can read ttfUrl, fontName and
                // charged from it.
                if (state == "done") return doc;
                if (state == "failed")
                {
                    var err = Json.Get(doc, "error");
                    string message = err is Dictionary<string, object> ? Json.Str(err, "message") : (err as string ?? "");
                    if (message.Length == 0) message = "Font Generation failed.";
                    // The HTTP status of the poll is passed on and refunded is set to true,
                    // matching the refund stated in the message.
                    throw new DGError(message + " (font job " + jobId + "; the font charge was refunded)", status, true, 0, false);
                }
                if (state == "processing")
                {
                    // Each processing reply resets the failure count and skips the status checks
                    // below.
                    failures = 0;
                    var elapsed = DateTime.UtcNow - started;
                    Say(onStatus, "Making the font… " + (int)elapsed.TotalMinutes + ":" + elapsed.Seconds.ToString("00"));
                    continue;
                }

                // 404 and the auth statuses end the wait at once; they are not counted as
                // transient.
                if (status == 404)
                    throw new DGError("The server no longer has font job " + jobId + ". The server keeps a finished font for about an hour. If your balance dropped by the font price and no font arrived, tell support the job id.", 404, false, 0, false);
                if (status == 401 || status == 403)
                    throw new DGError("Session expired. Please sign in again.", status, false, 0, false);
                // Anything else counts toward the limit: no response, another HTTP status, an
                // unreadable body or a state other than done, failed or processing.
                failures++;
                Say(onStatus, "Server busy (" + (status == 0 ? "no response" : status.ToString()) + "), retrying…");
                if (failures >= MaxConsecutiveFailures)
                    throw new DGError("Lost contact with the server (font job " + jobId + "). The font may still finish - check your balance before running it again.", 0, false, 0, false);
            }
        }

        public static string EncodeImage(string path)
        {
            // The extension is lowercased, so ".JPG" gives image/jpeg; any extension other than
            // jpg, jpeg or webp, such as .gif, is labelled image/png.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string mime = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg"
                        : ext == ".webp" ? "image/webp" : "image/png";
            // The whole file is read into memory and sent inline as a data URL.
            return "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
        }

        // ---- SaveResult -------------------------------------------------------------
        // Writes the result to outPath: a data: URL or bare base64 is decoded in place,
        // an http(s) URL or a root-relative path is downloaded.
        public async Task<string> SaveResult(string dataUrl, string outPath)
        {
            if (string.IsNullOrEmpty(dataUrl))
                throw new DGError("The server returned an empty result.", 0, false, 0, false);
            // Leading and trailing whitespace is trimmed before the form of the value is detected.
            var candidate = dataUrl.Trim();
            byte[] fileBytes;
            // http(s) URLs and root-relative paths are downloaded through the shared client within
            // 60 seconds, body included; root-relative ones are resolved against BaseUrl.
            if (candidate.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith("/"))
            {
                // For example, "/files/out.png" becomes BaseUrl + "/files/out.png".
                var url = candidate.StartsWith("/") ? BaseUrl + candidate : candidate;
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    HttpResponseMessage resp;
                    try { resp = await http.GetAsync(url, cts.Token); }
                    catch (TaskCanceledException) { throw new DGError("The result download timed out.", 0, false, 0, false); }
                    // EnsureSuccessStatusCode throws HttpRequestException on an error status
                    // rather than a DGError.
                    fileBytes = await resp.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
                }
            }
            else
            {
                // For "data:image/png;base64,AAAA" the text after the first comma is decoded; text
                // without the "data:" prefix is decoded whole.
                int comma = candidate.IndexOf(',');
                string b64 = candidate.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0
                    ? candidate.Substring(comma + 1) : candidate;
                // Text that is not valid base64 throws FormatException here.
                fileBytes = Convert.FromBase64String(b64);
            }
            // The parent folder is created first, if it is missing, so WriteAllBytes does not
            // fail; an existing file at outPath is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
            File.WriteAllBytes(outPath, fileBytes);
            return outPath;
        }

        /// <summary>
        /// A null callback is allowed, so callers without a status display can pass null.
        /// </summary>
        private static void Say(Action<string> f, string s) { if (f != null) f(s); }
    }
}
