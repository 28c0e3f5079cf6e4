using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BririLix.Stubs;
using Xunit;

namespace BririLix.Tests
{
    public sealed class LauncherTests : IDisposable
    {
        private const string GenericError = "账号服务暂时不可用，请稍后重试。";
        private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        private readonly string root = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        // One test a job.

        [Fact]
        public void LoadsShippedConfigWithDefaults()
        {
            LauncherConfig config = ConfigLoader.Load();
            Assert.Equal("凯旋 · 归来", config.ProductName);
            Assert.Equal("http://127.0.0.1:8080/", config.ApiBaseUrl);
            Assert.Equal(Path.Combine(LauncherPaths.BaseDirectory, "client"), LauncherPaths.ClientDirectory(config));
        }

        [Fact]
        public async Task RegistersThenLogsIn()
        {
            int port = FreePort();
            using (new StandInServer(port, Publish(), "1.0.0.0", Key))
            {
                var service = new AccountService(Config(port, Folder()));
                await service.RegisterAsync("player.one", "secret-pass", CancellationToken.None);
                LoginResult session = await service.LoginAsync("player.one", "secret-pass", CancellationToken.None);
                Assert.Equal("player.one", session.Account);
                Assert.Equal("127.0.0.1", session.GameHost);
                var refused = await Assert.ThrowsAsync<InvalidDataException>(() => service.LoginAsync("player.one", "wrong-pass", CancellationToken.None));
                Assert.Equal("账号或密码错误。", refused.Message);
            }
        }

