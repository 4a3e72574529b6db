/*
 * A local HTTPS proxy fixture feeds canned update manifests to UpdateChecker.CheckAsync so its
 * acceptance and rejection rules can be tested without the network. FeedProxy trusts a self-signed
 * certificate in the current user's root store and routes every HttpClient through itself. Each
 * test writes Body and then calls CheckAsync. xUnit runs the tests of one class in sequence, so
 * the shared Body field is not raced.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace AnyConnectAssistant.Tests;

/// <summary>
/// A proxy on 127.0.0.1 that HttpClient.DefaultProxy points at: it answers CONNECT and then serves
/// the feed host over TLS with a throwaway certificate trusted for the test run.
/// </summary>
public sealed class FeedProxy : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, which is read back from LocalEndpoint once the
    /// listener starts.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly X509Certificate2 _trusted;
    public string Body = "";

    public FeedProxy()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=download.vpn-provider.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("download.vpn-provider.example");
        request.CertificateExtensions.Add(names.Build());
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Reloading the exported certificate-only bytes gives a copy without the private key; the
        // same copy is removed from the store in Dispose.
        _trusted = X509CertificateLoader.LoadCertificate(_certificate.Export(X509ContentType.Cert));
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_trusted);
        }
        _listener.Start();
        // The proxy is set after Start because the port is only known once the listener is bound.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}");
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            // Clients are served one at a time, and each connection carries one CONNECT followed
            // by one request.
            using var client = await _listener.AcceptTcpClientAsync();
            try
            {
                var stream = client.GetStream();
                await ReadHeaders(stream);
                // The tunnel is acknowledged in plain text before the TLS handshake runs over the
                // same socket.
                await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                using var tls = new SslStream(stream);
                // The server side needs _certificate, which still holds the private key.
                await tls.AuthenticateAsServerAsync(_certificate);
                await ReadHeaders(tls);
                var body = Encoding.UTF8.GetBytes(Body);
                // Connection: close and an exact byte-count Content-Length tell the client where
                // the body ends, even for multi-byte UTF-8.
                await tls.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await tls.WriteAsync(body);
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Reads one byte at a time until it sees CR LF CR LF, so nothing after the header block is
    /// consumed. Even counts expect '\r' and odd counts expect '\n'. Any other byte resets the
    /// count to 0.
    /// </summary>
    private static async Task ReadHeaders(Stream stream)
    {
        var end = 0;
        var one = new byte[1];
        while (end < 4 && await stream.ReadAsync(one) == 1)
            end = one[0] == (end % 2 == 0 ? '\r' : '\n') ? end + 1 : 0;
    }

    public void Dispose()
    {
        _listener.Stop();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(_trusted);
    }
}

public class UpdateCheckerTests(FeedProxy feed) : IClassFixture<FeedProxy>
{
    private static string Manifest(string build, string url = "https://download.vpn-provider.example/preview/setup.exe", string channel = "preview") =>
        $$"""{"version":"0.1.0-preview.{{build}}","build":"{{build}}","download_url":"{{url}}","channel":"{{channel}}"}""";

    [Fact]
    public void CurrentVersionCarriesTheBuildStamp() =>
        Assert.Matches(@"^0\.1\.0-preview\.\d{8}T\d{6}Z$", UpdateChecker.CurrentVersion);

    [Fact]
    public async Task NewerBuildReturnsTheManifest()
    {
        feed.Body = Manifest("99991231T235959Z");
        var update = await UpdateChecker.CheckAsync();
        Assert.Equal("99991231T235959Z", update?.Build);
        Assert.Equal("https://download.vpn-provider.example/preview/setup.exe", update?.DownloadUrl);
    }

    [Fact]
    public async Task SameBuildReturnsNull()
    {
        // A manifest whose build equals the running build counts as no update.
        feed.Body = Manifest(UpdateChecker.CurrentBuild);
        Assert.Null(await UpdateChecker.CheckAsync());
    }

    /// <summary>
    /// The first four cases reject a non-https URL, another host, another channel, and a build not
    /// in stamp form. In the last case, 65537 leading spaces push the body past 64 KiB and expect a
    /// different message.
    /// </summary>
    public static TheoryData<string, string> RejectedFeeds => new()
    {
        { Manifest("99991231T235959Z", url: "http://download.vpn-provider.example/preview/setup.exe"), "更新信息无效，请稍后重试。" },
        { Manifest("99991231T235959Z", url: "https://elsewhere.example/preview/setup.exe"), "更新信息无效，请稍后重试。" },
        { Manifest("99991231T235959Z", channel: "stable"), "更新信息无效，请稍后重试。" },
        { Manifest("9999-12-31"), "更新信息无效，请稍后重试。" },
        { new string(' ', 65537) + Manifest("99991231T235959Z"), "更新信息异常，请稍后重试。" },
    };

    [Theory, MemberData(nameof(RejectedFeeds))]
    public async Task RejectedFeedThrowsInvalidData(string body, string message)
    {
        feed.Body = body;
        var ex = await Assert.ThrowsAsync<InvalidDataException>(UpdateChecker.CheckAsync);
        Assert.Equal(message, ex.Message);
    }
}
