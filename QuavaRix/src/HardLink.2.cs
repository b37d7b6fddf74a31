using System;
using System.IO;
using System.Runtime.InteropServices;

namespace QuavaRix
{
    // Platform-aware hardlink helper.
    //
    //   Windows  : CreateHardLinkW via P/Invoke (NTFS only).
    //   Linux/Mac: link() via P/Invoke (POSIX).
    //
    // These are only a fast path: any failure (unsupported volume, missing
    // source, cross-device EXDEV, permission denied) returns false and the
    // caller falls back to File.Copy. We never let the agent crash because the
    // host filesystem refuses a link.
    public static class HardLink
    {
        /// <summary>
        /// The argument order is (new, existing), the reverse of POSIX link(). TryCreate maps each
        /// accordingly.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// If libc or link cannot be resolved, the call throws, and TryCreate turns that into
        /// false.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int link(string oldpath, string newpath);

        // Creates a hardlink at `newLink` whose contents mirror `existing`.
        // Returns false on any failure.
        public static bool TryCreate(string existing, string newLink)
        {
            try
            {
                if (IsWindows())
                    return CreateHardLinkW(newLink, existing, IntPtr.Zero);
                // link() returns 0 on success and -1 on failure.
                return link(existing, newLink) == 0;
            }
            catch (Exception ex)
            {
                // The native entry point could not be resolved or the call is
                // not available in this environment; the caller will fall back.
                Log.Warning("[PackRelay] HardLink: TryCreate threw (falling back to copy): " + ex.Message);
                return false;
            }
        }

        // One-shot probe against a real cache+target path pair: create a tiny file
        // under `cacheDir`, hardlink it to `modsRoot`, verify, then clean up.
        // Returns true if hardlinking worked on this filesystem.
        public static bool Probe(string cacheDir, string modsRoot)
        {
            string probeDir = Path.Combine(cacheDir, ".probe");
            string probeSrc = Path.Combine(probeDir, "src");
            // The link lands in modsRoot, the same cache-to-target pair Materialize uses, so a
            // volume that refuses links is detected here.
            string probeDst = Path.Combine(modsRoot, ".packrelay-link-probe");
            try
            {
                Directory.CreateDirectory(probeDir);
                File.WriteAllText(probeSrc, "probe");
                // A leftover probe link from an interrupted run would make the link attempt fail.
                if (File.Exists(probeDst)) File.Delete(probeDst);

                bool ok = TryCreate(probeSrc, probeDst);
                // Requires both the native success result and a visible file before trusting
                // links.
                return ok && File.Exists(probeDst);
            }
            catch (Exception ex)
            {
                Log.Warning("[PackRelay] HardLink: probe failed (falling back to copy strategy): " + ex.Message);
                return false;
            }
            finally
            {
                // Cleanup runs link, then source, then directory, because Directory.Delete is
                // non-recursive and needs the directory empty.
                try { if (File.Exists(probeDst)) File.Delete(probeDst); } catch { }
                try { if (File.Exists(probeSrc)) File.Delete(probeSrc); } catch { }
                try { if (Directory.Exists(probeDir)) Directory.Delete(probeDir); } catch { }
            }
        }

        /// <summary>
        /// Any other platform value, such as Unix or MacOSX, takes the libc link() path.
        /// </summary>
        private static bool IsWindows()
        {
            // Environment.OSVersion.Platform is the portable way to tell on Mono.
            return Environment.OSVersion.Platform == PlatformID.Win32NT
                || Environment.OSVersion.Platform == PlatformID.Win32S
                || Environment.OSVersion.Platform == PlatformID.Win32Windows
                || Environment.OSVersion.Platform == PlatformID.WinCE;
        }
    }
}
