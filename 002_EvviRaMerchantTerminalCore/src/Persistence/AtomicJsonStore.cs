/*
 * Keeps one object of type T on disk as JSON inside a versioned envelope that carries a SHA-256 of
 * the payload, with a second copy at the same path plus .bak. Save writes through a temporary file
 * and swaps it in, so the previous main file becomes the backup. LoadOrCreate tries the main file,
 * then the backup, and rebuilds the main file from the backup. It returns a fresh T only when
 * neither file exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using EvviRa.MerchantTerminal.Serialization;

namespace EvviRa.MerchantTerminal.Persistence
{
    public sealed class AtomicJsonStore<T> : IClientStateStore where T : class, new()
    {
        /// <summary>
        /// TryRead rejects an envelope carrying any other version just as it rejects a corrupt one.
        /// </summary>
        private const int EnvelopeVersion = 1;
        private readonly string path;
        private readonly string backupPath;

        public AtomicJsonStore(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) throw new ArgumentException("A state path is required.", nameof(path));
            // The path is made absolute once, against the current directory at construction, so
            // later directory changes do not move the store.
            this.path = Path.GetFullPath(path);
            backupPath = this.path + ".bak";
        }

        public T LoadOrCreate()
        {
            return LoadOrCreate(out _);
        }

        public T LoadOrCreate(out bool recoveredFromBackup)
        {
            recoveredFromBackup = false;
            byte[] bytes;
            T value;
            if (TryRead(path, out bytes, out value)) return value;
            if (TryRead(backupPath, out bytes, out value))
            {
                // The backup bytes are written back unchanged with no replaced copy, so the
                // unreadable main file is overwritten and the backup stays as it was.
                WriteAtomically(path, bytes, null);
                recoveredFromBackup = true;
                return value;
            }
            // Getting here with either file present means it exists but failed its checks.
            // Throwing instead of returning an empty T keeps damaged state from being silently
            // replaced by the next Save.
            if (File.Exists(path) || File.Exists(backupPath))
            {
                throw new StateIntegrityException("Stored state and its recovery copy are unreadable.");
            }
            return new T();
        }

        public void Save(T value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            string payload = JsonCodec.SerializeToString(value);
            byte[] bytes = JsonCodec.Serialize(new IntegrityEnvelope
            {
                Version = EnvelopeVersion,
                Payload = payload,
                Sha256 = Checksum(payload)
            });
            // On the first save the backup is seeded with the same bytes, so a crash during the
            // main write still leaves a readable copy. After that, File.Replace moves the previous
            // main file into the .bak slot.
            if (!File.Exists(path) && !File.Exists(backupPath)) WriteAtomically(backupPath, bytes, null);
            WriteAtomically(path, bytes, backupPath);
        }

        LocalClientState IClientStateStore.LoadOrCreate(out bool recoveredFromBackup)
        {
            // The double cast compiles for any T but throws InvalidCastException at run time
            // unless the stored object is a LocalClientState.
            return (LocalClientState)(object)LoadOrCreate(out recoveredFromBackup);
        }

        void IClientStateStore.Save(LocalClientState value)
        {
            Save((T)(object)value);
        }

        private static bool TryRead(string candidatePath, out byte[] bytes, out T value)
        {
            bytes = null;
            value = null;
            if (!File.Exists(candidatePath)) return false;
            try
            {
                bytes = File.ReadAllBytes(candidatePath);
                IntegrityEnvelope envelope = JsonCodec.Deserialize<IntegrityEnvelope>(bytes);
                // Checksum produces lowercase hex and the comparison is ordinal, so the stored
                // hash must match character for character.
                if (envelope == null || envelope.Version != EnvelopeVersion || envelope.Payload == null ||
                    !String.Equals(envelope.Sha256, Checksum(envelope.Payload), StringComparison.Ordinal))
                {
                    return false;
                }
                value = JsonCodec.Deserialize<T>(Encoding.UTF8.GetBytes(envelope.Payload));
                return value != null;
            }
            catch (Exception error) when (error is SerializationException || error is FormatException ||
                error is ArgumentException || error is XmlException || error is IOException ||
                error is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static string Checksum(string payload)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return String.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(payload)).Select(b => b.ToString("x2")));
            }
        }

        private static void WriteAtomically(string targetPath, byte[] bytes, string replacedCopyPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            string temporaryPath = targetPath + ".tmp";
            using (FileStream stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(targetPath))
            {
                File.Replace(temporaryPath, targetPath, replacedCopyPath, true);
            }
            else
            {
                File.Move(temporaryPath, targetPath);
            }
        }
    }
}
