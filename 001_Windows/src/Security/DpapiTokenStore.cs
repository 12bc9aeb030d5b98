/*
 * Keeps session tokens in one file encrypted with DPAPI for the current Windows user, with extra
 * entropy built from the device id; one lock per instance serializes Load, Save and Clear.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Serialization;

namespace EvviRa.MerchantTerminal.Windows.Security;

public sealed class DpapiTokenStore : ISessionTokenStore
{
    private readonly string path;
    private readonly byte[] entropy;
    private readonly object gate = new();

    /// <summary>
    /// Both arguments must be non-blank; the path is made absolute once so later calls do not
    /// depend on the working directory.
    /// </summary>
    public DpapiTokenStore(string tokenFile, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(tokenFile))
        {
            throw new ArgumentException("A token file is required.", nameof(tokenFile));
        }
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("A device identity is required.", nameof(deviceId));
        }

        path = Path.GetFullPath(tokenFile);
        // The session only opens for the device identity it was issued to.
        entropy = Encoding.UTF8.GetBytes("EvviRa.MerchantTerminal.Session/" + deviceId);
    }

    /// <summary>
    /// Returns null when the file is absent or cannot be read, decrypted or parsed, including a
    /// file sealed for another user or device id, so callers see it the same as having no session.
    /// </summary>
    public SessionTokens? Load()
    {
        lock (gate)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
                return JsonCodec.Deserialize<SessionTokens>(plain);
            }
            catch (Exception error) when (error is CryptographicException or IOException or UnauthorizedAccessException
                or SerializationException or FormatException or ArgumentException or XmlException)
            {
                return null;
            }
        }
    }

    public void Save(SessionTokens tokens)
    {
        // Serializing and encrypting happen before taking the lock, so the locked section holds
        // only file work.
        var sealedTokens = ProtectedData.Protect(JsonCodec.Serialize(tokens), entropy, DataProtectionScope.CurrentUser);
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The new content goes to a sibling ".new" file, flushed to disk, and only then
            // replaces or becomes the token file, so the existing file is never left half-written.
            var temporaryPath = path + ".new";
            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(sealedTokens, 0, sealedTokens.Length);
                stream.Flush(true);
            }
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            // File.Delete does not throw when the file is already missing.
            File.Delete(path);
        }
    }
}
