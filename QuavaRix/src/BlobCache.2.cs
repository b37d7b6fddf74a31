using System;
using System.Collections.Generic;
using System.IO;

namespace QuavaRix
{
    // Content-addressed cache of installed files.
    //
    // Layout:
    //   {ModsRoot}/.packrelay-cache/<first 2 hex>/<sha256>.bin
    //
    // The actual target pack files are hardlinked or copied from this cache.
    //
    // After a successful install the cache can be pruned against a set of hashes to keep
    // (the orphan-GC step), so abandoned versions don't pile up in the cache forever.
    public class BlobCache
    {
        /// <summary>
        /// Auto probes once at construction. ForceHardLink skips the probe and still copies when a
        /// link fails. ForceCopy never attempts a link.
        /// </summary>
        public enum Mode { Auto, ForceHardLink, ForceCopy }

        private readonly string _root;
        private readonly Mode _mode;
        /// <summary>
        /// Only set in the constructor, so the link-or-copy choice holds for this instance's
        /// lifetime.
        /// </summary>
        private bool _hardlinksWork;

        public BlobCache(string modsRoot, Mode mode)
        {
            _root = Path.Combine(modsRoot, ".packrelay-cache");
            _mode = mode;
            Directory.CreateDirectory(_root);

            switch (mode)
            {
                case Mode.ForceHardLink:
                    _hardlinksWork = true;     // trust the operator; Materialize falls back to copy per file
                    break;
                case Mode.ForceCopy:
                    _hardlinksWork = false;    // skip the probe, just copy
                    break;
                default:
                    _hardlinksWork = HardLink.Probe(_root, modsRoot);
                    Log.Out(string.Format(
                        "[PackRelay] BlobCache: hardlink probe -> {0}",
                        _hardlinksWork ? "supported (will hardlink cache -> target)" : "unsupported (will copy)"));
                    break;
            }
        }

        public bool HardlinksWork { get { return _hardlinksWork; } }

        public string PathFor(string sha256)
        {
            // The hash is used verbatim and needs at least 2 chars, or Substring throws. For
            // example "ab12…" goes to {root}/ab/ab12….bin. Callers must use one consistent letter
            // case, because GC matches names against keep.
            string shard = sha256.Substring(0, 2);
            return Path.Combine(_root, shard, sha256 + ".bin");
        }

        public bool Has(string sha256)
        {
            return File.Exists(PathFor(sha256));
        }

        // Move a verified staged file into the cache. Caller has already SHA-checked stagingPath.
        // Idempotent: if a blob with this hash is already present, the staging file is just removed.
        public void InsertFromStaging(string sha256, string stagingPath)
        {
            string dest = PathFor(sha256);

            string dir = Path.GetDirectoryName(dest);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // File.Move does not overwrite, so an existing blob must be caught here rather than by
            // the move.
            if (File.Exists(dest))
            {
                // Same content already cached -- discard staging and leave the existing blob.
                File.Delete(stagingPath);
                return;
            }

            File.Move(stagingPath, dest);
        }

        // Materialize a cached blob at `target`. Tries hardlink first (when supported); if
        // that fails, falls back to a byte copy. Returns false if the blob isn't cached.
        public bool Materialize(string sha256, string target)
        {
            string src = PathFor(sha256);
            // false means only "not cached". Link and copy failures throw instead.
            if (!File.Exists(src)) return false;

            if (_hardlinksWork)
            {
                bool ok = HardLink.TryCreate(src, target);
                if (ok) return true;
                // fall through to copy
                Log.Warning(string.Format("[PackRelay] BlobCache: hardlink failed for {0}, falling back to copy.", target));
            }

            // overwrite:false throws if target already exists, so the caller must clear the target
            // first.
            File.Copy(src, target, overwrite: false);
            return true;
        }

        // Orphan GC: delete any cached blob whose SHA-256 is not in `keep`.
        // Returns count and bytes freed for logging.
        public void GcAgainst(HashSet<string> keep, out int deleted, out long bytesFreed)
        {
            deleted = 0;
            bytesFreed = 0;
            if (!Directory.Exists(_root)) return;

            foreach (string shardDir in Directory.GetDirectories(_root))
            {
                // Shard names are hex, so a leading dot marks the probe directory rather than a
                // shard.
                if (Path.GetFileName(shardDir).StartsWith(".")) continue; // .probe and similar

                foreach (string blob in Directory.GetFiles(shardDir))
                {
                    // Any file in a shard whose name without extension is not in keep gets
                    // deleted, not just .bin blobs.
                    string sha = Path.GetFileNameWithoutExtension(blob);
                    if (keep.Contains(sha)) continue;
                    try
                    {
                        // The size is read before the delete. With hardlinked targets the data
                        // stays on disk, so bytesFreed counts cache entries, not necessarily
                        // reclaimed space.
                        long len = new FileInfo(blob).Length;
                        File.Delete(blob);
                        deleted++;
                        bytesFreed += len;
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(string.Format("[PackRelay] BlobCache: GC failed to delete {0}: {1}", blob, ex.Message));
                    }
                }

                // Tidy empty shard dirs as we go so the cache tree doesn't accumulate junk.
                try
                {
                    if (Directory.GetFiles(shardDir).Length == 0 &&
                        Directory.GetDirectories(shardDir).Length == 0)
                    {
                        Directory.Delete(shardDir);
                    }
                }
                catch { /* best effort */ }
            }
        }
    }
}
