/*
 * Keeps one encrypted login file per profile under the local application data folder. Save
 * serializes the username and password to JSON, encrypts the bytes with CryptProtectData and
 * writes the result. TryLoad reads the file, decrypts it with CryptUnprotectData and parses the
 * two fields back. Buffers passed into the API are allocated with AllocHGlobal and released with
 * FreeHGlobal, while buffers the API returns are released with LocalFree. Has and Delete only
 * check or remove the file.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Fenletra;

/// <summary>
/// Stores a profile's login encrypted to the current Windows account, so it is not asked for at every connection.
/// The encryption is Windows' own, so only the same account on the same machine can read the file back.
/// </summary>
internal static class CredentialVault
{
    /// <summary>
    /// Mirrors the native blob, a byte count followed by a pointer, in sequential layout so it
    /// marshals field for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB { public int cbData; public nint pbData; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDataDescr,
        nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, nint ppszDataDescr,
        nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    /// <summary>
    /// Frees the output buffers that CryptProtectData and CryptUnprotectData allocate.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint hMem);

    // No prompt.
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// The folder is created on every access, so callers never see a missing directory.
    /// </summary>
    private static string VaultDir
    {
        get
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenletra", "vault");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    private static string FileFor(string profileId)
    {
        var safe = new StringBuilder();
        // Any character other than a letter, digit, hyphen or underscore becomes an underscore, so
        // "home vpn/1" maps to home_vpn_1.bin and stays inside the vault folder.
        foreach (var c in profileId) safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return Path.Combine(VaultDir, safe + ".bin");
    }

    public static void Save(string profileId, string username, string password)
    {
        if (string.IsNullOrWhiteSpace(profileId)) return;
        // TryLoad looks up the property names u and p, so both sides must change together.
        var json = JsonSerializer.SerializeToUtf8Bytes(new { u = username, p = password });
        var ptr = Marshal.AllocHGlobal(json.Length);
        try
        {
            Marshal.Copy(json, 0, ptr, json.Length);
            var input = new DATA_BLOB { cbData = json.Length, pbData = ptr };
            // On failure nothing is written and the caller is not told; any existing file for the
            // profile stays as it was.
            if (!CryptProtectData(ref input, "fenletra", 0, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, out var output)) return;
            try
            {
                var cipher = new byte[output.cbData];
                Marshal.Copy(output.pbData, cipher, 0, output.cbData);
                File.WriteAllBytes(FileFor(profileId), cipher);
            }
            finally { LocalFree(output.pbData); }
        }
        finally
        {
            // The plaintext copy does not need to outlive the encrypted file.
            Array.Clear(json);
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Returns false when the file is missing, cannot be decrypted or parsed, or either field is
    /// empty; in that last case the other out value may still hold text.
    /// </summary>
    public static bool TryLoad(string profileId, out string username, out string password)
    {
        username = "";
        password = "";
        try
        {
            var path = FileFor(profileId);
            if (!File.Exists(path)) return false;
            var cipher = File.ReadAllBytes(path);
            var ptr = Marshal.AllocHGlobal(cipher.Length);
            try
            {
                Marshal.Copy(cipher, 0, ptr, cipher.Length);
                var input = new DATA_BLOB { cbData = cipher.Length, pbData = ptr };
                if (!CryptUnprotectData(ref input, 0, 0, 0, 0, CRYPTPROTECT_UI_FORBIDDEN, out var output)) return false;
                try
                {
                    var json = new byte[output.cbData];
                    Marshal.Copy(output.pbData, json, 0, output.cbData);
                    using var doc = JsonDocument.Parse(json);
                    username = doc.RootElement.GetProperty("u").GetString() ?? "";
                    password = doc.RootElement.GetProperty("p").GetString() ?? "";
                    // The decrypted copy is overwritten the moment it has been used, rather than left for the collector.
                    Array.Clear(json);
                    return username.Length > 0 && password.Length > 0;
                }
                finally { LocalFree(output.pbData); }
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
        catch { return false; }
    }

    /// <summary>
    /// True only means a file exists; TryLoad can still fail on it, for example under another
    /// Windows account.
    /// </summary>
    public static bool Has(string profileId)
    {
        try { return File.Exists(FileFor(profileId)); } catch { return false; }
    }

    public static void Delete(string profileId)
    {
        try
        {
            var path = FileFor(profileId);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}
