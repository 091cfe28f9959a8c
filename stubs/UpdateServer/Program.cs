/*
 * Stand-in for the launcher's update server, not the real one. It lists a client folder's
 * Play-Now.exe, locale.cfg and the files directly in pack/ whose names ReadManifest allows,
 * signs that manifest with update-server.pem (the private half of the launcher's PublicKey), and
 * lets Kestrel serve the manifest, its .sig and the folder's files over HTTPS on localhost, at the
 * address that src/launcher.json names.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileProviders;

var folder = Path.GetFullPath(args[0]);
var pack = Path.Combine(folder, "pack");
// Manifest paths use backslashes, as ReadManifest expects.
var names = new[] { "Play-Now.exe", "locale.cfg" }.Where(name => File.Exists(Path.Combine(folder, name)))
    .Concat((Directory.Exists(pack) ? Directory.GetFiles(pack) : []).Select(file => @"pack\" + Path.GetFileName(file))
        .Where(name => Regex.IsMatch(name, @"\Apack\\[a-zA-Z0-9][a-zA-Z0-9_-]*\.eridanus2\z")));
var manifest = new StringBuilder();
foreach (var name in names)
{
    var bytes = File.ReadAllBytes(Path.Combine(folder, name.Replace('\\', '/')));
    manifest.Append($"{name}|{Convert.ToHexString(SHA256.HashData(bytes))}|{bytes.Length}\n");
}
var data = Encoding.UTF8.GetBytes(manifest.ToString());
using var key = RSA.Create();
key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-server.pem")));
// SHA-256 with PKCS#1 padding, as ReadManifest verifies.
var signature = key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

var app = WebApplication.Create();
app.MapGet("/manifest.txt", () => Results.Bytes(data, "text/plain"));
app.MapGet("/manifest.txt.sig", () => Results.Bytes(signature, "application/octet-stream"));
// Any other path is a file of the folder; what the folder doesn't hold answers 404.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), ServeUnknownFileTypes = true });
app.Run("https://localhost:5443");
