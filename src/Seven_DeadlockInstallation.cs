/*
 * Tracks whether a local Deadlock installation is linked, validates the chosen path on a
 * background task and keeps the normalized root in config. Bind and Connect both go through Begin,
 * which starts DeadlockInstallValidation.Validate with Task.Run. Tick must then be polled to pick
 * up the finished result, update Linked and Status, and save or clear the path. Validation moves
 * from the chosen path to the citadel folder, then checks gameinfo.gi, the executable header and
 * the archive directory. In that directory it walks every entry and confirms that one required
 * file exists and fits inside its data.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using System.Collections.Generic;
using RoR2;
using RoR2.ConVar;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using System.Threading.Tasks;

namespace GalbeZa
{
    /// <summary>
    /// Links the mod to a local Deadlock installation: Deadlock heroes can be selected only while
    /// the saved folder validates as a real installation. The user picks the folder (the
    /// installation, its game folder, deadlock.exe or pak01_dir.vpk); the check runs in the
    /// background.
    /// </summary>
    public static class DeadlockInstallation
    {
        /// <summary>True while the saved folder has been verified as a valid local Deadlock
        /// installation.</summary>
        public static bool Linked { get; private set; }
        /// <summary>
        /// The user-facing message, replaced by each Begin, Tick result and Disconnect.
        /// </summary>
        internal static string Status { get; private set; } = "Link your installed copy of Deadlock to unlock Deadlock characters.";
        /// <summary>
        /// True from Begin until Tick consumes the task, or until Disconnect drops it.
        /// </summary>
        internal static bool Checking { get { return pending != null; } }
        internal static string SavedPath
        {
            // Empty before Bind and after a failed check or Disconnect.
            get { return folder?.Value ?? ""; }
        }

        private static ConfigEntry<string> folder;
        private static Task<DeadlockInstallResult> pending;
        /// <summary>
        /// Exact, case-sensitive names of extra bodies that need a link, besides those in
        /// DeadlockHeroes.
        /// </summary>
        private static readonly HashSet<string> requiredBodies = new HashSet<string>(StringComparer.Ordinal);

        public static void RegisterBody(string bodyPrefabName)
        {
            if (string.IsNullOrWhiteSpace(bodyPrefabName))
            {
                throw new ArgumentException("A body prefab name is required.");
            }
            // Names are trimmed, and the set ignores repeats.
            requiredBodies.Add(bodyPrefabName.Trim());
        }
        public static bool IsRequiredBody(string bodyName)
        {
            if (string.IsNullOrEmpty(bodyName))
            {
                return false;
            }
            // Registered heroes match by name prefix. Bodies from requiredBodies match only
            // exactly or with "(Clone)" appended, so "FooBody(Clone)" matches "FooBody" but
            // "FooBodyX" does not.
            if (DeadlockHeroes.Get(bodyName) != null)
            {
                return true;
            }
            foreach (string required in requiredBodies)
            {
                if (bodyName == required || bodyName == required + "(Clone)")
                {
                    return true;
                }
            }
            return false;
        }

        internal static void Bind(ConfigFile config)
        {
            folder = config.Bind("Deadlock Installation", "Path", "",
                "Local Deadlock installation folder, set through Connect Deadlock in the main menu. " +
                "A valid local installation is required to select Deadlock heroes. Never export a linked path to another PC.");
            // Resets all state; any task already running is no longer referenced, so its result is
            // never read.
            pending = null;
            Linked = false;
            Status = "Link your installed copy of Deadlock to unlock Deadlock characters.";
            string saved = folder.Value;
            // A blank saved path leaves the link off without starting a check.
            if (!string.IsNullOrWhiteSpace(saved))
            {
                Begin(saved);
            }
        }

        internal static void Connect(string path)
        {
            Begin(path);
        }

        private static void Begin(string path)
        {
            // Unlinked for the whole check, so hero selection stays locked until Tick sees a valid
            // result.
            Linked = false;
            Status = "Checking Deadlock installation...";
            // A new Begin replaces pending; the result of a task it replaces is ignored.
            pending = Task.Run(delegate { return DeadlockInstallValidation.Validate(path); });
        }

        internal static void Tick()
        {
            Task<DeadlockInstallResult> task = pending;
            if (task == null || !task.IsCompleted)
            {
                return;
            }
            // Cleared before the result is read, so a task that faulted is handled only once.
            pending = null;
            try
            {
                // GetResult rethrows the task's own exception, not an AggregateException; only
                // exceptions that Validate does not catch itself reach the catch below.
                DeadlockInstallResult result = task.GetAwaiter().GetResult();
                Linked = result.Valid;
                Status = result.Valid
                    ? "Connected. Deadlock characters are available."
                    : result.Message;
                if (folder != null)
                {
                    // Saves the normalized root, not what the user typed. For example, choosing
                    // the root's game\bin\win64\deadlock.exe stores the root. A rejected path is
                    // cleared, so the next Bind does not re-check it.
                    folder.Value = result.Valid ? result.Root : "";
                    folder.ConfigFile.Save();
                }
                SevenAssets.Log.LogInfo(result.Valid
                    ? "Deadlock installation linked; local hero selection enabled."
                    : "Deadlock installation link rejected: " + result.Message);
            }
            catch (Exception e)
            {
                Linked = false;
                Status = "Could not check that folder. Try a readable local Deadlock installation.";
                SevenAssets.Log.LogWarning("Deadlock installation check: " + e.Message);
            }
        }

        internal static void Disconnect()
        {
            // Only drops the reference; a running check is not stopped, but Tick will never read
            // its result.
            pending = null;
            Linked = false;
            Status = "Disconnected. Deadlock characters are locked.";
            if (folder != null)
            {
                folder.Value = "";
                folder.ConfigFile.Save();
            }
        }
    }

    internal sealed class DeadlockInstallResult
    {
        /// <summary>
        /// Stays false on every Failure result.
        /// </summary>
        internal bool Valid;
        /// <summary>
        /// Root and Citadel are filled only on success; Root is the folder that contains the game
        /// folder.
        /// </summary>
        internal string Root = "";
        internal string Citadel = "";
        internal string Message = "";
    }

    internal static class DeadlockInstallValidation
    {
        private const uint VpkMagic = 0x55aa1234U;
        private const ushort EmbeddedArchive = 0x7fff;
        /// <summary>
        /// Caps on bytes read, so a huge or corrupt file cannot force a large allocation.
        /// </summary>
        private const int MaximumTreeBytes = 64 * 1024 * 1024;
        private const int MaximumGameInfoBytes = 1024 * 1024;
        private const int MaximumNameBytes = 4096;
        /// <summary>
        /// The archive directory must list exactly one entry with this path, compared ignoring
        /// case.
        /// </summary>
        private const string RequiredEntry = "scripts/abilities.vdata_c";
        /// <summary>
        /// Throws on invalid UTF-8 instead of substituting characters; Validate turns that into a
        /// "damaged" message.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Matches a line whose first word is game followed by citadel, with or without quotes and
        /// in any case; Multiline lets ^ match at every line start, so game "citadel" matches.
        /// </summary>
        private static readonly Regex CitadelGame = new Regex(
            @"^\s*""?game""?\s+""?citadel""?(?:\s|$)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Multiline);

        internal static DeadlockInstallResult Validate(string input)
        {
            // Each expected failure becomes a result with a message. PathTooLongException is an
            // IOException and DecoderFallbackException is an ArgumentException, so their handlers
            // must stay before the general ones.
            try
            {
                if (string.IsNullOrWhiteSpace(input))
                {
                    return Failure("Choose your Deadlock folder, game folder, or deadlock.exe.");
                }
                string selected = input.Trim();
                // Strips one pair of matching outer quotes, as left by a pasted quoted path.
                if (selected.Length >= 2 && ((selected[0] == '"' && selected[selected.Length - 1] == '"') ||
                    (selected[0] == '\'' && selected[selected.Length - 1] == '\'')))
                {
                    selected = selected.Substring(1, selected.Length - 2).Trim();
                }
                // Rejects empty input and embedded NUL or line-break characters before any file
                // system call.
                if (selected.Length == 0 || selected.IndexOf('\0') >= 0 ||
                    selected.IndexOf('\r') >= 0 || selected.IndexOf('\n') >= 0)
                {
                    return Failure("Enter one valid Deadlock file or folder path.");
                }
                // Environment variables such as %ProgramFiles% are expanded, then the path is made
                // absolute against the current directory.
                selected = Path.GetFullPath(Environment.ExpandEnvironmentVariables(selected));

                string start;
                if (File.Exists(selected))
                {
                    string name = Path.GetFileName(selected);
                    // Only these two file names are accepted; the search then starts from the
                    // file's folder.
                    if (!name.Equals("deadlock.exe", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("pak01_dir.vpk", StringComparison.OrdinalIgnoreCase))
                    {
                        return Failure("Choose Deadlock's folder, deadlock.exe, or pak01_dir.vpk.");
                    }
                    start = Path.GetDirectoryName(selected);
                }
                else if (Directory.Exists(selected))
                {
                    start = selected;
                }
                else
                {
                    return Failure("That path does not exist or cannot be read. Choose your installed Deadlock folder.");
                }

                string citadel = null;
                int depth = 0;
                // Checks the start folder and up to four of its ancestors. Example: starting from
                // the root's game\bin\win64, levels 0 and 1 fail, and at level 2 (game) the
                // candidate game\citadel is found.
                for (string candidate = start; depth < 5 && candidate != null && citadel == null; candidate = Directory.GetParent(candidate) == null ? null : Directory.GetParent(candidate).FullName, depth++)
                {
                    string[] paths = {candidate, Path.Combine(candidate, "citadel"), Path.Combine(candidate, "game", "citadel")};
                    foreach (string path in paths)
                    {
                        // The folder must be named citadel and contain gameinfo.gi; trimming first
                        // keeps GetFileName from returning empty for a path with a trailing
                        // separator.
                        if (Path.GetFileName(TrimEndingSeparator(path)).Equals("citadel", StringComparison.OrdinalIgnoreCase) &&
                            File.Exists(Path.Combine(path, "gameinfo.gi")))
                        {
                            citadel = TrimEndingSeparator(Path.GetFullPath(path));
                            break;
                        }
                    }
                }
                if (citadel == null)
                {
                    return Failure("This folder does not contain Deadlock's game files. Choose the Deadlock installation folder.");
                }

                DirectoryInfo gameFolder = Directory.GetParent(citadel);
                // The citadel folder must sit inside a folder named game, and that folder must
                // itself have a parent, which becomes the root.
                if (gameFolder == null || !gameFolder.Name.Equals("game", StringComparison.OrdinalIgnoreCase) ||
                    gameFolder.Parent == null)
                {
                    return Failure("Choose the complete Deadlock installation, including its game folder.");
                }

                string root = TrimEndingSeparator(gameFolder.Parent.FullName);
                // Reads the whole file; an empty file or one over 1 MiB throws
                // InvalidDataException.
                string gameInfo = StrictUtf8.GetString(ReadBounded(Path.Combine(citadel, "gameinfo.gi"),
                    MaximumGameInfoBytes));
                // Requires both the word GameInfo and a game citadel line somewhere in the file.
                if (!Regex.IsMatch(gameInfo, @"\bGameInfo\b",
                        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase) ||
                    !CitadelGame.IsMatch(gameInfo))
                {
                    return Failure("The game folder is not identified as Deadlock (Citadel).");
                }

                // Always found relative to the game folder, whatever path the user picked.
                string executable = Path.Combine(gameFolder.FullName, "bin", "win64", "deadlock.exe");
                if (!File.Exists(executable))
                {
                    return Failure("Deadlock's executable is missing. Finish installing or verify Deadlock in Steam.");
                }
                using (FileStream stream = OpenShared(executable))
                {
                    // At least 64 bytes, starting with the "MZ" signature of Windows executables.
                    if (stream.Length < 64 || stream.ReadByte() != (int)'M' || stream.ReadByte() != (int)'Z')
                    {
                        return Failure("Deadlock's executable appears incomplete. Verify its files in Steam.");
                    }
                }

                string archive = Path.Combine(citadel, "pak01_dir.vpk");
                if (!File.Exists(archive))
                {
                    return Failure("Deadlock's archive is missing. Finish installing or verify its files in Steam.");
                }
                // Signals problems by throwing InvalidDataException, caught above; returning means
                // the archive passed.
                ValidateArchive(archive);

                return new DeadlockInstallResult
                {
                    Valid = true,
                    Root = root,
                    Citadel = citadel,
                    Message = "Deadlock connected. Deadlock characters are available on this PC."
                };
            }
            catch (UnauthorizedAccessException) { return Failure("Access denied. Choose a Deadlock folder this Windows account can read."); }
            catch (System.Security.SecurityException) { return Failure("Access denied. Choose a Deadlock folder this Windows account can read."); }
            catch (InvalidDataException) { return Failure("Deadlock's archive or game information appears incomplete. Finish installing or verify its files in Steam."); }
            catch (System.Text.DecoderFallbackException) { return Failure("Deadlock's game information appears damaged. Verify its files in Steam."); }
            catch (PathTooLongException) { return Failure("That path is too long. Choose the Deadlock installation folder directly."); }
            catch (IOException) { return Failure("Deadlock's files could not be read. Wait for Steam to finish updating, then reconnect the folder."); }
            catch (ArgumentException) { return Failure("Enter a valid Deadlock file or folder path."); }
            catch (NotSupportedException) { return Failure("Enter a local Windows folder path for your Deadlock installation."); }
        }

        private static string TrimEndingSeparator(string path)
        {
            string root = Path.GetPathRoot(path);
            // A root such as "C:\" is kept whole; other paths lose trailing separators, so
            // "X:\a\citadel\" becomes "X:\a\citadel".
            if (path.Length <= root.Length)
            {
                return path;
            }
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static DeadlockInstallResult Failure(string message)
        {
            return new DeadlockInstallResult {Message = message};
        }

        private static FileStream OpenShared(string path)
        {
            // Shared for writing and deletion too, so the files open even while another process
            // holds them open.
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
        }

        private static byte[] ReadBounded(string path, int maximum)
        {
            using (FileStream stream = OpenShared(path))
            {
                // Rejected before allocating, so the cast below stays within int range.
                if (stream.Length <= 0 || stream.Length > maximum)
                {
                    throw new InvalidDataException();
                }
                return Exact(stream, (int)stream.Length);
            }
        }

        private static byte[] Exact(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int cursor = 0;
            while (cursor < count)
            {
                // Read may return fewer bytes than asked, so this loops; a 0 return before count
                // is reached means the file ended early.
                int read = stream.Read(buffer, cursor, count - cursor);
                if (read <= 0)
                {
                    throw new InvalidDataException();
                }
                cursor += read;
            }
            return buffer;
        }

        private static void ValidateArchive(string path)
        {
            using (FileStream stream = OpenShared(path))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // Needs at least the 12-byte base header; BinaryReader reads little-endian, and
                // the first value must equal VpkMagic.
                if (stream.Length < 12 || reader.ReadUInt32() != VpkMagic)
                {
                    throw new InvalidDataException();
                }
                uint version = reader.ReadUInt32();
                uint treeSize = reader.ReadUInt32();
                // Only versions 1 and 2 are accepted, with a tree of 1 byte up to 64 MiB.
                if ((version != 1 && version != 2) || treeSize == 0 || treeSize > MaximumTreeBytes)
                {
                    throw new InvalidDataException();
                }
                // The tree follows the header: three 32-bit fields for version 1 (12 bytes), and
                // four more for version 2 (28 bytes).
                long treeOffset = version == 1 ? 12L : 28L;
                if (stream.Length < treeOffset + treeSize)
                {
                    throw new InvalidDataException();
                }
                ulong declaredData;
                if (version == 2)
                {
                    uint embeddedLength = reader.ReadUInt32();
                    uint chunkHashesLength = reader.ReadUInt32();
                    uint selfHashesLength = reader.ReadUInt32();
                    uint signatureLength = reader.ReadUInt32();
                    // Summed as ulong so the 32-bit sizes cannot overflow; every section must end
                    // inside the file.
                    ulong end = (ulong)treeOffset + treeSize + embeddedLength + chunkHashesLength +
                        selfHashesLength + signatureLength;
                    if (end > (ulong)stream.Length)
                    {
                        throw new InvalidDataException();
                    }
                    // For version 2, entries stored in the directory file itself may reference
                    // only the embedded section's length.
                    declaredData = embeddedLength;
                }
                else
                {
                    // For version 1, every byte after the tree counts as embedded data.
                    declaredData = (ulong)(stream.Length - treeOffset) - treeSize;
                }

                // After the header reads, the stream sits at treeOffset, so this reads exactly the
                // tree.
                byte[] tree = Exact(stream, (int)treeSize);
                int cursor = 0;
                bool found = false;
                ushort index = 0;
                ushort preload = 0;
                uint archiveOffset = 0;
                uint length = 0;
                // The tree nests three lists (extensions, then directories, then file names), each
                // ended by an empty name.
                while (true)
                {
                    string extension = ReadName(tree, ref cursor);
                    if (extension.Length == 0)
                    {
                        break;
                    }
                    while (true)
                    {
                        string directory = ReadName(tree, ref cursor);
                        if (directory.Length == 0)
                        {
                            break;
                        }
                        while (true)
                        {
                            string file = ReadName(tree, ref cursor);
                            if (file.Length == 0)
                            {
                                break;
                            }
                            // Each file carries 18 bytes of metadata; its first four bytes are not
                            // inspected.
                            if (tree.Length - cursor < 18)
                            {
                                throw new InvalidDataException();
                            }
                            ushort preloadBytes = U16(tree, cursor + 4);
                            ushort archive = U16(tree, cursor + 6);
                            uint offset = U32(tree, cursor + 8);
                            uint size = U32(tree, cursor + 12);
                            // The entry must end with 0xffff, and an archive index above
                            // EmbeddedArchive is allowed only for zero-size entries.
                            if (U16(tree, cursor + 16) != 0xffff || (archive > EmbeddedArchive && size > 0))
                            {
                                throw new InvalidDataException();
                            }
                            cursor += 18;
                            // Preload bytes follow the metadata inside the tree and must fit in
                            // what remains.
                            if (preloadBytes > tree.Length - cursor)
                            {
                                throw new InvalidDataException();
                            }
                            // A single space means no directory or no extension; directory
                            // "scripts", file "abilities" and extension "vdata_c" form
                            // RequiredEntry.
                            string entry = (directory == " " ? "" : directory + "/") + file +
                                (extension == " " ? "" : "." + extension);
                            if (entry.Equals(RequiredEntry, StringComparison.OrdinalIgnoreCase))
                            {
                                // A second match, or a match with no preload and no archive data,
                                // rejects the archive.
                                if (found || (ulong)preloadBytes + size == 0)
                                {
                                    throw new InvalidDataException();
                                }
                                found = true;
                                index = archive;
                                archiveOffset = offset;
                                length = size;
                                preload = preloadBytes;
                            }
                            cursor += preloadBytes;
                        }
                    }
                }
                // Every byte of the tree must be consumed; trailing bytes are rejected.
                if (!found || cursor != tree.Length)
                {
                    throw new InvalidDataException();
                }
                // Zero archive length means the data lies entirely in the tree's preload bytes.
                if (length == 0)
                {
                    if (preload == 0)
                    {
                        throw new InvalidDataException();
                    }
                    return;
                }
                ulong needed = (ulong)archiveOffset + length;
                // The embedded range, offset plus length, must fit in the declared embedded data.
                if (index == EmbeddedArchive)
                {
                    if (needed > declaredData)
                    {
                        throw new InvalidDataException();
                    }
                    return;
                }
                // The index is padded to three digits, so 7 becomes pak01_007.vpk beside the
                // directory file.
                string archiveName = Path.Combine(Path.GetDirectoryName(path),
                    "pak01_" + index.ToString("000") + ".vpk");
                if (!File.Exists(archiveName))
                {
                    throw new InvalidDataException();
                }
                using (FileStream data = OpenShared(archiveName))
                {
                    // That archive must be long enough to hold offset plus length.
                    if (needed > (ulong)data.Length)
                    {
                        throw new InvalidDataException();
                    }
                }
            }
        }

        /// <summary>
        /// Reads one NUL-terminated UTF-8 name and moves offset past the NUL; a name over 4096
        /// bytes or one with no terminator throws.
        /// </summary>
        private static string ReadName(byte[] tree, ref int offset)
        {
            int start = offset;
            while (offset < tree.Length && tree[offset] != 0)
            {
                offset++;
                if (offset - start > MaximumNameBytes)
                {
                    throw new InvalidDataException();
                }
            }
            if (offset >= tree.Length)
            {
                throw new InvalidDataException();
            }
            string value = StrictUtf8.GetString(tree, start, offset - start);
            offset++;
            return value;
        }

        private static ushort U16(byte[] b, int p)
        {
            // Little-endian: the low byte comes first.
            return (ushort)(b[p] | (b[p + 1] << 8));
        }

        private static uint U32(byte[] b, int p)
        {
            // Little-endian; the int shifts are cast to uint, so a high bit in the top byte keeps
            // its value.
            return (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24));
        }
    }
}
