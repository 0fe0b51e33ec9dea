/*
 * Checks a signed release manifest and the installer it describes. Verify parses an envelope and
 * checks the RSA signature over its payload bytes, using the key from CurrentPublicKey. Only after
 * that does it parse the release fields and check their bounds. VerifyInstaller then compares a
 * downloaded stream with the recorded size and SHA-256.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class ReleaseEnvelope
{
    public string payload { get; set; }
    public string signature { get; set; }
}

internal sealed class LauncherRelease
{
    public string version { get; set; }
    public string file { get; set; }
    public string sha256 { get; set; }
    public long size { get; set; }

    internal static string FileFor(string version) { return "CYDEZA-UA-Setup-" + version + ".exe"; }
    internal static LauncherRelease Verify(string manifest, string publicKey) {
        // The same serializer parses both the envelope and the payload, so the 24 KiB length limit
        // and the depth of 5 apply to each.
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 24 * 1024, RecursionLimit = 5 };
        ReleaseEnvelope envelope = serializer.Deserialize<ReleaseEnvelope>(manifest);
        if (envelope == null || envelope.payload == null || envelope.signature == null) throw new InvalidDataException("Підпис релізу відсутній.");
        byte[] payload = Convert.FromBase64String(envelope.payload), signature = Convert.FromBase64String(envelope.signature);
        // Keys under 3072 bits are rejected even when the signature matches. The signature is
        // checked against the decoded payload bytes with SHA-256.
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey); if (rsa.KeySize < 3072 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Підпис релізу не збігається."); }
        // The strict decoder throws on invalid UTF-8 instead of substituting characters, so only
        // the exact signed bytes get parsed.
        LauncherRelease release = serializer.Deserialize<LauncherRelease>(new UTF8Encoding(false, true).GetString(payload));
        // File must equal FileFor(version), e.g. 1.2.3 gives CYDEZA-UA-Setup-1.2.3.exe; size is
        // 1,024 bytes to 40 MiB.
        if (release == null || !Regex.IsMatch(release.version ?? "", @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z") || release.file != FileFor(release.version) || !Regex.IsMatch(release.sha256 ?? "", @"\A[a-f0-9]{64}\z") || release.size < 1024 || release.size > 40 * 1024 * 1024) throw new InvalidDataException("Неправильний маніфест релізу.");
        return release;
    }
    internal static string CurrentPublicKey() { using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("release-public.xml")) using (StreamReader reader = new StreamReader(input, Encoding.UTF8)) return reader.ReadToEnd(); }
    /// <summary>
    /// Produces lowercase hex, two characters per byte, which matches the sha256 format Verify
    /// requires. It hashes from the stream's current position to its end.
    /// </summary>
    internal static string Hash(Stream stream) { using (SHA256 sha = SHA256.Create()) { byte[] bytes = sha.ComputeHash(stream); StringBuilder text = new StringBuilder(bytes.Length * 2); foreach (byte value in bytes) text.Append(value.ToString("x2", CultureInfo.InvariantCulture)); return text.ToString(); } }
    /// <summary>
    /// The stream must support Length and be positioned at its start. A wrong length fails before
    /// any hashing is done.
    /// </summary>
    internal bool VerifyInstaller(Stream contents) { return contents.Length == size && Hash(contents) == sha256; }
}
