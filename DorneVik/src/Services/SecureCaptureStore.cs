/*
 * Encrypts chosen private capture files with Windows DPAPI under the current user's account, reads
 * clear or protected files back as plain bytes, and checks a file's SHA-256 against an expected
 * digest. Each protected copy is written beside its source with ".secure" appended. Its entropy is
 * derived from the source file name, so encryption and decryption must agree on that name.
 */
using System.Security.Cryptography;
using System.Text;
namespace DorneVik.Services;

/// <summary>User-scoped encrypted private-review store. The Windows account protects every file.</summary>
public static class SecureCaptureStore
{
    /// <summary>Encrypts a file beside itself as a .secure item and optionally removes the clear file.</summary>
    public static void EncryptFile(string source, bool deleteSource = false)
    {
        // Outside Windows nothing is written, and the source file is kept.
        if (!OperatingSystem.IsWindows()) return;
        var data = ProtectedData.Protect(File.ReadAllBytes(source), OptionalEntropy(source), DataProtectionScope.CurrentUser);
        File.WriteAllBytes(source + ".secure", data);
        if (deleteSource) File.Delete(source);
    }

    /// <summary>Reads either a clear library artefact or its protected private-review counterpart.</summary>
    public static byte[] ReadFile(string path)
    {
        // The suffix test is ordinal, so a name ending in ".SECURE" is returned as raw bytes
        // without decryption.
        if (!path.EndsWith(".secure", StringComparison.Ordinal) || !OperatingSystem.IsWindows()) return File.ReadAllBytes(path);
        // Stripping ".secure" rebuilds the entropy used at encryption, so a renamed protected file
        // fails to unprotect with a CryptographicException.
        return ProtectedData.Unprotect(File.ReadAllBytes(path), OptionalEntropy(path[..^".secure".Length]), DataProtectionScope.CurrentUser);
    }

    /// <summary>Converts files with the given extensions to .secure items.</summary>
    public static void ProtectDirectory(string directory, IEnumerable<string> extensions, bool deletePlaintext = false)
    {
        // Extensions are normalised, so "mp4" and ".MP4" both become ".mp4", and the set matches
        // case-insensitively.
        var allowed = new HashSet<string>(extensions.Select(item => item.StartsWith('.') ? item.ToLowerInvariant() : "." + item.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            if (allowed.Contains(Path.GetExtension(file)) && !file.EndsWith(".secure", StringComparison.Ordinal)) EncryptFile(file, deletePlaintext);
    }

    /// <summary>Checks the SHA-256 of a clear or protected file against an expected hex digest.</summary>
    public static bool IntegrityMatches(string file, string expectedSha256) => Convert.ToHexString(SHA256.HashData(ReadFile(file))).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the file name is used, not the folder, so a protected file moved to another directory
    /// still decrypts.
    /// </summary>
    private static byte[] OptionalEntropy(string sourcePath) => Encoding.UTF8.GetBytes("DorneVik.PrivateReview:" + Path.GetFileName(sourcePath));
}
