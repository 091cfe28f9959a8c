/*
 * Tests PatchService as MainWindow joins it: manifests are signed with a key made here, and an
 * in-memory handler plays the update server, serving its bodies by URL path and recording each
 * request.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Orion2Launcher;
using Xunit;

public sealed class PatchServiceTests : IDisposable
{
    /// <summary>
    /// A fresh 2048-bit key for each test instance; its public half, as XML, goes to ReadManifest
    /// and PatchService, so manifests signed by Sign pass its check.
    /// </summary>
    private readonly RSA key = RSA.Create(2048);
    // Not created here, so the first update also installs into a folder that doesn't exist yet.
    private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "client");
    /// <summary>
    /// Response bodies keyed by URL path; Server answers 404 with an empty body for any path not
    /// held here.
    /// </summary>
    private readonly Dictionary<string, byte[]> served = new();
    /// <summary>
    /// Each path Server receives, in arrival order and with repeats, so tests can check exactly
    /// what was downloaded.
    /// </summary>
    private readonly List<string> fetched = new();

    public void Dispose()
    {
        key.Dispose();
        // Deletes the random parent folder as well as root; skipped when no update ever created
        // root.
        if (Directory.Exists(root)) Directory.Delete(Path.GetDirectoryName(root)!, true);
    }

    /// <summary>
    /// The same scheme the update server uses for manifest.txt.sig: SHA-256 with PKCS#1 padding.
    /// </summary>
    private byte[] Sign(byte[] data) => key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    private IReadOnlyList<PatchEntry> Read(string manifest)
    {
        var data = Encoding.UTF8.GetBytes(manifest);
        // Signs exactly these bytes, so a failure here comes from the manifest's content, not its
        // signature.
        return PatchService.ReadManifest(data, Sign(data), key.ToXmlString(false));
    }

    // Lowercase digits, as sha256sum prints them, which ReadManifest accepts.
    private static string Line(string path, string content) =>
        $"{path}|{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant()}|{content.Length}\n";

    private void Serve(string manifest, params (string Path, string Body)[] files)
    {
        served["/manifest.txt"] = Encoding.UTF8.GetBytes(manifest);
        // Signed from the stored bytes once; replacing served["/manifest.txt"] later leaves this
        // signature unchanged.
        served["/manifest.txt.sig"] = Sign(served["/manifest.txt"]);
        foreach (var file in files) served[file.Path] = Encoding.UTF8.GetBytes(file.Body);
    }

    private async Task<List<PatchProgress>> UpdateAsync(string url = "https://update.test/manifest.txt", CancellationToken token = default)
    {
        var progress = new Recorder();
        // Server stands in for the network, so every request, whatever its host, is answered from
        // served and recorded in fetched.
        using var http = new HttpClient(new Server(this));
        await new PatchService(http, key.ToXmlString(false)).UpdateAsync(root, new Uri(url), progress, token);
        return progress.Reports;
    }

    private string Local(string path) => File.ReadAllText(Path.Combine(root, path));

    [Fact]
    public void ReadManifestReturnsSignedEntriesAndRefusesBadOnes()
    {
        // 64 hex digits, the length of a SHA-256 hash written in hex.
        var hash = new string('A', 64);
        Assert.Equal([new PatchEntry("Play-Now.exe", hash, 10), new PatchEntry(@"pack\x-1.eridanus2", hash, 3)],
            Read($"Play-Now.exe|{hash}|10\npack\\x-1.eridanus2|{hash}|3\n"));

        var data = Encoding.UTF8.GetBytes($"locale.cfg|{hash}|5");
        // The signature covers other bytes, so this otherwise well-formed line is refused.
        Assert.Throws<InvalidDataException>(() => PatchService.ReadManifest(data, Sign([1]), key.ToXmlString(false)));
        // A sign before the size, a subfolder under pack, two paths differing only in case and an
        // empty manifest are each refused.
        Assert.Throws<InvalidDataException>(() => Read($"locale.cfg|{hash}|+5"));
        Assert.Throws<InvalidDataException>(() => Read($"pack\\sub\\x.eridanus2|{hash}|5"));
        Assert.Throws<InvalidDataException>(() => Read($"pack\\a.eridanus2|{hash}|5\npack\\A.eridanus2|{hash}|5"));
        Assert.Throws<InvalidDataException>(() => Read(""));
    }

    [Fact]
    public async Task UpdateInstallsThenFetchesOnlyWhatDiffers()
    {
        var manifest = Line("Play-Now.exe", "game") + Line("locale.cfg", "ro-RO") + Line(@"pack\a.eridanus2", "data");
        Serve(manifest, ("/Play-Now.exe", "game"), ("/locale.cfg", "ro-RO"), ("/pack/a.eridanus2", "data"));
        // The first run installs all three files into a root that doesn't exist yet.
        await UpdateAsync();

        File.WriteAllText(Path.Combine(root, "locale.cfg"), "en-US");
        File.Delete(Path.Combine(root, @"pack\a.eridanus2"));
        // Clearing leaves only the second run's requests to compare.
        fetched.Clear();
        var reports = await UpdateAsync();

        Assert.Equal(["game", "ro-RO", "data"], [Local("Play-Now.exe"), Local("locale.cfg"), Local(@"pack\a.eridanus2")]);
        // Play-Now.exe still matches its hash and isn't fetched again; the changed locale.cfg and
        // the deleted pack file are.
        Assert.Equal(["/manifest.txt", "/manifest.txt.sig", "/locale.cfg", "/pack/a.eridanus2"], fetched);
        // The last report reaches 1, the whole update.
        Assert.Equal(1, reports[^1].Fraction);
    }

    [Fact]
    public async Task UpdateKeepsOlderFileOnBadDownloadAndRefusesBadTransport()
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "locale.cfg"), "en-US");
        // Each served body has the right length but one wrong letter, so only its hash fails.
        Serve(Line("locale.cfg", "ro-RO") + Line("Play-Now.exe", "game"), ("/locale.cfg", "ro-RX"), ("/Play-Now.exe", "gamX"));

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync());
        // Neither bad download leaves any file behind, and the older locale.cfg keeps its content.
        Assert.Equal(["locale.cfg"], Directory.GetFiles(root).Select(Path.GetFileName));
        Assert.Equal("en-US", Local("locale.cfg"));
        // locale.cfg is requested twice within that one run before the update throws.
        Assert.Equal(2, fetched.Count(path => path == "/locale.cfg"));

        // Plain http is refused, although the handler would answer it.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync("http://update.test/manifest.txt"));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => UpdateAsync(token: new CancellationToken(true)));
        served["/manifest.txt"] = new byte[(1 << 20) + 1];
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync());
        served.Remove("/manifest.txt");
        // With no manifest the handler answers 404, which surfaces as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateAsync());
    }

    private sealed class Recorder : IProgress<PatchProgress>
    {
        internal List<PatchProgress> Reports { get; } = new();
        public void Report(PatchProgress value) => Reports.Add(value);
    }

    private sealed class Server(PatchServiceTests test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Only the path is matched, so the http URL above reaches the same bodies.
            var path = request.RequestUri!.AbsolutePath;
            test.fetched.Add(path);
            var found = test.served.TryGetValue(path, out var body);
            return Task.FromResult(new HttpResponseMessage(found ? HttpStatusCode.OK : HttpStatusCode.NotFound)
            {
                RequestMessage = request,
                Content = new ByteArrayContent(body ?? [])
            });
        }
    }
}
