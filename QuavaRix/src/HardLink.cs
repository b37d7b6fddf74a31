using System;
using System.Runtime.InteropServices;

namespace QuavaRix
{
    /// <summary>
    /// Hardlink creation + a one-time capability probe. A hardlink makes one path reference
    /// the same data blocks as another on the SAME volume — that is what lets the content-addressed
    /// cache dedupe one player-library copy across every server.
    /// </summary>
    public static class HardLink
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// Used only off Windows, because IsWindows is checked first. Unlike CreateHardLinkW, link
        /// takes the existing path first and the new name second.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int link(string oldpath, string newpath);

        /// <summary>Create a hardlink <paramref name="newLink"/> to <paramref name="existing"/>. Same volume only. Catches everything: a false return means the caller falls back to File.Copy.</summary>
        public static bool TryCreate(string existing, string newLink)
        {
            try {
                if (IsWindows())
                    return CreateHardLinkW(newLink, existing, IntPtr.Zero);
                return link(existing, newLink) == 0;
            } catch (Exception ex) {
                Log.Warning("[PackRelay] HardLink: TryCreate threw (falling back to copy): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// One-time, best-effort check: can we hardlink from the cache dir to a path in the mod tree?
        /// Creates a tiny source under a probe directory inside <paramref name="cacheDir"/>,
        /// tries to hardlink it to <paramref name="modsRoot"/>\.packrelay-link-probe, then
        /// always cleans both probe files so the post-install scan never sees a leftover. A
        /// cross-volume cache fails here and apply falls back to copy.
        /// </summary>
        public static bool Probe(string cacheDir, string modsRoot)
        {
            var probeDir = System.IO.Path.Combine(cacheDir, ".probe");
            var src = System.IO.Path.Combine(probeDir, "src");
            // The probe target sits in modsRoot itself, so the test checks the real cache-to-mods
            // link path.
            var dst = System.IO.Path.Combine(modsRoot, ".packrelay-link-probe");
            try {
                System.IO.Directory.CreateDirectory(probeDir);
                System.IO.File.WriteAllText(src, "probe");
                // A leftover link from an earlier run would make the new link fail because the
                // name is already taken.
                if (System.IO.File.Exists(dst)) System.IO.File.Delete(dst);
                // The existence check confirms the link really appeared, not just that the call
                // reported success.
                return TryCreate(src, dst) && System.IO.File.Exists(dst);
            } catch (Exception ex) {
                Log.Warning("[PackRelay] HardLink: probe failed (falling back to copy strategy): " + ex.Message);
                return false;
            } finally {
                // Always remove probe artifacts: a hardlinked probe file adds a name to the mod
                // tree that would otherwise show up as "extra" after install.
                try { if (System.IO.File.Exists(dst)) System.IO.File.Delete(dst); } catch {}
                try { if (System.IO.File.Exists(src)) System.IO.File.Delete(src); } catch {}
                // Directory.Delete is not recursive here, so it only succeeds after src has been
                // removed above.
                try { if (System.IO.Directory.Exists(probeDir)) System.IO.Directory.Delete(probeDir); } catch {}
            }
        }

        private static bool IsWindows()
        {
            // Any other platform value, such as Unix or MacOSX under Mono, takes the libc path.
            return Environment.OSVersion.Platform == PlatformID.Win32NT
                || Environment.OSVersion.Platform == PlatformID.Win32S
                || Environment.OSVersion.Platform == PlatformID.Win32Windows
                || Environment.OSVersion.Platform == PlatformID.WinCE;
        }
    }
}
