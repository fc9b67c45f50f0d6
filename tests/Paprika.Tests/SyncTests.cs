using System.Net;
using System.Net.Sockets;
using System.Text;
using Paprika.Shared.Billing;
using Recipes;
using Xunit;

namespace Paprika.Tests;

[Collection(nameof(CommandLine))]
public class SyncTests
{
    /// <summary>
    /// Serves one HTTP reply on 127.0.0.1 and returns the address and the task serving it, which
    /// gives the request's head.
    /// </summary>
    private static (Uri uri, Task<string> served) ServeOnce(string status, byte[] body)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var uri = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/installer.exe");
        var served = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var request = new byte[4096];
            int length = 0, read;
            do length += read = await stream.ReadAsync(request.AsMemory(length));
            while (read > 0 && !Encoding.ASCII.GetString(request, 0, length).Contains("\r\n\r\n"));
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head);
            await stream.WriteAsync(body);
            listener.Stop();
            return Encoding.ASCII.GetString(request, 0, length);
        });
        return (uri, served);
    }

    private sealed class Percentages : IProgress<int>
    {
        public readonly List<int> Values = new();
        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task UpdateInstallerIsDownloadedToTheFileWithProgress()
    {
        var body = new byte[200_000];
        new Random(1).NextBytes(body);
        var (uri, served) = ServeOnce("200 OK", body);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
        var progress = new Percentages();
        try
        {
            using var client = new HttpClient();
            await FileDownloader.DownloadAsync(client, uri, path, progress, CancellationToken.None);
            await served;
            Assert.Equal(body, File.ReadAllBytes(path));
            Assert.Equal(100, progress.Values.Last());
            Assert.Equal(progress.Values.Distinct().Count(), progress.Values.Count);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task FailedInstallerDownloadLeavesNoFile()
    {
        var (uri, served) = ServeOnce("404 Not Found", Encoding.ASCII.GetBytes("missing"));
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
        File.WriteAllText(path, "old partial download");
        using var client = new HttpClient();
        await Assert.ThrowsAsync<HttpRequestException>(() => FileDownloader.DownloadAsync(client, uri, path, null, CancellationToken.None));
        await served;
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void StoredSecretsDecryptWithTheirPasswordOnly()
    {
        var first = StringCipher.Encrypt("receipt body", "pw");
        var second = StringCipher.Encrypt("receipt body", "pw");
        Assert.NotEqual(first, second);
        Assert.Equal("receipt body", StringCipher.Decrypt(first, "pw"));
        Assert.Equal("receipt body", StringCipher.Decrypt(second, "pw"));

        string withWrongPassword = null;
        try { withWrongPassword = StringCipher.Decrypt(first, "other pw"); } catch (System.Security.Cryptography.CryptographicException) { }
        Assert.NotEqual("receipt body", withWrongPassword);
    }

    [Fact]
    public async Task SyncedPhotoIsDownloadedWithTheAccountTokenFromTheDownloadPath()
    {
        var settings = typeof(AppSettings2).GetField("_data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var endpoint = ServerEndpoint.Default;
        var body = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
        var (uri, served) = ServeOnce("200 OK", body);
        try
        {
            settings.SetValue(null, new Dictionary<string, string> { ["SyncEmail"] = "\"cook@example.test\"", ["SyncToken"] = "\"token-1\"" });
            ServerEndpoint.Default = new ServerEndpoint(Alignment.Center, uri.Host, uri.Port);

            Assert.Equal(body, await ApiClient.Instance.DownloadPhoto("photo-1", null));
            string request = await served;
            Assert.StartsWith("GET /photos/photo-1/download ", request);
            Assert.Contains("Authorization: Bearer token-1\r\n", request);
        }
        finally
        {
            settings.SetValue(null, null);
            ServerEndpoint.Default = endpoint;
        }
    }

    [Fact]
    public void FallbackKeyDerivationMatchesThePlatformOne()
    {
        var salt = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        var expected = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2("pässword", salt, 1000, System.Security.Cryptography.HashAlgorithmName.SHA1, 48);
        Assert.Equal(expected, StringCipher.DerivePbkdf2(Encoding.UTF8.GetBytes("pässword"), salt, 1000, 48));
    }

    [Theory]
    // The modes go in as numbers: with the enum itself as theory data the runner never found this test.
    [InlineData((int)PurchaseMode.Premium, true, false)]
    [InlineData((int)PurchaseMode.Standard, false, true)]
    [InlineData((int)PurchaseMode.Free, false, false)]
    [InlineData((int)PurchaseMode.Free, true, true)]
    public void PremiumUpgradeIsBlockedUnlessAlreadyPremium(int mode, bool trialAvailable, bool blocked)
    {
        Assert.Equal(blocked, PurchaseRules.IsPremiumBlocked((PurchaseMode)mode, trialAvailable));
    }

    [Fact]
    public void UnpaidModeIsRefusedAndOnlyPremiumOpensFeaturesOutsideCookbooks()
    {
        var saved = PurchaseAccess.PurchaseModeProvider;
        try
        {
            PurchaseAccess.PurchaseModeProvider = () => PurchaseMode.Free;
            Assert.False(PurchaseAccess.HasAccess(SearchResultKind.Cookbooks));
            Assert.False(PurchaseAccess.HasAccess(SearchResultKind.Category));

            PurchaseAccess.PurchaseModeProvider = () => PurchaseMode.Standard;
            Assert.True(PurchaseAccess.HasAccess(SearchResultKind.Cookbooks));
            Assert.False(PurchaseAccess.HasAccess(SearchResultKind.Category));

            PurchaseAccess.PurchaseModeProvider = () => PurchaseMode.Premium;
            Assert.True(PurchaseAccess.HasAccess(SearchResultKind.Category));
        }
        finally
        {
            PurchaseAccess.PurchaseModeProvider = saved;
        }
    }

    [Fact]
    public async Task RefreshedSubscriptionOpensTheLinkTheServerNames()
    {
        var nav = await SubscriptionNavigation.ResolveSubscriptionAsync(() => Task.FromResult(new ProductInfo { Kind = KeyKind.Alpha, Url = "https://example.test/manage" }), true, null);

        Assert.Equal("https://example.test/manage", nav.Url);
        Assert.Null(nav.Message);
    }

    [Fact]
    public async Task SubscriptionFallbackWinsWithoutRefreshOrOnFailureAndServerErrorsAreShown()
    {
        var fetched = false;
        var cached = await SubscriptionNavigation.ResolveSubscriptionAsync(() => { fetched = true; return Task.FromResult(new ProductInfo()); }, false, "https://example.test/cached");
        Assert.False(fetched);
        Assert.Equal("https://example.test/cached", cached.Url);

        var failed = await SubscriptionNavigation.ResolveSubscriptionAsync(() => throw new HttpRequestException("down"), true, "https://example.test/cached");
        Assert.Equal("https://example.test/cached", failed.Url);

        var refused = await SubscriptionNavigation.ResolveSubscriptionAsync(() => throw new ApiErrorException(ApiErrorException.AccessDeniedCode, "no such account"), true, null);
        Assert.Null(refused.Url);
        Assert.Equal("no such account", refused.Message);
    }

    private static OfferReporter Reporter(Func<string, Task<bool>> check, bool premium = false) => new(new MemoryOfferStore())
    {
        DeviceIdProvider = () => "device-1",
        IsPremiumProvider = () => premium,
        IsEnabledProvider = () => true,
        IsSuppressedProvider = () => false,
        ConnectivityCheck = check,
    };

    [Fact]
    public async Task ConnectivityProbeAsksForThisDevice()
    {
        string asked = null;
        var channel = await Reporter(id => { asked = id; return Task.FromResult(true); }).ProbeConnectivityAsync();

        Assert.Equal("device-1", asked);
        Assert.Equal(ShareChannel.Link, channel);
    }

    [Fact]
    public async Task ConnectivityProbeTellsRetryableFailuresFromMissingDevices()
    {
        Assert.Equal(ShareChannel.Message, await Reporter(_ => Task.FromResult(false)).ProbeConnectivityAsync());
        Assert.Equal(ShareChannel.Copy, await Reporter(_ => throw new HttpStatusException(503, "busy")).ProbeConnectivityAsync());
        Assert.Equal(ShareChannel.Copy, await Reporter(_ => throw new HttpStatusException(429, "slow down")).ProbeConnectivityAsync());
        Assert.Equal(ShareChannel.Message, await Reporter(_ => throw new HttpStatusException(404, "gone")).ProbeConnectivityAsync());
        Assert.Equal(ShareChannel.Copy, await Reporter(_ => throw new TaskCanceledException()).ProbeConnectivityAsync());

        var called = false;
        Assert.Equal(ShareChannel.Copy, await Reporter(_ => { called = true; return Task.FromResult(true); }, premium: true).ProbeConnectivityAsync());
        Assert.False(called);
    }
}
