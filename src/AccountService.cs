/*
 * Sends login and registration requests to the configured account API as JSON POSTs and turns the
 * replies into checked results. LoginAsync and RegisterAsync both validate the credentials locally
 * first. They then share SendAsync, which vets the URL through NetworkPolicy, reads at most 16 KiB
 * of body and parses it as a JSON object. LoginAsync maps that object to a LoginResult and runs
 * GameLauncher.ValidateSession on it, while RegisterAsync only requires a boolean ok of true.
 * Connection failures become IOException; rejected or malformed replies become
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BririLix
{
    public sealed class AccountService
    {
        private readonly LauncherConfig config;
        public AccountService(LauncherConfig config) { this.config = config; }

        /// <summary>
        /// The \A and \z anchors make the pattern cover the whole account, so "ab" or a name with a
        /// trailing newline fails. Passwords must be printable ASCII 33–126, which excludes spaces,
        /// control and non-ASCII characters. Registration needs at least 8 characters, login at
        /// least 1, and both allow at most 64; for example "pass word" fails on the space (32).
        /// </summary>
        internal static void ValidateCredentials(string account, string password, bool register)
        {
            if (account == null || !Regex.IsMatch(account, "\\A[A-Za-z0-9._@-]{3,64}\\z")) throw new InvalidDataException("账号需为 3–64 位字母、数字或 . _ @ -。");
            if (password == null || password.Length < (register ? 8 : 1) || password.Length > 64 || Array.Exists(password.ToCharArray(), c => c < 33 || c > 126))
                throw new InvalidDataException(register ? "密码需为 8–64 位英文、数字或符号，不能包含空格。" : "请输入有效密码（最多 64 位，不含空格）。");
        }

        /// <summary>
        /// A missing or wrongly typed field becomes null, or port 0, and ValidateSession then
        /// rejects it. The port goes through Convert.ToString and int.TryParse, so a JSON 7000 or
        /// "7000" both give 7000, while "7000.5" gives 0.
        /// </summary>
        public async Task<LoginResult> LoginAsync(string account, string password, CancellationToken token)
        {
            ValidateCredentials(account, password, false);
            var data = await SendAsync("api/login", account, password, token).ConfigureAwait(false);
            var result = new LoginResult {
                Account = data.TryGetValue("account", out var a) ? a as string : null,
                UserKey = data.TryGetValue("userKey", out var k) ? k as string : null,
                GameHost = data.TryGetValue("gameHost", out var h) ? h as string : null,
                GamePort = data.TryGetValue("gamePort", out var p) && int.TryParse(Convert.ToString(p), out int port) ? port : 0
            };
            GameLauncher.ValidateSession(result);
            // The comparison is ordinal, so a reply of "Abc" for a login as "abc" is rejected.
            if (!string.Equals(result.Account, account, StringComparison.Ordinal)) throw new InvalidDataException("登录响应账号不匹配，请重试。");
            return result;
        }

        public async Task RegisterAsync(string account, string password, CancellationToken token)
        {
            ValidateCredentials(account, password, true);
            var data = await SendAsync("api/register", account, password, token).ConfigureAwait(false);
            // ok must be a JSON boolean true; a string "true" or the number 1 fails the is bool
            // test.
            if (!data.TryGetValue("ok", out var ok) || !(ok is bool) || !(bool)ok) throw new InvalidDataException("注册响应无效，请稍后重试。");
        }

        private async Task<Dictionary<string, object>> SendAsync(string endpoint, string account, string password, CancellationToken token)
        {
            var baseUri = NetworkPolicy.Validate(config.ApiBaseUrl.TrimEnd('/') + "/", config.AllowLoopbackHttp);
            var url = new Uri(baseUri, endpoint);
            // The resolved URI is a new value, so it is checked again before use.
            NetworkPolicy.Validate(url.AbsoluteUri, config.AllowLoopbackHttp);
            // This static setting applies to every ServicePointManager connection in the process,
            // not only this request.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // With redirects disabled, a 3xx reply reaches the check below and is refused rather
            // than followed. A loopback target bypasses any proxy.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = !url.IsLoopback })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) })
            using (var request = new HttpRequestMessage(HttpMethod.Post, url)) {
                request.Content = new StringContent(new JavaScriptSerializer().Serialize(new { account = account, password = password }), Encoding.UTF8, "application/json");
                try {
                    // ResponseHeadersRead leaves the body unbuffered, so the capped loop below is
                    // what limits how much is read.
                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                    {
                        if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
                            throw new InvalidDataException("账号服务地址发生跳转，请联系管理员更新配置。");
                        byte[] body;
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(token))
                        using (var content = new MemoryStream()) {
                            // The linked token fires on caller cancellation or after 20 seconds of
                            // body reading, separately from the client Timeout.
                            limit.CancelAfter(TimeSpan.FromSeconds(20));
                            var buffer = new byte[4096]; int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, limit.Token).ConfigureAwait(false)) > 0) {
                                // The cap is checked before each write: 14000 bytes held plus a
                                // 4096-byte read gives 18096 > 16384 and throws, while a body of
                                // exactly 16384 bytes is accepted.
                                if (content.Length + read > 16 * 1024) throw new InvalidDataException("账号服务响应过大。");
                                content.Write(buffer, 0, read);
                            }
                            body = content.ToArray();
                        }
                        Dictionary<string, object> data;
                        try {
                            // UTF8Encoding with throwOnInvalid set raises DecoderFallbackException
                            // on malformed bytes. The serializer limits bound length and nesting
                            // depth.
                            data = new JavaScriptSerializer { MaxJsonLength = 16 * 1024, RecursionLimit = 16 }.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(body));
                        } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is DecoderFallbackException) {
                            throw new InvalidDataException("账号服务返回了无效数据。");
                        }
                        // A body of JSON null deserializes to null.
                        if (data == null) throw new InvalidDataException("账号服务响应为空。");
                        // The body is parsed before the status is checked, so an error reply must
                        // still be a valid JSON object. The server's error text is shown only if
                        // it is 1–200 characters, not blank, and free of control characters;
                        // otherwise the generic message is used.
                        if (!response.IsSuccessStatusCode) {
                            var error = data.TryGetValue("error", out var e) ? e as string : null;
                            if (string.IsNullOrWhiteSpace(error) || error.Length > 200 || Array.Exists(error.ToCharArray(), Char.IsControl)) error = "账号服务暂时不可用，请稍后重试。";
                            throw new InvalidDataException(error);
                        }
                        return data;
                    }
                } catch (HttpRequestException) { throw new IOException("无法连接账号服务，请检查网络或服务器地址。"); }
                catch (TaskCanceledException) { token.ThrowIfCancellationRequested(); throw new IOException("账号服务响应超时，请稍后重试。"); }
            }
        }
    }
}
