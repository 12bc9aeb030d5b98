/*
 * Keeps a stable device identity on disk as a primary file plus a ".bak" copy, and creates one on
 * first use. LoadOrCreate reads both copies, throws if both are valid but differ, and rebuilds a
 * missing or invalid copy from the other. It generates a new identity only when neither file
 * exists. Each write goes to a ".new" file flushed to disk, then renamed into place, with any
 * previous file parked as ".old" during the swap.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EvviRa.MerchantTerminal.Persistence {
    public sealed class DeviceIdentityStore {
        /// <summary>
        /// A file that is empty or larger than this is treated as unreadable.
        /// </summary>
        const int MaximumIdentityBytes = 256;

        /// <summary>
        /// Requires "windows-" followed by 32 lowercase hex digits, which is the shape the default
        /// factory produces from Guid "N" format.
        /// </summary>
        static readonly Regex IdentityPattern = new Regex(
            "^windows-[a-f0-9]{32}$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        readonly string path;
        readonly string backupPath;
        readonly Func<string> createIdentity;

        public DeviceIdentityStore(string path)
            : this(
                path,
                () => "windows-" + Guid.NewGuid().ToString("N")) {
        }

        internal DeviceIdentityStore(string path, Func<string> createIdentity) {
            if (String.IsNullOrWhiteSpace(path)) {
                throw new ArgumentException("A device identity path is required.", "path");
            }

            // An absolute path keeps the ".bak", ".new" and ".old" names derived from it stable.
            this.path = Path.GetFullPath(path);
            backupPath = this.path + ".bak";
            this.createIdentity = createIdentity ?? throw new ArgumentNullException("createIdentity");
        }

        public string LoadOrCreate() {
            // Existence is captured separately because TryRead returns false both for a missing
            // file and for a corrupt one; the check before generation needs to tell these apart.
            bool primaryExists = File.Exists(path);
            bool backupExists = File.Exists(backupPath);
            string primary;
            string backup;
            bool primaryReadable = TryRead(path, out primary);
            bool backupReadable = TryRead(backupPath, out backup);
            if (primaryReadable && backupReadable
                && !String.Equals(primary, backup, StringComparison.Ordinal)) {
                throw new StateIntegrityException("Device identity copies disagree.");
            }

            // A valid primary wins. A backup that is missing or invalid is rewritten from it.
            if (primaryReadable) {
                if (!backupReadable) {
                    WriteAtomically(backupPath, primary);
                }
                return primary;
            }

            if (backupReadable) {
                WriteAtomically(path, backup);
                return backup;
            }

            // When a file exists but neither copy is valid, it throws instead of generating a new
            // identity, which would replace the device's existing identity.
            if (primaryExists || backupExists) {
                throw new StateIntegrityException("Device identity and its recovery copy are unreadable.");
            }

            string generated = createIdentity();
            if (!IsValid(generated)) {
                throw new StateIntegrityException("Generated device identity is invalid.");
            }

            // The backup is written first. If the process stops before the primary is written, the
            // next load finds a readable backup and restores the primary from it.
            WriteAtomically(backupPath, generated);
            WriteAtomically(path, generated);
            return generated;
        }

        static bool TryRead(string candidatePath, out string identity) {
            identity = null;
            if (!File.Exists(candidatePath)) {
                return false;
            }

            try {
                FileInfo metadata = new FileInfo(candidatePath);
                // File size is checked before reading. Surrounding whitespace is trimmed before
                // the pattern match.
                if (metadata.Length <= 0 || metadata.Length > MaximumIdentityBytes) {
                    return false;
                }

                string value = File.ReadAllText(candidatePath, Encoding.ASCII).Trim();
                if (!IsValid(value)) {
                    return false;
                }

                identity = value;
                return true;
            }
            catch (IOException) {
                return false;
            }
            catch (UnauthorizedAccessException) {
                return false;
            }
        }

        static bool IsValid(string value) {
            return value != null && IdentityPattern.IsMatch(value);
        }

        static void WriteAtomically(string targetPath, string identity) {
            string directory = Path.GetDirectoryName(targetPath);
            if (String.IsNullOrEmpty(directory)) {
                throw new StateIntegrityException("Device identity directory is invalid.");
            }

            Directory.CreateDirectory(directory);
            string temporaryPath = targetPath + ".new";
            byte[] bytes = Encoding.ASCII.GetBytes(identity);
            using (FileStream stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                4096,
                FileOptions.WriteThrough)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }

            // On a first write there is nothing to displace, so a plain rename is enough.
            if (!File.Exists(targetPath)) {
                File.Move(temporaryPath, targetPath);
                return;
            }

            string oldPath = targetPath + ".old";
            if (File.Exists(oldPath)) {
                File.Delete(oldPath);
            }

            // File.Move throws if the destination exists, so the current file is moved aside
            // first.
            File.Move(targetPath, oldPath);
            try {
                File.Move(temporaryPath, targetPath);
            }
            catch {
                if (!File.Exists(targetPath) && File.Exists(oldPath)) {
                    File.Move(oldPath, targetPath);
                }
                throw;
            }

            // Removing the parked file is best effort once the new copy is in place.
            try {
                File.Delete(oldPath);
            }
            catch (IOException) {
                // A readable copy already exists; a stale recovery file is harmless.
            }
            catch (UnauthorizedAccessException) {
            }
        }
    }
}
