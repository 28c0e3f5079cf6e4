/*
 * Brings a client folder in line with a signed resource manifest and checks, offline, whether the
 * folder still matches it. The constructor checks the configuration and the URIs. UpdateAsync
 * takes an exclusive lock file and downloads the manifest and its signature. It checks the RSA
 * signature, parses the entries and refuses an older version than the cached one. For each
 * required entry it keeps the local file or downloads it into a resumable part file, checks it,
 * then moves it into place. Finally it caches the manifest and signature in installed.json, which
 * IsReadyAsync and RejectDowngrade later re-verify. Every path touched is first checked for
 * reparse points along its whole ancestry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BririLix
{
    public sealed class ResourceUpdater
    {
        /// <summary>
        /// The 8 MiB cap serves three checks: the download limit in FetchBytesAsync, the size check
        /// in VerifyAndParse and the JSON length limit used when parsing.
        /// </summary>
        private const int ManifestLimit = 8 * 1024 * 1024;
        /// <summary>
        /// FileLimit caps a single entry at 64 GiB. TotalLimit caps the sum of all entries,
        /// required or not, at 1 TiB.
        /// </summary>
        private const long FileLimit = 64L * 1024 * 1024 * 1024;
        private const long TotalLimit = 1024L * 1024 * 1024 * 1024;
        /// <summary>
        /// Manifest paths, compared case-insensitively, whose local copy is never overwritten once
        /// it exists. When such a file is missing it is downloaded like any other entry.
        /// </summary>
        private static readonly HashSet<string> PreservedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Bin/sep.ini", "Bin/config.ini", "Bin/BririLix.ini", "Bin/user.ini", "Bin/Setting.ini"
        };

        private readonly LauncherConfig config;
        /// <summary>
        /// Full client directory with no trailing separator, so that Destination can test for the
        /// prefix root plus separator.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Holds the lock file, the part files and installed.json. Destination refuses any
        /// ".kx-update" segment, so manifest entries can never land here.
        /// </summary>
        private readonly string stateDirectory;
        private readonly Uri manifestUri;
        private readonly Uri signatureUri;
        private readonly Uri contentBase;

        /// <summary>
        /// Checks run in order and stop at the first failure with InvalidDataException. Nothing on
        /// disk is touched here.
        /// </summary>
        public ResourceUpdater(LauncherConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            this.config = config;
            // The trailing separator is trimmed, so "D:\Game\" becomes "D:\Game".
            root = Path.GetFullPath(LauncherPaths.ClientDirectory(config)).TrimEnd(Path.DirectorySeparatorChar);
            // Refuses a drive root: "C:\" trims to "C:", which is shorter than 3, and any path
            // equal to its own root also fails.
            if (root.Length < 3 || root == Path.GetPathRoot(root))
            {
                throw new InvalidDataException("客户端必须安装在独立文件夹中，不能使用磁盘根目录。");
            }
            if (string.IsNullOrWhiteSpace(config.Channel))
            {
                throw new InvalidDataException("未设置资源发布通道。");
            }
            if (string.IsNullOrWhiteSpace(config.PublicKeyXml))
            {
                throw new InvalidDataException("未配置可信的资源签名公钥。");
            }
            manifestUri = RequireUri(config.ManifestUrl);
            signatureUri = RequireUri(config.ManifestSignatureUrl);
            contentBase = RequireUri((config.ContentBaseUrl ?? "").TrimEnd('/') + "/");
            stateDirectory = Path.Combine(root, ".kx-update");
        }

        public async Task<UpdateResult> UpdateAsync(IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The root and state directories are created and checked before the lock file is
            // opened inside them.
            EnsureSafeDirectory(root);
            EnsureSafeDirectory(stateDirectory);
            string lockPath = Path.Combine(stateDirectory, "update.lock");
            EnsureSafePath(lockPath);
            FileStream lockStream;
            try
            {
                // FileShare.None makes this open exclusive, so a second process fails here. The
                // lock is held until the using block ends. Any IOException at this point is
                // reported as another updater being active.
                lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                throw new IOException("另一个登录器正在更新此客户端，请等待完成后重试。");
            }
            using (lockStream)
            using (HttpClient http = CreateHttpClient())
            {
                Report(progress, "正在获取资源版本…", "", 0, 0, 0, 0, 0);
                // The manifest and signature are fetched and verified, and the downgrade check
                // runs, before any client file is changed.
                byte[] rawManifest = await FetchBytesAsync(http, manifestUri, ManifestLimit, cancellationToken).ConfigureAwait(false);
                byte[] signature = await FetchBytesAsync(http, signatureUri, 4096, cancellationToken).ConfigureAwait(false);
                byte[] decodedSignature = DecodeSignature(signature);
                Manifest manifest = VerifyAndParse(rawManifest, decodedSignature);
                RejectDowngrade(manifest);

                // Entries that are not required are still checked during parsing but are never
                // compared or downloaded.
                List<ResourceFile> required = manifest.Files.Where(f => f.Required).ToList();
                // Total bytes include files that are later skipped, so progress reaches the total
                // either way.
                long total = required.Sum(f => f.Size);
                long networkBytes = 0, completed = 0;
                int downloaded = 0, verified = 0;
                Stopwatch watch = Stopwatch.StartNew();
                foreach (ResourceFile file in required)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string destination = Destination(file.Path);
                    bool preserved = PreservedFiles.Contains(file.Path) && File.Exists(destination);
                    // A preserved, existing file is kept without hashing. Any other file whose
                    // size and SHA-256 already match is skipped.
                    if (preserved || await MatchesAsync(destination, file, cancellationToken).ConfigureAwait(false))
                    {
                        completed += file.Size;
                        verified++;
                        Report(progress, preserved ? "保留本机设置" : "已校验", file.Path, completed, total, Speed(networkBytes, watch), verified, required.Count);
                        continue;
                    }
                    EnsureSafeDirectory(Path.GetDirectoryName(destination));
                    // The part file is named by content hash, so an interrupted download resumes
                    // on the next run. Entries that share a hash reuse the same name one after
                    // another, because Install moves each part away.
                    string partPath = Path.Combine(stateDirectory, file.Hash + ".part");
                    // before fixes this file's starting offset. The callback adds the in-file
                    // position, capped at the file size, so progress never runs past this entry.
                    long before = completed;
                    await DownloadAsync(http, file, partPath, (position, bytes) =>
                    {
                        // The callback receives the absolute position and the bytes from this
                        // chunk. networkBytes therefore also counts bytes from attempts that later
                        // failed.
                        networkBytes += bytes;
                        Report(progress, "正在下载资源", file.Path, before + Math.Min(position, file.Size), total, Speed(networkBytes, watch), verified, required.Count);
                    }, cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    EnsureSafePath(destination);
                    EnsureSafePath(partPath);
                    // Checked again after the download. If a preserved file has appeared
                    // meanwhile, the fresh copy is discarded instead of overwriting it.
                    if (PreservedFiles.Contains(file.Path) && File.Exists(destination))
                    {
                        File.Delete(partPath);
                    }
                    else
                    {
                        Install(partPath, destination);
                        downloaded++;
                    }
                    completed += file.Size;
                    verified++;
                    Report(progress, "资源已安装", file.Path, completed, total, Speed(networkBytes, watch), verified, required.Count);
                }
                // Written only after every required file is in place. If any step throws,
                // installed.json still describes the previous set.
                CacheManifest(rawManifest, decodedSignature);
                Report(progress, "客户端资源已就绪", "", total, total, 0, required.Count, required.Count);
                // DownloadedFiles counts installed files, VerifiedFiles counts every required
                // entry handled, and DownloadedBytes is the raw network total.
                return new UpdateResult { DownloadedFiles = downloaded, VerifiedFiles = verified, DownloadedBytes = networkBytes };
            }
        }

        /// <summary>
        /// Makes no network calls and takes no lock. It re-verifies the cached manifest and hashes
        /// each required file, returning false at the first missing or different one.
        /// </summary>
        public async Task<bool> IsReadyAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            string cache = Path.Combine(stateDirectory, "installed.json");
            try
            {
                EnsureSafePath(cache);
                // The 16 MiB size check matches the serializer limit used on the next line.
                if (!File.Exists(cache) || new FileInfo(cache).Length > 16 * 1024 * 1024) return false;
                Dictionary<string, object> cached = Serializer(16 * 1024 * 1024).DeserializeObject(File.ReadAllText(cache, new UTF8Encoding(false, true))) as Dictionary<string, object>;
                if (cached == null) return false;
                byte[] raw = Convert.FromBase64String(ReadString(cached, "manifest"));
                byte[] signature = Convert.FromBase64String(ReadString(cached, "signature"));
                Manifest manifest = VerifyAndParse(raw, signature);
                foreach (ResourceFile file in manifest.Files.Where(f => f.Required))
                {
                    token.ThrowIfCancellationRequested();
                    string destination = Destination(file.Path);
                    // Uses the same preserve rule as UpdateAsync, so a user-edited settings file
                    // does not make the client look unready.
                    if (PreservedFiles.Contains(file.Path) && File.Exists(destination)) continue;
                    if (!await MatchesAsync(destination, file, token).ConfigureAwait(false)) return false;
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                if (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException ||
                    e is ArgumentException || e is InvalidOperationException || e is CryptographicException || e is FormatException)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// With redirects off, a 3xx status fails the status checks. With decompression off, the
        /// encoding and length checks apply to the bytes as sent. Timeouts come from linked tokens
        /// in each call, so the client timeout is infinite.
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None });
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("BririLix/1.0");
            return client;
        }

        private Uri RequireUri(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ||
                (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !config.AllowLoopbackHttp || !uri.IsLoopback)))
            {
                throw new InvalidDataException("资源地址必须使用 HTTPS；仅本机测试可显式允许 HTTP。");
            }
            return uri;
        }

        /// <summary>
        /// A 30-second deadline covers the headers and the whole body, and only status 200 is
        /// accepted. A declared length is checked early, but the byte count is enforced while
        /// reading because the header may be absent.
        /// </summary>
        private async Task<byte[]> FetchBytesAsync(HttpClient http, Uri uri, int limit, CancellationToken token)
        {
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                linked.CancelAfter(TimeSpan.FromSeconds(30));
                try
                {
                    using (HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                    {
                        if (response.StatusCode != HttpStatusCode.OK) throw new IOException("资源版本服务暂不可用，请稍后重试。");
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value > limit)
                        {
                            throw new InvalidDataException("资源版本文件超过允许大小。");
                        }
                        using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            byte[] chunk = new byte[32 * 1024];
                            int count;
                            while ((count = await source.ReadAsync(chunk, 0, chunk.Length, linked.Token).ConfigureAwait(false)) > 0)
                            {
                                // Tested before writing, so the buffer never holds more than limit
                                // bytes.
                                if (buffer.Length + count > limit) throw new InvalidDataException("资源版本文件超过允许大小。");
                                buffer.Write(chunk, 0, count);
                            }
                            return buffer.ToArray();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    token.ThrowIfCancellationRequested();
                    throw new IOException("资源版本服务响应超时，请稍后重试。");
                }
            }
        }

        /// <summary>
        /// Makes up to three attempts, resuming from whatever the part file already holds. Returns
        /// the bytes received during this call, summed over attempts. It returns only after the
        /// part file's size and hash match the entry.
        /// </summary>
        private async Task<long> DownloadAsync(HttpClient http, ResourceFile file, string part, Action<long, long> progress, CancellationToken token)
        {
            // The object path is the first two hash characters, then the full hash plus ".bin".
            // For hash "3fa9…", the object is "3f/3fa9….bin" under contentBase.
            Uri source = new Uri(contentBase, file.Hash.Substring(0, 2) + "/" + file.Hash + ".bin");
            long received = 0;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                token.ThrowIfCancellationRequested();
                EnsureSafePath(part);
                // A part file longer than the entry cannot be correct, so it is removed before
                // resuming.
                if (File.Exists(part) && new FileInfo(part).Length > file.Size) File.Delete(part);
                long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A part file already at full size is hashed. If it matches, it is reported
                // complete with zero network bytes. If not, the next line deletes it so the
                // download restarts from zero rather than requesting an empty range.
                if (existing == file.Size)
                {
                    if (await MatchesAsync(part, file, token).ConfigureAwait(false))
                    {
                        progress(file.Size, 0);
                        return received;
                    }
                }
                if (existing == file.Size) { File.Delete(part); existing = 0; }
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, source))
                    {
                        // The open-ended range starts at the bytes already on disk.
                        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
                        using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            // The 45 seconds are re-armed after each chunk at the CancelAfter
                            // inside the read loop, so this bounds a stall, not the total transfer
                            // time.
                            linked.CancelAfter(TimeSpan.FromSeconds(45));
                            using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false))
                            {
                                // A 206 must describe exactly the remainder. For Size 1000 with
                                // 400 bytes on disk, only "bytes 400-999/1000" is accepted.
                                if (response.StatusCode == HttpStatusCode.PartialContent)
                                {
                                    ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
                                    if (range == null || !range.HasRange || !range.HasLength || range.Unit != "bytes" ||
                                        range.From != existing || range.To != file.Size - 1 || range.Length != file.Size)
                                    {
                                        throw new InvalidDataException("下载服务器返回了无效的续传范围。");
                                    }
                                }
                                else if (response.StatusCode == HttpStatusCode.OK) existing = 0;
                                else throw new IOException("资源下载失败，请检查网络后重试。");
                                if (response.Content.Headers.ContentEncoding.Count > 0)
                                {
                                    throw new InvalidDataException("下载服务器改变了资源编码，已停止安装。");
                                }
                                // The body length must equal the remainder: 600 in the example
                                // above, or 1000 after a 200.
                                if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != file.Size - existing)
                                {
                                    throw new InvalidDataException("资源下载长度与签名清单不一致。");
                                }
                                using (Stream network = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                using (FileStream output = new FileStream(part, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
                                {
                                    long position = existing;
                                    progress(position, 0);
                                    byte[] buffer = new byte[128 * 1024];
                                    int count;
                                    while ((count = await network.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) > 0)
                                    {
                                        linked.CancelAfter(TimeSpan.FromSeconds(45));
                                        // Stops before writing any byte past the signed size.
                                        if (position + count > file.Size)
                                        {
                                            throw new InvalidDataException("资源下载超出签名清单规定的大小。");
                                        }
                                        await output.WriteAsync(buffer, 0, count, linked.Token).ConfigureAwait(false);
                                        position += count;
                                        received += count;
                                        progress(position, count);
                                    }
                                    await output.FlushAsync(token).ConfigureAwait(false);
                                    // A short body throws IOException, which the retry handler
                                    // catches while keeping the part file, so the next attempt
                                    // resumes from the new length.
                                    if (position != file.Size) throw new IOException("资源下载中断，已保留断点。");
                                }
                            }
                        }
                    }
                    // The hash covers the whole part file. On a mismatch the file is deleted and
                    // InvalidDataException is thrown. No retry handler catches that type, so the
                    // update stops.
                    if (!await MatchesAsync(part, file, token).ConfigureAwait(false))
                    {
                        EnsureSafePath(part);
                        File.Delete(part);
                        throw new InvalidDataException("资源校验失败，已丢弃下载内容，请重试。");
                    }
                    return received;
                }
                catch (OperationCanceledException)
                {
                    token.ThrowIfCancellationRequested();
                    if (attempt == 2) throw new IOException("资源下载超时，已保留断点。");
                }
                catch (HttpRequestException)
                {
                    if (attempt == 2) throw new IOException("无法连接资源服务器，已保留断点。");
                }
                catch (IOException)
                {
                    if (attempt == 2) throw;
                }
                // Back-off of 500 ms after the first attempt and 1000 ms after the second. The
                // third attempt either returns or throws.
                await Task.Delay(500 * (attempt + 1), token).ConfigureAwait(false);
            }
            throw new IOException("资源下载失败。");
        }

        /// <summary>
        /// Signature first, parsing second: the RSA signature over SHA-256 of the raw bytes must
        /// verify with the configured public key. The key must be 2048 to 8192 bits, and the
        /// signature length must equal the key size in bytes, for example 256 bytes for 2048 bits.
        /// </summary>
        private Manifest VerifyAndParse(byte[] raw, byte[] signature)
        {
            if (raw.Length == 0 || raw.Length > ManifestLimit) throw new InvalidDataException("资源清单大小无效。");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                // Keeps the imported public key out of the provider's stored key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(config.PublicKeyXml);
                if (rsa.KeySize < 2048 || rsa.KeySize > 8192 || signature.Length != rsa.KeySize / 8 || !rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature))
                {
                    throw new CryptographicException("资源版本签名验证失败，已停止更新。");
                }
            }
            Dictionary<string, object> document;
            // Strict UTF-8 throws on invalid bytes. Both that failure and JSON errors surface as
            // InvalidDataException.
            try { document = Serializer(ManifestLimit).DeserializeObject(new UTF8Encoding(false, true).GetString(raw)) as Dictionary<string, object>; }
            catch (ArgumentException) { throw new InvalidDataException("资源清单格式错误。"); }
            catch (InvalidOperationException) { throw new InvalidDataException("资源清单格式错误。"); }
            // The channel comparison is ordinal and case-sensitive, so a manifest signed for
            // another channel is refused.
            if (document == null || ReadInteger(document, "schemaVersion") != 1 || ReadString(document, "channel") != config.Channel)
            {
                throw new InvalidDataException("资源版本格式或发布通道不匹配。");
            }
            string versionText = ReadString(document, "version");
            System.Version version;
            if (!Regex.IsMatch(versionText, @"\A[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}\z") || !System.Version.TryParse(versionText, out version))
            {
                throw new InvalidDataException("资源版本号应为四段数字。");
            }
            object rawFiles;
            if (!document.TryGetValue("files", out rawFiles) || !(rawFiles is object[])) throw new InvalidDataException("资源清单缺少文件列表。");
            object[] items = (object[])rawFiles;
            // Between 1 and 50000 entries are allowed.
            if (items.Length == 0 || items.Length > 50000) throw new InvalidDataException("资源清单文件数量无效。");
            Manifest manifest = new Manifest { Version = version };
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (object rawItem in items)
            {
                Dictionary<string, object> item = rawItem as Dictionary<string, object>;
                if (item == null) throw new InvalidDataException("资源清单中存在无效文件项。");
                ResourceFile file = new ResourceFile();
                file.Path = ReadString(item, "path");
                // Called only to validate the path; the result is discarded. An unsafe path throws
                // here.
                Destination(file.Path);
                // Duplicates are compared case-insensitively, so "Bin/a.dll" and "bin/A.DLL"
                // conflict.
                if (!paths.Add(file.Path)) throw new InvalidDataException("资源清单包含重复路径。");
                file.Size = ReadInteger(item, "size");
                file.Hash = ReadString(item, "sha256");
                object required;
                if (!item.TryGetValue("required", out required) || !(required is bool)) throw new InvalidDataException("资源清单缺少必要文件标记。");
                file.Required = (bool)required;
                // The hash must be 64 lowercase hex digits. That is the form Hex produces, so
                // MatchesAsync can compare with plain string equality.
                if (file.Size < 0 || file.Size > FileLimit || !Regex.IsMatch(file.Hash, @"\A[0-9a-f]{64}\z"))
                {
                    throw new InvalidDataException("资源清单中的大小或校验值无效。");
                }
                total += file.Size;
                // The running total is checked after each entry, so the loop stops as soon as the
                // cap is exceeded.
                if (total > TotalLimit) throw new InvalidDataException("资源清单总大小超出限制。");
                manifest.Files.Add(file);
            }
            // A manifest is refused unless "Bin/SEP.exe" is listed and marked required.
            if (!manifest.Files.Any(f => f.Required && string.Equals(f.Path, "Bin/SEP.exe", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("资源清单缺少必要的游戏程序。");
            }
            return manifest;
        }

        private void RejectDowngrade(Manifest remote)
        {
            string cache = Path.Combine(stateDirectory, "installed.json");
            EnsureSafePath(cache);
            if (!File.Exists(cache) || new FileInfo(cache).Length > 16 * 1024 * 1024) return;
            Manifest local;
            try
            {
                Dictionary<string, object> cached = Serializer(16 * 1024 * 1024).DeserializeObject(File.ReadAllText(cache, new UTF8Encoding(false, true))) as Dictionary<string, object>;
                if (cached == null) return;
                local = VerifyAndParse(Convert.FromBase64String(ReadString(cached, "manifest")), Convert.FromBase64String(ReadString(cached, "signature")));
            }
            catch (Exception e)
            {
                if (e is IOException || e is InvalidDataException || e is ArgumentException || e is InvalidOperationException || e is FormatException || e is CryptographicException) return;
                throw;
            }
            if (remote.Version.CompareTo(local.Version) < 0)
            {
                throw new InvalidDataException("服务器资源版本早于已安装版本，已阻止降级，请联系管理员。");
            }
        }

        /// <summary>
        /// Paths must use '/' only, with no backslash, colon or root, and at most 220 characters.
        /// Segments may not be empty, "." or "..", end in a dot or space, or hold invalid or
        /// control characters. A reserved device name before the first dot is refused, so "nul.txt"
        /// and "COM1.log" both fail.
        /// </summary>
        private string Destination(string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || relative.Length > 220 || relative.IndexOf('\\') >= 0 || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0)
            {
                throw new InvalidDataException("资源清单包含不安全的文件路径。");
            }
            string[] parts = relative.Split('/');
            foreach (string part in parts)
            {
                if (part.Length == 0 || part == "." || part == ".." || part.Length > 255 ||
                    part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) ||
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || part.Any(char.IsControl) ||
                    part.Equals(".kx-update", StringComparison.OrdinalIgnoreCase) ||
                    Regex.IsMatch(part.Split('.')[0], @"\A(?:CON|PRN|AUX|NUL|CLOCK\$|COM[1-9]|LPT[1-9])\z", RegexOptions.IgnoreCase))
                {
                    throw new InvalidDataException("资源清单包含不安全的文件路径。");
                }
            }
            string destination = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The separator in the prefix stops a sibling such as "D:\Game2" from passing for root
            // "D:\Game".
            if (!destination.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("资源文件路径超出客户端目录。");
            }
            EnsureSafePath(destination);
            return destination;
        }

        /// <summary>
        /// The path is checked before creation, so an existing link is found before CreateDirectory
        /// uses it. It is checked again once the directory exists.
        /// </summary>
        private static void EnsureSafeDirectory(string path)
        {
            EnsureSafePath(path);
            Directory.CreateDirectory(path);
            EnsureSafePath(path);
        }

        /// <summary>
        /// Walks from the full path up to the drive root and rejects any existing component marked
        /// as a reparse point. Components that do not exist yet are skipped. For
        /// "D:\Game\Bin\x.dll", the checks cover x.dll, Bin, Game and D:\.
        /// </summary>
        private static void EnsureSafePath(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new InvalidDataException("客户端目录包含链接或重解析路径，请使用普通文件夹。");
                    }
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                string parent = Path.GetDirectoryName(current);
                if (parent == current) break;
                current = parent;
            }
        }

        /// <summary>
        /// A missing file or a size mismatch returns false without reading. Otherwise the file is
        /// hashed in 128 KiB blocks and compared as lowercase hex.
        /// </summary>
        private async Task<bool> MatchesAsync(string path, ResourceFile file, CancellationToken token)
        {
            EnsureSafePath(path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
            using (SHA256 hash = SHA256.Create())
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true))
            {
                byte[] buffer = new byte[128 * 1024];
                int count;
                while ((count = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    hash.TransformBlock(buffer, 0, count, null, 0);
                }
                hash.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(hash.Hash) == file.Hash;
            }
        }

        /// <summary>
        /// Stores the raw manifest bytes and the decoded signature as base64, so later reads can
        /// re-verify exactly what was signed. It writes to installed.new first, then swaps it in
        /// through Install.
        /// </summary>
        private void CacheManifest(byte[] raw, byte[] signature)
        {
            EnsureSafeDirectory(stateDirectory);
            string path = Path.Combine(stateDirectory, "installed.json");
            string temp = Path.Combine(stateDirectory, "installed.new");
            EnsureSafePath(path);
            EnsureSafePath(temp);
            Dictionary<string, string> cached = new Dictionary<string, string>();
            cached["manifest"] = Convert.ToBase64String(raw);
            cached["signature"] = Convert.ToBase64String(signature);
            File.WriteAllText(temp, Serializer(16 * 1024 * 1024).Serialize(cached), new UTF8Encoding(false));
            Install(temp, path);
        }

        /// <summary>
        /// Uses File.Replace when the target exists, with no backup and metadata errors ignored,
        /// and File.Move otherwise. In both cases the source file is consumed.
        /// </summary>
        private static void Install(string source, string target)
        {
            EnsureSafePath(source);
            EnsureSafePath(target);
            if (File.Exists(target))
            {
                File.Replace(source, target, null, true);
            }
            else
            {
                File.Move(source, target);
            }
        }

        /// <summary>
        /// The signature resource is base64 text with surrounding whitespace allowed. Text that is
        /// not base64 becomes a CryptographicException.
        /// </summary>
        private static byte[] DecodeSignature(byte[] raw)
        {
            try { return Convert.FromBase64String(Encoding.ASCII.GetString(raw).Trim()); }
            catch (FormatException) { throw new CryptographicException("资源版本签名格式无效。"); }
        }

        private static JavaScriptSerializer Serializer(int size)
        {
            // The size argument caps the JSON length, and RecursionLimit caps how deeply the JSON
            // may nest.
            return new JavaScriptSerializer { MaxJsonLength = size, RecursionLimit = 24 };
        }

        private static string ReadString(Dictionary<string, object> value, string key)
        {
            object item;
            if (!value.TryGetValue(key, out item) || !(item is string)) throw new InvalidDataException("资源清单字段无效。");
            return (string)item;
        }

        /// <summary>
        /// Only int or long values pass. Decimals, strings and missing keys throw.
        /// </summary>
        private static long ReadInteger(Dictionary<string, object> value, string key)
        {
            object item;
            if (!value.TryGetValue(key, out item) || !((item is int) || (item is long))) throw new InvalidDataException("资源清单数字字段无效。");
            return Convert.ToInt64(item, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so 32 SHA-256 bytes give 64 characters.
        /// </summary>
        private static string Hex(byte[] value)
        {
            StringBuilder result = new StringBuilder(value.Length * 2);
            foreach (byte item in value) result.Append(item.ToString("x2", CultureInfo.InvariantCulture));
            return result.ToString();
        }

        private sealed class Manifest
        {
            internal System.Version Version;
            internal readonly List<ResourceFile> Files = new List<ResourceFile>();
        }

        private sealed class ResourceFile
        {
            /// <summary>
            /// Path keeps the manifest's relative '/' form. Destination maps it to a full path when
            /// needed.
            /// </summary>
            internal string Path;
            internal long Size;
            internal string Hash;
            internal bool Required;
        }

        /// <summary>
        /// Average rate since the run began, including time spent hashing. The 0.1-second floor
        /// avoids huge values early on; for example, 5,000,000 bytes after 2 s gives 2,500,000 per
        /// second.
        /// </summary>
        private static double Speed(long bytes, Stopwatch watch)
        {
            return bytes / Math.Max(0.1, watch.Elapsed.TotalSeconds);
        }

        private static void Report(IProgress<UpdateProgress> progress, string message, string file, long complete, long total, double speed, int files, int totalFiles)
        {
            // A null progress receiver turns every report into a no-op.
            if (progress == null) return;
            progress.Report(new UpdateProgress { Message = message, CurrentFile = file, CompletedBytes = complete, TotalBytes = total, BytesPerSecond = speed, FilesCompleted = files, TotalFiles = totalFiles });
        }
    }
}
