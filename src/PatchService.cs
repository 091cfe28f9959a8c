/*
 * Downloads a manifest and its detached signature, verifies the RSA signature, and parses each
 * line into a relative path, SHA-256 digest and size. UpdateAsync then hashes every listed local
 * file to find those that are missing or differ, and sums their sizes as the progress total. Each
 * such file is streamed into a .part file and hashed as it arrives. A matching download replaces
 * the file and removes its .bak copy. A failed one is retried once when an older copy exists,
 * after which the backup is restored or the bad file is deleted, and the update fails once the
 * other files are done.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Orion2Launcher;

/// <summary>Manifest Eridanus2 semnat și actualizare atomică fișier cu fișier.</summary>
sealed class PatchService(HttpClient http, string publicKey)
{
    private readonly HttpClient _http = http;
    private readonly string _publicKey = publicKey;
    /// <summary>
    /// Throws before parsing if the signature fails to verify with SHA-256 and PKCS#1 padding, so
    /// unsigned content never reaches the parser.
    /// </summary>
    internal static IReadOnlyList<PatchEntry> ReadManifest(byte[] data, byte[] signature, string publicKey)
    {
        using var rsa = RSA.Create();
        rsa.FromXmlString(publicKey);
        if (!rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Semnătura manifestului este invalidă.");
        // The strict decoder throws on invalid UTF-8 instead of substituting characters.
        using var reader = new StreamReader(new MemoryStream(data), new UTF8Encoding(false, true));
        var entries = new List<PatchEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Each line must be path|hash|size: one of the two fixed names or a single file
            // directly under pack matching the pattern, 64 hex digits, and a positive size in
            // plain digits. NumberStyles.None rejects signs, spaces and separators, and a repeated
            // path compared without case fails the whole manifest. The hash is kept in uppercase,
            // as FileHashAsync and the download check produce it.
            var item = line.Split('|');
            if (item.Length != 3 || (item[0] != "Play-Now.exe" && item[0] != "locale.cfg"
                && !Regex.IsMatch(item[0], @"\Apack\\[a-zA-Z0-9][a-zA-Z0-9_-]*\.eridanus2\z"))
                || !Regex.IsMatch(item[1], @"\A[0-9a-fA-F]{64}\z")
                || !long.TryParse(item[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var size)
                || size <= 0 || !seen.Add(item[0]))
                throw new InvalidDataException("Manifestul conține o intrare incompatibilă cu Eridanus.");
            entries.Add(new(item[0], item[1].ToUpperInvariant(), size));
        }
        // An empty manifest is rejected rather than treated as nothing to update.
        if (entries.Count == 0) throw new InvalidDataException("Manifestul Eridanus este gol.");
        return entries;
    }
    internal async Task UpdateAsync(string root, Uri manifestUrl, IProgress<PatchProgress> progress, CancellationToken token)
    {
        // The manifest is capped at 1 MiB, and the signature, fetched from the manifest URL with
        // .sig appended, at 2048 bytes.
        var bytes = await ReadLimitedAsync(manifestUrl, 1 << 20, token).ConfigureAwait(false);
        var signature = await ReadLimitedAsync(new Uri(manifestUrl.AbsoluteUri + ".sig"), 2048, token).ConfigureAwait(false);
        var current = ReadManifest(bytes, signature, _publicKey);
        var missing = new List<PatchEntry>();
        long total = 0;
        foreach (var entry in current)
        {
            var path = Path.Combine(root, entry.RelativePath.Replace('/', '\\'));
            // A reparse point on the file or its folder stops the update before anything is hashed
            // or written.
            RejectLink(path); RejectLink(Path.GetDirectoryName(path)!);
            // Length is compared first, so the hash is computed only when the size already
            // matches.
            if (File.Exists(path) && new FileInfo(path).Length == entry.Size && await FileHashAsync(path, token) == entry.Sha256) continue;
            missing.Add(entry); total += entry.Size;
        }
        long done = 0;
        var corrupt = new List<string>();
        foreach (var entry in missing)
        {
            // Holds the progress before this file, so a failed attempt can roll the counter back.
            long prior = done;
            var path = Path.Combine(root, entry.RelativePath.Replace('/', '\\'));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var backup = path + ".bak";
            var temporary = path + ".part";
            // The file is copied, not moved, so it stays in place during the download; only an
            // existing file gets a second attempt.
            if (File.Exists(path)) { RejectLink(path); File.Copy(path, backup, true); }
            var attempts = File.Exists(path) ? 2 : 1;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                // The entry path, with forward slashes, resolves relative to the manifest URL, so
                // files are fetched from beside the manifest.
                using var response = await OpenAsync(new Uri(manifestUrl, entry.RelativePath.Replace("\\", "/")), token);
                using var source = await response.Content.ReadAsStreamAsync(token);
                using var target = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write });
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[1 << 20];
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    sha.AppendData(buffer.AsSpan(0, read)); done += read;
                    // Progress is bytes received over the missing total; Math.Max avoids dividing
                    // by zero.
                    progress.Report(new(done / (double)Math.Max(total, 1), $"Se verifică și se descarcă {entry.RelativePath}"));
                }
                // A wrong length yields an empty string, which never equals a 64-digit hash.
                var actual = target.Length == entry.Size ? Convert.ToHexString(sha.GetHashAndReset()) : "";
                // Closes the stream before the move so the .part file is no longer held open.
                target.Dispose();
                if (actual == entry.Sha256)
                {
                    File.Move(temporary, path, true);
                    if (File.Exists(backup)) File.Delete(backup);
                    break;
                }
                progress.Report(new(prior / (double)Math.Max(total, 1), $"Hash invalid pentru {entry.RelativePath}. Se încearcă din nou."));
                done = prior;
                if (File.Exists(temporary)) File.Delete(temporary);
                // On the last attempt the backup is restored if there is one; otherwise any file
                // at the path is deleted.
                if (attempt + 1 == attempts)
                {
                    if (File.Exists(backup)) { File.Move(backup, path, true); progress.Report(new(prior / (double)Math.Max(total, 1), $"Fișier păstrat: {entry.RelativePath}. Hash invalid.")); }
                    else if (File.Exists(path)) { File.Delete(path); progress.Report(new(prior / (double)Math.Max(total, 1), $"Fișier corupt eliminat: {entry.RelativePath}")); }
                    corrupt.Add(entry.RelativePath);
                    break;
                }
            }
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        // The other files are still updated, but a file that stayed corrupt fails the check.
        if (corrupt.Count > 0) throw new InvalidDataException($"Fișiere corupte după descărcare: {string.Join(", ", corrupt)}.");
        // A total of zero means every file already matched.
        progress.Report(new(1, total == 0 ? "Client Eridanus2 verificat." : "Actualizare finalizată."));
    }
    private async Task<HttpResponseMessage> OpenAsync(Uri url, CancellationToken token)
    {
        if (url.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Actualizările necesită HTTPS.");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // The cache headers ask any intermediaries for a fresh copy.
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero };
        request.Headers.Pragma.ParseAdd("no-cache");
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed; the caller
        // owns and disposes the response.
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // The scheme of the request that produced the response is also checked, so a redirect away
        // from HTTPS is refused, and the response is disposed before throwing.
        if (!response.IsSuccessStatusCode || response.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
        { var code = (int)response.StatusCode; response.Dispose(); throw new HttpRequestException($"Serverul de actualizări a răspuns cu HTTP {code}."); }
        return response;
    }
    private async Task<byte[]> ReadLimitedAsync(Uri url, int limit, CancellationToken token)
    {
        using var response = await OpenAsync(url, token); await using var stream = await response.Content.ReadAsStreamAsync(token);
        // One byte past the limit is requested to detect oversized bodies: with limit 2048, a
        // 2049th byte makes count 2049 and the read is rejected.
        var bytes = new byte[limit + 1]; var count = await stream.ReadAtLeastAsync(bytes, bytes.Length, false, token);
        if (count > limit) throw new InvalidDataException("Manifestul sau semnătura depășește limita admisă.");
        return bytes[..count];
    }
    private static async Task<string> FileHashAsync(string path, CancellationToken token)
    {
        // Streams the file through SHA-256 and returns the digest as uppercase hex.
        await using var input = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, token));
    }
    private static void RejectLink(string path)
    {
        // A missing path or folder passes, since files that are still to be downloaded may not
        // exist yet.
        try { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Folderul pack și fișierele actualizate trebuie să fie locale."); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
}
