/*
 * Parses an update release from JSON and rejects it unless the version is three dot-separated
 * digit groups and the SHA-256 is exactly 64 hex digits. It also checks a host version against the
 * release's inclusive range and checks an archive's hash against the release.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class NativeUpdateRelease
{
    public string Version { get; set; }
    public string Sha256 { get; set; }
    public int MinHostVersion { get; set; }
    public int MaxHostVersion { get; set; }
}
internal static class NativeUpdates
{
    internal static NativeUpdateRelease Validate(string json)
    {
        NativeUpdateRelease release=new JavaScriptSerializer().Deserialize<NativeUpdateRelease>(json);
        if (release==null||release.Version==null||!Regex.IsMatch(release.Version,@"^[0-9]+\.[0-9]+\.[0-9]+\z")) throw new IOException("更新版本号无效");
        if (release.Sha256==null||!Regex.IsMatch(release.Sha256,@"^[0-9a-fA-F]{64}\z")) throw new IOException("更新包校验值无效");
        return release;
    }
    internal static bool Compatible(NativeUpdateRelease release,int hostVersion) { return release.MinHostVersion<=hostVersion&&hostVersion<=release.MaxHostVersion; }
    internal static void VerifyArchive(byte[] bytes,NativeUpdateRelease release)
    {
        using (SHA256 sha=SHA256.Create()) {
            // The computed hash is upper-case hex with the dashes removed, and the
            // case-insensitive compare lets the release give either case.
            if (!string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-",""),release.Sha256,StringComparison.OrdinalIgnoreCase)) throw new IOException("更新包校验失败");
        }
    }
}
