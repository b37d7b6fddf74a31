namespace QuavaRix
{
    // Content-addressed store of every blob the manifest references, deduplicated by sha256 so one
    // player-library copy can feed every server on the host. Sits directly in the PackRelay work
    // root.
    public class BlobCache
    {
        // Mode is the caller's configured strategy: Auto probes, the others force hardlinking or
        // copying.
        public enum Mode { Auto, ForceHardLink, ForceCopy }

        /// <summary>
        /// The cache always lives in a hidden ".packrelay-cache" subfolder of the work root, so it
        /// never shares a directory with placed mod files.
        /// </summary>
        private readonly string _root;
        private readonly Mode _mode;
        /// <summary>
        /// Decided once in the constructor and never re-probed; later hardlink failures only fall
        /// back per file.
        /// </summary>
        private bool _hardlinksWork;

        // Work root and mods root are the same folder.
        public BlobCache(string modsRoot, Mode mode) : this(modsRoot, modsRoot, mode)
        {
        }

        // workRoot -> <root>\.packrelay-cache. modsRoot is where Materialize places files (the
        // server's Mods folder normally). Mode.Auto probes whether hardlinks from the cache into
        // modsRoot work; the other modes force the strategy.
        public BlobCache(string workRoot, string modsRoot, Mode mode)
        {
            _root = System.IO.Path.Combine(workRoot, ".packrelay-cache");
            _mode = mode;
            System.IO.Directory.CreateDirectory(_root);
            switch (mode) {
                case Mode.ForceHardLink: _hardlinksWork = true; break;
                case Mode.ForceCopy: _hardlinksWork = false; break;
                default:
                    // Probing against modsRoot matters: a hardlink works only when the cache and
                    // the target are on the same volume.
                    _hardlinksWork = HardLink.Probe(_root, modsRoot);
                    Log.Out("[PackRelay] BlobCache: hardlink probe -> " + (_hardlinksWork ? "supported (will hardlink cache -> target)" : "unsupported (will copy)"));
                    break;
            }
        }

        public bool HardlinksWork { get { return _hardlinksWork; } }

        // Layout: <root>/<2-hex-shard>/<sha256>.bin (e.g. a1/a1f2…9.bin). Sharding keeps any one
        // directory small.
        public string PathFor(string sha256)
        {
            // Expects a hash of at least two characters; a shorter string makes Substring throw.
            // Example: "a1f2…" maps to "<root>\a1\a1f2….bin".
            var shard = sha256.Substring(0, 2);
            return System.IO.Path.Combine(_root, shard, sha256 + ".bin");
        }

        public bool Has(string sha256)
        {
            return System.IO.File.Exists(PathFor(sha256));
        }

        // Move a verified staging file into the cache (same volume, so an atomic rename).
        // Already-present is fine (dedupe): the staging copy is discarded instead.
        public void InsertFromStaging(string sha256, string stagingPath)
        {
            var final = PathFor(sha256);
            var dir = System.IO.Path.GetDirectoryName(final);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            // When the blob already exists, the cached copy is kept unchanged and the new staging
            // file is thrown away.
            if (System.IO.File.Exists(final)) System.IO.File.Delete(stagingPath);
            else System.IO.File.Move(stagingPath, final);
        }

        // Create `target` from the cached blob `sha256`: hardlink when supported, else File.Copy
        // (which does not overwrite). Returns false when the blob is not in the cache.
        public bool Materialize(string sha256, string target)
        {
            var cached = PathFor(sha256);
            if (!System.IO.File.Exists(cached))
                return false;
            if (_hardlinksWork) {
                if (HardLink.TryCreate(cached, target)) return true;
                Log.Warning("[PackRelay] BlobCache: hardlink failed for " + target + ", falling back to copy.");
            }
            // With overwrite set to false, this throws IOException if the target already exists,
            // so callers must clear the target first.
            System.IO.File.Copy(cached, target, false);
            return true;
        }

        // Delete every cached blob whose sha256 is NOT in `keep`, reporting the count and bytes
        // freed. A blob that cannot be deleted is logged and skipped. Empty shard directories
        // are pruned afterwards.
        public void GcAgainst(System.Collections.Generic.HashSet<string> keep,
                              out int deleted, out long bytesFreed)
        {
            deleted = 0;
            bytesFreed = 0;
            if (!System.IO.Directory.Exists(_root)) return;
            foreach (var shardDir in System.IO.Directory.GetDirectories(_root)) {
                var shardName = System.IO.Path.GetFileName(shardDir);
                // HardLink.Probe creates ".probe" inside this root; skipping dot-names keeps it
                // out of GC and pruning.
                if (shardName.StartsWith(".")) continue;   // skip our own probe dir(s)
                foreach (var blob in System.IO.Directory.GetFiles(shardDir)) {
                    // The name without ".bin" is matched against keep exactly, so keep must hold
                    // hashes in the same case as the file names.
                    var sha = System.IO.Path.GetFileNameWithoutExtension(blob);
                    if (keep.Contains(sha)) continue;
                    try {
                        // The size is read before deleting because it can no longer be read
                        // afterwards.
                        var len = new System.IO.FileInfo(blob).Length;
                        System.IO.File.Delete(blob);
                        deleted++;
                        bytesFreed += len;
                    } catch (System.Exception ex) {
                        Log.Warning("[PackRelay] BlobCache: GC failed to delete " + blob + ": " + ex.Message);
                    }
                }
                // Pruning failures are ignored; InsertFromStaging creates the shard folder again
                // when it is needed.
                try {
                    if (System.IO.Directory.GetFiles(shardDir).Length == 0 &&
                        System.IO.Directory.GetDirectories(shardDir).Length == 0)
                        System.IO.Directory.Delete(shardDir);
                } catch {}
            }
        }
    }
}
