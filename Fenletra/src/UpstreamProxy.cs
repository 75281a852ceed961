/*
 * Describes an upstream proxy as an immutable record: ParseKind turns a config string into a
 * ProxyKind, and the properties derive an auth check, a Basic header and a display label from the
 * stored fields.
 */
using System;
using System.Text;

namespace Fenletra
{
    /// <summary>
    /// Вышестоящий прокси, на который локальный прокси кладёт свой CONNECT.
    /// </summary>
    internal sealed record UpstreamProxy(ProxyKind Kind, string Host, int Port, string User, string Pass)
    {
        /// <summary>
        /// Trims and lowercases first, so " SOCKS5H " gives Socks5; null, empty or any unknown text
        /// falls back to Http.
        /// </summary>
        public static ProxyKind ParseKind(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
        {
            "https" => ProxyKind.Https,
            "socks5" or "socks" or "socks5h" => ProxyKind.Socks5,
            _ => ProxyKind.Http,
        };

        /// <summary>
        /// Only User decides this, so a user with an empty Pass still counts as authenticated.
        /// </summary>
        public bool HasAuth => !string.IsNullOrEmpty(User);

        /// <summary>Basic-заголовок для аутентификации у вышестоящего HTTP-прокси.</summary>
        public string BasicHeader =>
            "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Pass));

        /// <summary>
        /// For example, Socks5 at host h, port 1080 gives "SOCKS5 h:1080".
        /// </summary>
        public string Label => $"{Kind.ToString().ToUpperInvariant()} {Host}:{Port}";
    }

    internal enum ProxyKind { Http, Https, Socks5 }
}