        [Fact]
        public void RemembersAndForgetsAccount()
        {
            // Mono puts LocalApplicationData under XDG_DATA_HOME, so the file stays in the test's folder.
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), data = Folder();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                CredentialStore.SaveAccount("player.one");
                Assert.True(File.Exists(Path.Combine(data, "KXOnline", "account.dat")));
                Assert.Equal("player.one", CredentialStore.LoadAccount());
                CredentialStore.SaveAccount(null);
                Assert.Equal("", CredentialStore.LoadAccount());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            }
        }

        [Fact]
        public async Task UpdateInstallsSignedFiles()
        {
            int port = FreePort();
            string client = Folder();
            using (new StandInServer(port, Publish(), "1.0.0.0", Key))
            {
                var updater = new ResourceUpdater(Config(port, client));
                Assert.False(await updater.IsReadyAsync(CancellationToken.None));
                UpdateResult result = await updater.UpdateAsync(null, CancellationToken.None);
                Assert.Equal(3, result.DownloadedFiles);
                Assert.Equal("exe", File.ReadAllText(Path.Combine(client, "Bin", "SEP.exe")));
                Assert.True(await updater.IsReadyAsync(CancellationToken.None));
            }
        }

        [Fact]
        public void PreparesGameStart()
        {
            string client = Folder();
            Directory.CreateDirectory(Path.Combine(client, "Bin"));
            File.WriteAllText(Path.Combine(client, "Bin", "SEP.exe"), "exe");
            GameLaunchPlan plan = GameLauncher.Prepare(new LauncherConfig { ClientDirectory = client }, Session());
            Assert.Equal(Path.Combine(client, "Bin", "SEP.exe"), plan.Executable);
            Assert.Equal(Path.Combine(client, "Bin"), plan.WorkingDirectory);
            Assert.Equal("\"USERID=player.one\" \"USERKEY=0a1b2c\" UNDERAGE=0 -LauncherPassed xhdrhk", plan.Arguments);
        }

        // The rules the jobs rest on.

        [Fact]
        public void NetworkPolicyAllowsHttpOnlyToLoopbackWhenEnabled()
        {
            Assert.Equal("example.com", NetworkPolicy.Validate("https://example.com/api/", false).Host);
            Assert.Equal("localhost", NetworkPolicy.Validate("http://localhost:8080/", true).Host);
            Assert.True(NetworkPolicy.Validate("http://[::1]:8080/", true).IsLoopback);
            Assert.Throws<InvalidDataException>(() => NetworkPolicy.Validate("http://127.0.0.1:8080/", false));
            Assert.Throws<InvalidDataException>(() => NetworkPolicy.Validate("http://example.com/", true));
            Assert.Throws<InvalidDataException>(() => NetworkPolicy.Validate("https://user@example.com/", false));
        }

        [Fact]
        public async Task CredentialLimitsAreCheckedBeforeSending()
        {
            // Nothing listens on the port, so a value that passes the limits fails as IOException.
            var service = new AccountService(Config(FreePort(), Folder()));
            await Assert.ThrowsAsync<InvalidDataException>(() => service.RegisterAsync("ab", "secret-pass", CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => service.RegisterAsync("player.one", "seven77", CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => service.LoginAsync("player.one", "with space", CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => service.LoginAsync("player.one", new string('a', 65), CancellationToken.None));
            await Assert.ThrowsAsync<IOException>(() => service.LoginAsync("player.one", "x", CancellationToken.None));
        }

        [Fact]
        public async Task AccountServiceRefusesUntrustedAnswers()
        {
            Assert.Equal("登录响应账号不匹配，请重试。", (await Refused(200, "{\"account\":\"someone.else\",\"userKey\":\"0a1b\",\"gameHost\":\"127.0.0.1\",\"gamePort\":7000}", Login)).Message);
            Assert.Equal("注册响应无效，请稍后重试。", (await Refused(200, "{\"ok\":\"true\"}", Register)).Message);
            Assert.Equal("账号服务地址发生跳转，请联系管理员更新配置。", (await Refused(302, "{\"ok\":true}", Register)).Message);
        }

        [Fact]
        public async Task ServerErrorTextIsShownOnlyWhenUsable()
        {
            Assert.Equal("余额不足。", (await Refused(403, "{\"error\":\"余额不足。\"}", Login)).Message);
            Assert.Equal(GenericError, (await Refused(403, "{\"error\":\" \"}", Login)).Message);
            Assert.Equal(GenericError, (await Refused(403, "{\"error\":\"" + new string('错', 201) + "\"}", Login)).Message);
        }

        [Fact]
        public async Task UpdateRefusesManifestSignedByAnotherKey()
        {
            int port = FreePort();
            using (var other = new RSACryptoServiceProvider(2048))
            using (new StandInServer(port, Publish(), "1.0.0.0", other))
            {
                await Assert.ThrowsAsync<CryptographicException>(() => Update(port, Folder()));
            }
        }

        [Fact]
        public async Task UpdateRefusesDowngradeOnlyOverReadableCache()
        {
            string published = Publish(), client = Folder();
            int port = FreePort();
            using (new StandInServer(port, published, "1.0.0.2", Key))
            {
                await Update(port, client);
            }
            port = FreePort();
            using (new StandInServer(port, published, "1.0.0.1", Key))
            {
                var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Update(port, client));
                Assert.Equal("服务器资源版本早于已安装版本，已阻止降级，请联系管理员。", refused.Message);
                // A cache that cannot be read back skips the check.
                File.WriteAllText(Path.Combine(client, ".kx-update", "installed.json"), "{}");
                await Update(port, client);
            }
        }

        [Fact]
        public async Task UpdateRefusesUnsafePath()
        {
            string manifest = "{\"schemaVersion\":1,\"channel\":\"stable\",\"version\":\"1.0.0.0\",\"files\":["
                + "{\"path\":\"Bin/SEP.exe\",\"size\":1,\"sha256\":\"" + new string('0', 64) + "\",\"required\":true},"
                + "{\"path\":\"../evil.dll\",\"size\":1,\"sha256\":\"" + new string('0', 64) + "\",\"required\":true}]}";
            string signature = Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            int port = FreePort();
            using (Serve(port, 200, path => path.EndsWith(".sig", StringComparison.Ordinal) ? signature : manifest))
            {
                var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Update(port, Folder()));
                Assert.Equal("资源清单包含不安全的文件路径。", refused.Message);
            }
        }

        [Fact]
        public async Task UpdateDiscardsDownloadWithWrongHash()
        {
            string published = Publish(), client = Folder();
            int port = FreePort();
            using (new StandInServer(port, published, "1.0.0.0", Key))
            {
                // Same size, other bytes: only the hash can tell.
                File.WriteAllBytes(Path.Combine(published, "Data", "a.dat"), new byte[300000]);
                var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Update(port, client));
                Assert.Equal("资源校验失败，已丢弃下载内容，请重试。", refused.Message);
                Assert.False(File.Exists(Path.Combine(client, "Data", "a.dat")));
            }
        }

        [Fact]
        public async Task UpdateKeepsLocalSettingsFile()
        {
            string client = Folder();
            Directory.CreateDirectory(Path.Combine(client, "Bin"));
            File.WriteAllText(Path.Combine(client, "Bin", "sep.ini"), "local");
            int port = FreePort();
            using (new StandInServer(port, Publish(), "1.0.0.0", Key))
            {
                UpdateResult result = await Update(port, client);
                // Only Bin/SEP.exe and Data/a.dat travel: a present settings file is not downloaded.
                Assert.Equal(3 + 300000, result.DownloadedBytes);
                Assert.Equal("local", File.ReadAllText(Path.Combine(client, "Bin", "sep.ini")));
                Assert.True(await new ResourceUpdater(Config(port, client)).IsReadyAsync(CancellationToken.None));
            }
        }

        [Fact]
        public async Task UpdateResumesPartialDownload()
        {
            string published = Publish(), client = Folder();
            byte[] data = File.ReadAllBytes(Path.Combine(published, "Data", "a.dat"));
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            Directory.CreateDirectory(Path.Combine(client, ".kx-update"));
            File.WriteAllBytes(Path.Combine(client, ".kx-update", hash + ".part"), data.Take(1000).ToArray());
            int port = FreePort();
            using (new StandInServer(port, published, "1.0.0.0", Key))
            {
                UpdateResult result = await Update(port, client);
                long publishedBytes = Directory.GetFiles(published, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                Assert.Equal(publishedBytes - 1000, result.DownloadedBytes);
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(client, "Data", "a.dat")));
            }
        }

        [Fact]
        public void PrepareRefusesMissingClientAndInvalidSession()
        {
            var config = new LauncherConfig { ClientDirectory = Folder() };
            Assert.Throws<FileNotFoundException>(() => GameLauncher.Prepare(config, Session()));
            LoginResult session = Session();
            session.GamePort = 0;
            Assert.Throws<InvalidDataException>(() => GameLauncher.Prepare(config, session));
        }

        private static Task Login(AccountService service)
        {
            return service.LoginAsync("player.one", "secret-pass", CancellationToken.None);
        }

        private static Task Register(AccountService service)
        {
            return service.RegisterAsync("player.one", "secret-pass", CancellationToken.None);
        }

        /// <summary>
        /// Runs call against a server that gives one fixed answer, and returns what it threw.
        /// </summary>
        private async Task<InvalidDataException> Refused(int status, string body, Func<AccountService, Task> call)
        {
            int port = FreePort();
            using (Serve(port, status, path => body))
            {
                return await Assert.ThrowsAsync<InvalidDataException>(() => call(new AccountService(Config(port, Folder()))));
            }
        }

        /// <summary>
        /// An answer the stand-in never gives: every request gets status and the body for its path.
        /// </summary>
        private static HttpListener Serve(int port, int status, Func<string, string> answer)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    byte[] body = Encoding.UTF8.GetBytes(answer(context.Request.Url.AbsolutePath));
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        private Task<UpdateResult> Update(int port, string client)
        {
            return new ResourceUpdater(Config(port, client)).UpdateAsync(null, CancellationToken.None);
        }

        private static LauncherConfig Config(int port, string client)
        {
            string url = "http://127.0.0.1:" + port + "/";
            return new LauncherConfig
            {
                ApiBaseUrl = url,
                ManifestUrl = url + "stable/manifest.json",
                ManifestSignatureUrl = url + "stable/manifest.sig",
                ContentBaseUrl = url + "content/",
                PublicKeyXml = Key.ToXmlString(false),
                ClientDirectory = client,
                Channel = "stable",
                AllowLoopbackHttp = true
            };
        }

        private static LoginResult Session()
        {
            return new LoginResult { Account = "player.one", UserKey = "0a1b2c", GameHost = "127.0.0.1", GamePort = 7000 };
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private string Folder()
        {
            string path = Path.Combine(root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A game client to publish: the executable, its settings file and a data file.
        /// </summary>
        private string Publish()
        {
            string folder = Folder();
            Directory.CreateDirectory(Path.Combine(folder, "Bin"));
            Directory.CreateDirectory(Path.Combine(folder, "Data"));
            File.WriteAllText(Path.Combine(folder, "Bin", "SEP.exe"), "exe");
            File.WriteAllText(Path.Combine(folder, "Bin", "sep.ini"), "[SephirothUI.Game_Login]\r\n");
            var data = new byte[300000];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(Path.Combine(folder, "Data", "a.dat"), data);
            return folder;
        }
    }
}
