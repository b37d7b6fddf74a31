using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QuavaRix
{
    /// <summary>
    /// "Unexpected mods" detection + quarantine.
    ///
    /// An UNMANAGED mod is anything in the client mods folder that was not
    /// provisioned from the server.
    ///
    /// Scope: only the mods root's MIRRORED SUBFOLDER (see ServerHost.
    /// UnmanagedScanDir, e.g. "mod") is scanned. Anything the owner keeps
    /// elsewhere is untouched.
    ///
    /// Reversible by design: Quarantine MOVES folders to a stamped
    /// .packrelay-removed/ sibling instead of deleting, and throws rather than
    /// clobber an existing destination.
    /// </summary>
    public static class UnmanagedMods
    {
        /// <summary>
        /// The quarantine directory must start with '.' or Detect
        /// (which enumerates the scan dir's child directories and skips names
        /// starting with '.'; does not recurse into them) will flag the
        /// freshly quarantined folders themselves as unmanaged.
        /// </summary>
        public const string QuarantineDirName = ".packrelay-removed";

        /// <summary>
        /// Child folders of the SCAN DIRECTORY (modsRoot itself, or
        /// modsRoot/ServerHost.UnmanagedScanDir when the launcher mirrors its
        /// managed tree into a subfolder) that no manifest entry came from and
        /// that are not ownModFolder, when given.
        /// Anything the owner keeps OUTSIDE the scan dir is ignored.
        /// Hidden folders are skipped, which also keeps the quarantine dir
        /// itself out of the result.
        /// </summary>
        public static List<string> Detect(string modsRoot, IList<string> manifestPaths, string ownModFolder)
        {
            List<string> found = new List<string>();
            string scanRel = NormalizedScanDir();
            string scanRoot = ScanRoot(modsRoot);
            if (String.IsNullOrEmpty(scanRoot) || !Directory.Exists(scanRoot)) return found;

            // Case-insensitive so a folder whose case differs from the manifest entry is still
            // treated as managed.
            HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (manifestPaths != null)
            {
                for (int i = 0; i < manifestPaths.Count; i++)
                {
                    // Manifest entries may use backslashes; normalizing to '/' makes the prefix
                    // test and the top-segment split agree.
                    string rel = (manifestPaths[i] ?? "").Replace('\\', '/');
                    if (scanRel.Length > 0)
                    {
                        if (!rel.StartsWith(scanRel + "/", StringComparison.OrdinalIgnoreCase))
                            continue; // different mirror root, not ours to judge
                        // Strip the mirror prefix so the top segment is compared against the scan
                        // dir's own child names, e.g. "mod/foo/a.jar" gives "foo".
                        rel = rel.Substring(scanRel.Length + 1);
                    }
                    // A path with no slash yields no root, so a bare file entry never protects any
                    // folder.
                    string top = TopSegment(rel);
                    if (!String.IsNullOrEmpty(top)) roots.Add(top);
                }
            }

            string[] dirs;
            // An unreadable scan dir gives an empty result rather than an exception, so nothing
            // gets quarantined.
            try { dirs = Directory.GetDirectories(scanRoot); }
            catch (Exception) { return found; }
            for (int d = 0; d < dirs.Length; d++)
            {
                string name = Path.GetFileName(dirs[d]);
                // Skipping dot-names is what keeps the quarantine folder and any other hidden
                // folder out of the result.
                if (String.IsNullOrEmpty(name) || name[0] == '.') continue; // hidden/our own staging
                if (!String.IsNullOrEmpty(ownModFolder) && String.Equals(name, ownModFolder, StringComparison.OrdinalIgnoreCase)) continue;
                if (roots.Contains(name)) continue;
                found.Add(name);
            }
            // Sorted so the list, and any summary built from it, comes out in a stable order.
            found.Sort(StringComparer.OrdinalIgnoreCase);
            return found;
        }

        public static string TopSegment(string relPath)
        {
            if (String.IsNullOrEmpty(relPath)) return "";
            int slash = relPath.IndexOfAny(new char[] { '/', '\\' });
            // A leading slash gives an index of zero, which also returns empty rather than an
            // empty-named root.
            return slash <= 0 ? "" : relPath.Substring(0, slash);
        }

        /// <summary>
        /// Moves scanDir/folderName to modsRoot/QuarantineDirName/stamp/folderName.
        /// Side-by-side on purpose: the player can put it back by hand.
        /// </summary>
        public static string Quarantine(string modsRoot, string folderName, string stamp)
        {
            string destDir = Path.Combine(modsRoot, QuarantineDirName, stamp);
            Directory.CreateDirectory(destDir);
            // The source lives under the scan dir while the destination lives under modsRoot, so
            // quarantined folders stay outside the scanned tree.
            string src = Path.Combine(ScanRoot(modsRoot), folderName);
            string dst = Path.Combine(destDir, folderName);
            Directory.Move(src, dst);
            return dst;
        }

        // ServerHost owns the managed-mod subfolder name.
        private static string NormalizedScanDir()
        {
            return (ServerHost.UnmanagedScanDir ?? "").Replace('\\', '/').Trim('/');
        }

        private static string ScanRoot(string modsRoot)
        {
            // Null or empty passes straight through so Detect can reject it.
            if (String.IsNullOrEmpty(modsRoot)) return modsRoot;
            string rel = NormalizedScanDir();
            return rel.Length == 0 ? modsRoot : Path.Combine(modsRoot, rel);
        }

        public static string Summarize(IList<string> names, int max)
        {
            if (names == null || names.Count == 0) return "";
            // With a zero or negative max nothing is listed, e.g. three names and max 0 give ", +3
            // more".
            int shown = Math.Min(max, names.Count);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < shown; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(names[i]);
            }
            // Three names with max 2 give "a, b, +1 more".
            if (names.Count > shown) sb.Append(", +").Append(names.Count - shown).Append(" more");
            return sb.ToString();
        }
    }
}
