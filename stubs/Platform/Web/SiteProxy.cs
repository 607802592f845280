// The stand-in for the photo site's servers: an HTTP proxy on 127.0.0.1 that serves SITE/<host>/<path> over TLS with certificates from its own CA.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Host;

/// <summary>
/// Accepts "CONNECT host:port" (answers 200, then speaks TLS as that host with a leaf certificate
/// issued by <see cref="Ca"/>) and plain absolute-form requests ("GET http://host/path"). Inside,
/// HTTP/1.1 GET and HEAD requests are served from SITE/&lt;host&gt;/&lt;path&gt;: the query string is
/// ignored, the path is URL-decoded, a path ending in / serves index.html; anything else is 404.
/// </summary>
public sealed class SiteProxy : IDisposable
{
    const int MaxHeadBytes = 64 * 1024;

    readonly string _siteDir;
    readonly TcpListener _listener;
    readonly CancellationTokenSource _cts = new CancellationTokenSource();
    readonly ECDsa _caKey;
    readonly ConcurrentDictionary<string, Lazy<SslStreamCertificateContext>> _leaves =
        new ConcurrentDictionary<string, Lazy<SslStreamCertificateContext>>(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<TcpClient, bool> _open = new ConcurrentDictionary<TcpClient, bool>();
    readonly WebProxy _proxy;
    bool _applied;
    IWebProxy _oldWebRequestProxy;
    IWebProxy _oldHttpClientProxy;
    RemoteCertificateValidationCallback _oldCallback;
    int _disposed;

    public SiteProxy(string siteDir, int port = 0)
    {
        _siteDir = Path.GetFullPath(siteDir);
        _caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Ca = CreateCa(_caKey);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _proxy = new WebProxy("http://127.0.0.1:" + Port + "/");
        _ = AcceptLoopAsync();
    }

    public int Port { get; }

    /// <summary>The CA that issues every host certificate; the only root the validation trusts.</summary>
    public X509Certificate2 Ca { get; }

    /// <summary>
    /// Points WebRequest.DefaultWebProxy (so WebClient and HttpWebRequest) and HttpClient.DefaultProxy at
    /// this proxy, and makes ServicePointManager's callback trust this CA alone. Dispose puts back what
    /// was there before.
    /// </summary>
    public void Apply()
    {
        if (!_applied)
        {
            _oldWebRequestProxy = WebRequest.DefaultWebProxy;
            _oldHttpClientProxy = HttpClient.DefaultProxy;
            _oldCallback = ServicePointManager.ServerCertificateValidationCallback;
            _applied = true;
        }
        WebRequest.DefaultWebProxy = _proxy;
        HttpClient.DefaultProxy = _proxy;
        ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
    }

    /// <summary>An HttpClient through this proxy that trusts this CA alone.</summary>
    public HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler { Proxy = _proxy, UseProxy = true };
        handler.SslOptions.RemoteCertificateValidationCallback = ValidateServerCertificate;
        return new HttpClient(handler);
    }

    /// <summary>
    /// Accepts only a certificate for the requested name whose chain, built with this CA as the one
    /// custom root, ends at this CA. The framework's chain error is expected (the CA is in no system
    /// store) and replaced by this build; any other error refuses.
    /// </summary>
    bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
        if (certificate == null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
        {
            return false;
        }
        using var leaf = new X509Certificate2(certificate);
        using var custom = new X509Chain();
        custom.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        custom.ChainPolicy.CustomTrustStore.Add(Ca);
        custom.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (!custom.Build(leaf))
        {
            return false;
        }
        var root = custom.ChainElements[custom.ChainElements.Count - 1].Certificate;
        return root.RawData.AsSpan().SequenceEqual(Ca.RawData);
    }

    static X509Certificate2 CreateCa(ECDsa key)
    {
        var request = new CertificateRequest("CN=Photo site stand-in CA, O=Host", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddDays(-2), now.AddYears(10));
    }

