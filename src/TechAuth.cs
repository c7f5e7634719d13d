using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValriLor;

/// <summary>
/// Embedded technician-password verification. The hash record (PBKDF2-SHA256, 120k,
/// 32-byte) is embedded as a resource the build substitutes per password (production)
/// or as {"set":false} (unbranded/CI build — open).
/// </summary>
internal static class TechAuth
{
    private const int Iters = 120000;

    private static string DataDir
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValriLor");
    private static string DataFile => Path.Combine(DataDir, "techauth.json");

    private sealed class Record
    {
        /// <summary>
        /// Lowercase names match the JSON keys, since System.Text.Json matches property names
        /// case-sensitively by default.
        /// </summary>
        public string? salt { get; set; }
        public string? hash { get; set; }
        public int iters { get; set; }
        /// <summary>
        /// Defaults to true, so a record with no "set" key counts as set; only an explicit false
        /// disables it.
        /// </summary>
        public bool set { get; set; } = true;
    }

    private static Record? Load()
    {
        var r = LoadEmbedded();
        // The embedded record wins when it is real; else the one --setpass wrote to DataFile.
        // Only a record that passes IsReal counts. A missing resource or file, unparsable JSON
        // or {"set":false} all give null, so HasPassword is false and Verify always fails.
        if (!IsReal(r)) r = LoadDataFile();
        return IsReal(r) ? r : null;
    }

    private static Record? LoadDataFile()
    {
        try { return JsonSerializer.Deserialize<Record>(File.ReadAllText(DataFile)); }
        catch { return null; }
    }

    private static Record? LoadEmbedded()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            string? name = null;
            foreach (var n in asm.GetManifestResourceNames())
                if (n.EndsWith("techauth.json", StringComparison.OrdinalIgnoreCase)) { name = n; break; }
            if (name is null) return null;
            using var s = asm.GetManifestResourceStream(name)!;
            using var sr = new StreamReader(s);
            return JsonSerializer.Deserialize<Record>(sr.ReadToEnd());
        }
        catch { return null; }
    }

    /// <summary>
    /// Requiring a positive count means Derive never gets a zero or negative iteration count, which
    /// Rfc2898DeriveBytes rejects.
    /// </summary>
    private static bool IsReal(Record? r)
        => r is not null && r.set && !string.IsNullOrEmpty(r.salt) && !string.IsNullOrEmpty(r.hash) && r.iters > 0;

    public static bool HasPassword() => Load() is not null;

    /// <summary>Compute-path verification. Never throws — malformed hash data returns false.</summary>
    public static bool Verify(string password)
    {
        var r = Load();
        if (r is null) return false;
        try
        {
            // Bad base64 throws FormatException, and the catch below turns that into a failed
            // check.
            var salt = Convert.FromBase64String(r.salt!);
            var stored = Convert.FromBase64String(r.hash!);
            // The output length follows the stored hash, so records with a length other than 32
            // still verify.
            var computed = Derive(password, salt, r.iters, stored.Length);
            return CryptographicOperations.FixedTimeEquals(computed, stored);
        }
        catch { return false; }
    }

    /// <summary>Hash a password into the record JSON.</summary>
    public static string MakeRecordJson(string password)
    {
        // A fresh 16-byte salt per call makes two records for the same password differ.
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Derive(password, salt, Iters, 32);
        return JsonSerializer.Serialize(new Record
        {
            set = true,
            salt = Convert.ToBase64String(salt),
            hash = Convert.ToBase64String(hash),
            iters = Iters,
        });
    }

    /// <summary>
    /// Writes the password record to the shared data file.
    /// </summary>
    public static void SetPassword(string password)
    {
        Directory.CreateDirectory(DataDir);
        // UTF8Encoding(false) writes no byte-order mark.
        File.WriteAllText(DataFile, MakeRecordJson(password), new UTF8Encoding(false));
    }

    public static string DataFilePath => DataFile;

    /// <summary>Dev self-test (PBKDF2/HMAC-SHA256 determinism) — no password involved.</summary>
    public static string SelfTest()
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var h1 = Derive("sample-pw", salt, Iters, 32);
        var h2 = Derive("sample-pw", salt, Iters, 32);
        var h3 = Derive("wrong-pw!!", salt, Iters, 32);
        var roundtrip = CryptographicOperations.FixedTimeEquals(h2, h1);
        var wrong = CryptographicOperations.FixedTimeEquals(h3, h1);
        var hasEmbedded = IsReal(LoadEmbedded());
        return $"roundtrip_match={roundtrip} wrong_rejected={!wrong} embedded_has_password={hasEmbedded} has_password={HasPassword()}";
    }

    private static byte[] Derive(string password, byte[] salt, int iters, int len)
    {
#pragma warning disable CA1416
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iters, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(len);
#pragma warning restore CA1416
    }
}
