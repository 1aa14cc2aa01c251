/*
 * Parses and verifies a signed list of mod files: a header line, a release line, tab-separated
 * hash, size and path entries, then a signature line, each ending in LF. The signature is checked
 * with the launcher's embedded public key before any entry is read. Entries are then validated as
 * relative paths that can be created on Windows, and their sizes are totalled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace JalnoVan
{
sealed class ModFile { internal string Path, Hash; internal long Size; }
sealed class ModManifest
{
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting characters, so the verified text matches the
    /// signed bytes.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    static readonly Regex VersionPattern = new Regex(@"\A[a-z0-9][a-z0-9-]{0,62}\z");
    /// <summary>
    /// Allowed path segment characters. A leading or trailing dot and a trailing space are refused
    /// separately.
    /// </summary>
    static readonly Regex NamePattern = new Regex(@"\A[-a-zA-Z0-9+_()@ \[\].]+\z");
    /// <summary>
    /// Windows device names, bare or with an extension, such as nul or com1.txt.
    /// </summary>
    static readonly Regex Reserved = new Regex(@"\A(?:con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\.|$)", RegexOptions.IgnoreCase);
    internal const int MaxBytes = 2 * 1024 * 1024;
    internal string Version; internal long Size;
    internal byte[] Signed;
    internal readonly List<ModFile> Files = new List<ModFile>();
    internal static bool ValidVersion(string id) { return id != null && VersionPattern.IsMatch(id); }
    /// <summary>
    /// With header, release, signature and the final empty element after the last LF, at least six
    /// elements means at least two entries.
    /// </summary>
    internal static ModManifest Parse(byte[] bytes)
    {
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Слишком большой список файлов мода.");
        string text = Utf8.GetString(bytes);
        string[] lines = text.Split(new[]{'\n'});
        if (lines.Length < 6 || lines.Length > 20000 || lines[0] != "SYNODEX-MOD/1" || !lines[1].StartsWith("release=", StringComparison.Ordinal) ||
            !ValidVersion(lines[1].Substring(8)) || lines[lines.Length-1] != "")
            throw new InvalidDataException("Некорректный список файлов мода.");
        if (!lines[lines.Length-2].StartsWith("signature=", StringComparison.Ordinal))
            throw new InvalidDataException("Отсутствует подпись мода.");
        byte[] signature = Convert.FromBase64String(lines[lines.Length-2].Substring(10));
        // The signed text is everything before the signature line; the subtracted 1 is the LF that
        // ends that line.
        byte[] signed = Utf8.GetBytes(text.Substring(0, text.Length - lines[lines.Length-2].Length - 1));
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(LauncherUpdate.Embedded("UpdatePublicKey.xml"));
            if (signature.Length != rsa.KeySize / 8 || !rsa.VerifyData(signed, "SHA256", signature))
                throw new InvalidDataException("Подпись списка файлов Synodex недействительна.");
        }
        var manifest = new ModManifest{ Version = lines[1].Substring(8), Signed = bytes };
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 2; i < lines.Length-2; i++)
        {
            string[] fields = lines[i].Split('\t');
            long size;
            // Each file is at most 8 GiB, each path at most 180 characters, and paths must be
            // unique ignoring case.
            if (fields.Length != 3 || !Regex.IsMatch(fields[0], "\\A[0-9a-f]{64}\\z") ||
                !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) ||
                size > 8589934592L || fields[2].Length > 180 || !paths.Add(fields[2]))
                throw new InvalidDataException("Некорректный путь или размер в списке мода.");
            foreach (string part in fields[2].Split('/'))
                if (!NamePattern.IsMatch(part) || part.StartsWith(".") || part.EndsWith(".") || part.EndsWith(" ") || Reserved.IsMatch(part))
                    throw new InvalidDataException("Некорректный путь или размер в списке мода.");
            // Checked addition; the total is capped at 200 GiB below.
            manifest.Size = checked(manifest.Size + size);
            manifest.Files.Add(new ModFile { Hash = fields[0], Size = size, Path = fields[2] });
        }
        if (!paths.Contains("addons/synodex_agent.pbo") || !paths.Contains("addons/RRp_Map.pbo") || manifest.Size > 214748364800L)
            throw new InvalidDataException("Неполный набор файлов Synodex.");
        return manifest;
    }
}
}
