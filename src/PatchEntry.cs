/*
 * Holds one manifest entry: its relative path, expected hash and byte size, plus names derived
 * from the path.
 */
using System.IO;

namespace Orion2Launcher;

internal sealed record PatchEntry(string RelativePath, string Sha256, long Size)
{
    internal string FileName => Path.GetFileName(RelativePath);
    internal string AssetName => RelativePath.Replace('\\', '_');
}