    SslStreamCertificateContext LeafFor(string host) =>
        _leaves.GetOrAdd(host, h => new Lazy<SslStreamCertificateContext>(() => CreateLeaf(h))).Value;

    SslStreamCertificateContext CreateLeaf(string host)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        if (IPAddress.TryParse(host, out var address))
        {
            san.AddIpAddress(address);
        }
        else
        {
            san.AddDnsName(host);
        }
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Ca, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var now = DateTimeOffset.UtcNow;
        using var issued = request.Create(Ca, now.AddDays(-1), now.AddYears(1), serial);
        var leaf = issued.CopyWithPrivateKey(key);
        return SslStreamCertificateContext.Create(leaf, new X509Certificate2Collection(), offline: true);
    }

    async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_cts.Token);
            }
            catch
            {
                return;
            }
            _open[client] = true;
            _ = Task.Run(() => HandleConnectionAsync(client));
        }
    }

    async Task HandleConnectionAsync(TcpClient client)
    {
        try
        {
            using (client)
            {
                client.NoDelay = true;
                var network = client.GetStream();
                var head = await ReadHeadAsync(network);
                if (head == null)
                {
                    return;
                }
                if (head.Method.Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                {
                    var host = HostOf(head.Target);
                    await WriteAsync(network, "HTTP/1.1 200 Connection Established\r\n\r\n");
                    using var tls = new SslStream(network, false);
                    await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificateContext = LeafFor(host),
                        ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http11 },
                    }, _cts.Token);
                    await ServeAsync(tls, host, null);
                }
                else
                {
                    await ServeAsync(network, null, head);
                }
            }
        }
        catch
        {
            // A refused certificate, a dropped connection or Dispose: the connection just ends.
        }
        finally
        {
            _open.TryRemove(client, out _);
        }
    }

    /// <summary>Serves requests on one connection until either side closes it.</summary>
    async Task ServeAsync(Stream stream, string tunnelHost, Head head)
    {
        while (true)
        {
            head ??= await ReadHeadAsync(stream);
            if (head == null)
            {
                return;
            }
            var contentLength = head.Header("Content-Length");
            if (contentLength != null && long.TryParse(contentLength, out var bodyLength) && bodyLength > 0)
            {
                await DrainAsync(stream, bodyLength);
            }

            var host = tunnelHost;
            var target = head.Target;
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(target);
                host ??= uri.Host;
                target = uri.PathAndQuery;
            }
            host ??= HostOf(head.Header("Host") ?? "");

            var connection = (head.Header("Connection") ?? head.Header("Proxy-Connection") ?? "").ToLowerInvariant();
            var keepAlive = head.Version == "HTTP/1.1" ? !connection.Contains("close") : connection.Contains("keep-alive");
            var isHead = head.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase);

            int status;
            string reason, contentType;
            byte[] body;
            if (!isHead && !head.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                (status, reason, contentType, body) = (405, "Method Not Allowed", "text/plain", Encoding.ASCII.GetBytes("Method Not Allowed\n"));
            }
            else if (Resolve(host, target) is string file)
            {
                (status, reason, contentType, body) = (200, "OK", ContentTypeOf(file), await File.ReadAllBytesAsync(file));
            }
            else
            {
                (status, reason, contentType, body) = (404, "Not Found", "text/plain", Encoding.ASCII.GetBytes("Not Found\n"));
            }

            var response = new StringBuilder()
                .Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n")
                .Append("Content-Type: ").Append(contentType).Append("\r\n")
                .Append("Content-Length: ").Append(body.Length).Append("\r\n")
                .Append("Connection: ").Append(keepAlive ? "keep-alive" : "close").Append("\r\n\r\n");
            await WriteAsync(stream, response.ToString());
            if (!isHead)
            {
                await stream.WriteAsync(body, _cts.Token);
            }
            await stream.FlushAsync(_cts.Token);
            if (!keepAlive)
            {
                return;
            }
            head = null;
        }
    }

    /// <summary>SITE/host/path for an existing file inside the host's folder, else null.</summary>
    string Resolve(string host, string target)
    {
        if (string.IsNullOrEmpty(host) || host.IndexOfAny(new[] { '/', '\\' }) >= 0 || host.StartsWith('.'))
        {
            return null;
        }
        var end = target.IndexOfAny(new[] { '?', '#' });
        var path = Uri.UnescapeDataString(end >= 0 ? target.Substring(0, end) : target);
        if (path.Length == 0 || path.EndsWith('/'))
        {
            path += "index.html";
        }
        var hostDir = Path.GetFullPath(Path.Combine(_siteDir, host.ToLowerInvariant()));
        var file = Path.GetFullPath(Path.Combine(hostDir, path.TrimStart('/')));
        if (!file.StartsWith(hostDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return null;
        }
        return File.Exists(file) ? file : null;
    }

    /// <summary>
    /// Extensions outside this table, such as .css, .js or .gif, are sent as
    /// application/octet-stream, whereas common web servers send their usual types for them.
    /// </summary>
    static string ContentTypeOf(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".mp4" => "video/mp4",
        ".json" => "application/json; charset=utf-8",
        _ => "application/octet-stream",
    };

    static string HostOf(string authority)
    {
        if (authority.StartsWith('['))
        {
            var close = authority.IndexOf(']');
            return close > 0 ? authority.Substring(1, close - 1) : authority;
        }
        var colon = authority.LastIndexOf(':');
        return (colon >= 0 ? authority.Substring(0, colon) : authority).ToLowerInvariant();
    }

    sealed class Head
    {
        public string Method, Target, Version;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// Reads a request line and headers a byte at a time, so nothing after them (a TLS handshake
    /// after CONNECT, the next request) is taken from the stream. Null at end of stream.
    /// </summary>
    async Task<Head> ReadHeadAsync(Stream stream)
    {
        var bytes = new List<byte>(512);
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, _cts.Token) == 0)
            {
                return null;
            }
            bytes.Add(one[0]);
            var n = bytes.Count;
            if (n == 2 && bytes[0] == '\r' && bytes[1] == '\n')
            {
                bytes.Clear(); // a stray empty line between requests
            }
            else if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
            {
                break;
            }
            else if (n > MaxHeadBytes)
            {
                return null;
            }
        }
        var lines = Encoding.Latin1.GetString(bytes.ToArray()).Split("\r\n");
        var parts = lines[0].Split(' ');
        if (parts.Length != 3)
        {
            return null;
        }
        var head = new Head { Method = parts[0], Target = parts[1], Version = parts[2] };
        for (var i = 1; i < lines.Length; i++)
        {
            var colon = lines[i].IndexOf(':');
            if (colon > 0)
            {
                head.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
        }
        return head;
    }

    async Task DrainAsync(Stream stream, long length)
    {
        var buffer = new byte[8192];
        while (length > 0)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, length)), _cts.Token);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }
            length -= read;
        }
    }

    Task WriteAsync(Stream stream, string text) => stream.WriteAsync(Encoding.Latin1.GetBytes(text), _cts.Token).AsTask();

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        if (_applied)
        {
            if (ReferenceEquals(WebRequest.DefaultWebProxy, _proxy))
            {
                WebRequest.DefaultWebProxy = _oldWebRequestProxy;
            }
            if (ReferenceEquals(HttpClient.DefaultProxy, _proxy))
            {
                HttpClient.DefaultProxy = _oldHttpClientProxy ?? new WebProxy();
            }
            if (ServicePointManager.ServerCertificateValidationCallback == (RemoteCertificateValidationCallback)ValidateServerCertificate)
            {
                ServicePointManager.ServerCertificateValidationCallback = _oldCallback;
            }
        }
        _cts.Cancel();
        _listener.Stop();
        foreach (var client in _open.Keys)
        {
            client.Dispose();
        }
        foreach (var leaf in _leaves.Values)
        {
            if (leaf.IsValueCreated)
            {
                leaf.Value.TargetCertificate.Dispose();
            }
        }
    }
}
