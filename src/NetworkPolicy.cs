/*
 * Decides whether a server URL may be used. It must be absolute, carry no user info or fragment,
 * and use HTTPS, with plain HTTP allowed only to a loopback host when the caller opts in.
 */
using System;
using System.IO;
using System.Net;

namespace BririLix
{
    public static class NetworkPolicy
    {
        public static Uri Validate(string value, bool allowLoopbackHttp)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidDataException("服务器地址格式无效。");
            IPAddress address;
            var loopback = string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(uri.DnsSafeHost.Trim('[', ']'), out address) && IPAddress.IsLoopback(address));
            if (uri.Scheme != Uri.UriSchemeHttps && !(allowLoopbackHttp && loopback && uri.Scheme == Uri.UriSchemeHttp))
                throw new InvalidDataException("服务器连接需要 HTTPS；HTTP 仅限明确启用的本机测试。");
            return uri;
        }
    }
}
