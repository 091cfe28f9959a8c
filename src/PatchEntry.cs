/*
 * Holds one manifest entry: its relative path, expected hash and byte size, plus names derived
 * from the path.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Orion2Launcher;

internal sealed record PatchEntry(string RelativePath, string Sha256, long Size)
{
    internal string FileName => System.IO.Path.GetFileName(RelativePath);
    internal string AssetName => RelativePath.Replace('\\', '_');
}
