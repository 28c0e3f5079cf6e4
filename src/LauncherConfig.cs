/*
 * Defines the launcher configuration, the data objects passed between login, update and launch
 * code, and helpers for locating files. ConfigLoader.Load reads launcher.json next to the
 * executable and fills in a default product name and channel. It checks all four service URLs
 * through NetworkPolicy and requires a public key. It also resolves the client directory once, so
 * a bad path fails at load time. IO, argument and invalid-operation errors are rewrapped as
 * InvalidDataException.
 */
using System;
using System.IO;

namespace BririLix
{
    public sealed class LauncherConfig
    {
        public string ProductName { get; set; }
        public string ApiBaseUrl { get; set; }
        public string ManifestUrl { get; set; }
        public string ManifestSignatureUrl { get; set; }
        public string ContentBaseUrl { get; set; }
        public string PublicKeyXml { get; set; }
        public string ClientDirectory { get; set; }
        public string Channel { get; set; }
        /// <summary>
        /// When true, NetworkPolicy accepts plain HTTP, but only for loopback hosts; all other
        /// hosts still need HTTPS.
        /// </summary>
        public bool AllowLoopbackHttp { get; set; }
    }

    public sealed class UpdateProgress
    {
        public string Message { get; set; }
        public string CurrentFile { get; set; }
        public long CompletedBytes { get; set; }
        public long TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }
        public int FilesCompleted { get; set; }
        public int TotalFiles { get; set; }
    }

    public sealed class UpdateResult
    {
        public int DownloadedFiles { get; set; }
        public int VerifiedFiles { get; set; }
        public long DownloadedBytes { get; set; }
    }

    /// <summary>
    /// Filled from the login reply; ValidateSession defines which values are acceptable.
    /// </summary>
    public sealed class LoginResult
    {
        public string Account { get; set; }
        public string UserKey { get; set; }
        public string GameHost { get; set; }
        public int GamePort { get; set; }
    }

    public static class LauncherPaths
    {
        public static string BaseDirectory {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// A blank setting falls back to "client". A relative path is joined to the launcher's base
        /// directory, and GetFullPath then normalises it: with base C:\L\, "client" gives
        /// C:\L\client and "..\g" gives C:\g, while a rooted "D:\Game" is kept as is.
        /// </summary>
        public static string ClientDirectory(LauncherConfig config)
        {
            var configured = String.IsNullOrWhiteSpace(config.ClientDirectory)
                ? "client"
                : config.ClientDirectory;
            return Path.GetFullPath(Path.IsPathRooted(configured)
                ? configured
                : Path.Combine(BaseDirectory, configured));
        }
    }

    public static class ConfigLoader
    {
        public static LauncherConfig Load()
        {
            try {
                var path = Path.Combine(LauncherPaths.BaseDirectory, "launcher.json");
                var configuration = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<LauncherConfig>(File.ReadAllText(path));
                // A file containing just null deserializes to null. The message-less
                // InvalidDataException raised here passes through the first catch unchanged.
                if (configuration == null) throw new InvalidDataException();
                if (String.IsNullOrWhiteSpace(configuration.ProductName)) configuration.ProductName = "凯旋 · 归来";
                if (String.IsNullOrWhiteSpace(configuration.Channel)) configuration.Channel = "stable";
                // A missing URL also fails here, because Uri.TryCreate rejects null.
                NetworkPolicy.Validate(configuration.ApiBaseUrl, configuration.AllowLoopbackHttp);
                NetworkPolicy.Validate(configuration.ManifestUrl, configuration.AllowLoopbackHttp);
                NetworkPolicy.Validate(configuration.ManifestSignatureUrl, configuration.AllowLoopbackHttp);
                NetworkPolicy.Validate(configuration.ContentBaseUrl, configuration.AllowLoopbackHttp);
                if (String.IsNullOrWhiteSpace(configuration.PublicKeyXml)) throw new InvalidDataException("尚未配置资源验证公钥，请先完成服务器发布配置。");
                // The result is discarded; the call exists only to raise path errors now rather
                // than at launch.
                LauncherPaths.ClientDirectory(configuration);
                return configuration;
            } catch (InvalidDataException) { throw; }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is InvalidOperationException) {
                throw new InvalidDataException("登录器配置无效或缺失，请检查同目录的 launcher.json。", ex);
            }
        }
    }
}
