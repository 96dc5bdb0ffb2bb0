/*
 * Decides where review recordings are written, lists captures across every known root, and keeps
 * capture folders from being deleted while a viewer holds them. ResolveWritableDirectory tries the
 * Documents location and then the data-directory folder, proves each with a real probe write, and
 * caches the winner for that data directory. When Documents wins, it also moves captures over from
 * the install-local folder. DirectoryRoots merges the resolved root, Documents, the install-local
 * folder and user-added roots from capture-roots.json, and listing, relocation and path checks all
 * go through it. Viewers hold per-path reference counts guarded by UseLock. DeleteUnlessInUse
 * takes the same lock, and the last release raises Released.
 */
using System.Security;
using System.Text.Json;

namespace DorneVik.Services;

/// <summary>
/// Single source of truth for where review recordings live.
///
/// The folder used to be a hard-coded sibling of the executable
/// (<c>AppContext.BaseDirectory/ReviewCaptures</c>). That stopped working when
/// DorneVik became a packaged MSIX install: <c>WindowsApps</c> is read-only
/// (<c>UnauthorizedAccessException</c>), and even a machine-wide install under
/// <c>Program Files</c> leaves the data directory non-writable. Recordings fell
/// back to a process temp dir, got deleted on the next cleanup, and the Review
/// page sat empty.
///
/// Resolution order: the user's Documents folder (always writable, and where a
/// \"review video\" belongs) first, then the install-local folder under the data
/// directory.
/// <see cref="ResolveWritableDirectory"/> verifies real write access rather than
/// trusting that a directory exists, so the fallback is automatic and the loss
/// is reported instead of silent.
/// </summary>
static class ReviewCaptureStore
{
    /// <summary>
    /// Serializes resolution so two threads never probe, migrate and write the cache at the same
    /// time.
    /// </summary>
    static readonly object ResolveLock = new();
    /// <summary>
    /// Cached winning root; it stays null until a candidate passes the probe write, because
    /// failures never set it.
    /// </summary>
    static string? _resolvedRoot;
    /// <summary>
    /// The data directory the cache was computed for; a call with a different data directory
    /// (compared case-insensitively) resolves again.
    /// </summary>
    static string? _resolvedFor;

    // Capture folders currently being reviewed (playing, seeking, exporting).
    // Retention and Delete must not remove media out from under the viewer:
    // MediaPlayerElement would keep failing against the now-missing file and
    // hang the foreground WaitForSourceOpen loop until the dense deadline.
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> InUse =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Makes changing a count and removing an entry that reached zero one step; without it, a new
    /// lease could increment between a decrement to zero and the removal, and lose its count.
    /// </summary>
    static readonly object UseLock = new();

    /// <summary>Marks a capture folder as reviewed; dispose to release. Reference-counted per path.</summary>
    public static IDisposable MarkInUse(string captureDirectory)
    {
        // Full path with trailing separators trimmed, so "C:\R\cap\" and "C:\R\cap" share one
        // count; IsInUse and HasLeasedDescendant normalize the same way and must stay in step.
        var key = Path.GetFullPath(captureDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        lock (UseLock)
        {
            // The first lease inserts 1 and each later lease adds one, so two viewers on one
            // folder give 2.
            InUse.AddOrUpdate(key, 1, static (_, count) => count + 1);
        }
        // The folder counts as in use until the caller disposes this lease.
        return new InUseLease(key);
    }

    /// <summary>Raised when a capture folder's last holder releases it, so a deferred retention sweep can run.</summary>
    public static event Action<string>? Released;

    sealed class InUseLease : IDisposable
    {
        private string _key;
        int _disposed;
        public InUseLease(string key) { _key = key; }

        public void Dispose()
        {
            // Only the first Dispose of a lease decrements; repeated calls return here, so one
            // lease can never release a count held by another viewer.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            int remaining;
            lock (UseLock)
            {
                // Two leases give a count of 2; the first dispose leaves 1 and keeps the entry,
                // and the second reaches 0 and removes it; a missing key is inserted as 0 and
                // removed at once.
                remaining = InUse.AddOrUpdate(_key, 0, static (_, count) => count - 1);
                // Removing by key and value deletes the entry only if it still holds the count
                // just computed.
                if (remaining <= 0)
                    InUse.TryRemove(new KeyValuePair<string, int>(_key, remaining));
            }
            // Raised after leaving UseLock, so subscribers never run while the lease lock is held.
            if (remaining <= 0)
            {
                // Subscriber exceptions are swallowed, so Dispose itself never throws because of a
                // handler.
                try { Released?.Invoke(_key); }
                catch (Exception) { /* best-effort retention follow-up */ }
            }
        }
    }

    /// <summary>True while a Review surface has this capture open.</summary>
    public static bool IsInUse(string captureDirectory)
    {
        // Same normalization as MarkInUse; the read does not take UseLock, so callers needing a
        // consistent answer use DeleteUnlessInUse.
        var key = Path.GetFullPath(captureDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return InUse.TryGetValue(key, out var count) && count > 0;
    }

    /// <summary>
    /// Best-effort lookup for a capture folder that still exists but was written
    /// under a different resolved root (for example, a folder name preserved from
    /// before CaptureStore migrated the library to Documents).
    /// </summary>
    public static string? Relocate(string dataDirectory, string captureDirectory)
    {
        // A path that still holds capture.json is returned unchanged, without walking any roots.
        if (File.Exists(Path.Combine(captureDirectory, "capture.json")))
            return captureDirectory;

        // Trimming first matters: for "...\cap\" GetFileName would return an empty string instead
        // of "cap".
        var name = Path.GetFileName(captureDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A drive root such as "C:\" has no folder name to search for.
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Roots are searched in DirectoryRoots order and the first match wins; Distinct avoids
        // probing the same root twice when the primary root is also Documents.
        foreach (var root in DirectoryRoots(dataDirectory).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var candidate = Path.Combine(root, name);
            if (File.Exists(Path.Combine(candidate, "capture.json")))
                return candidate;
        }
        return null;
    }

    /// <summary>Why recordings moved off the data directory, or null if they are in their primary home.</summary>
    public static string? FallbackReason { get; private set; }

    /// <summary>The root that recordings are actually being written to right now.</summary>
    public static string? CurrentRoot => _resolvedRoot;

    /// <summary>
    /// Documents\DorneVik\Review Captures, honoring folder redirection
    /// (OneDrive "Backup this PC", School/Work redirection, custom library
    /// locations). Respects the DORNEVIK_CAPTURE_DIR override.
    /// </summary>
    public static string DocumentsDirectory()
    {
        // A non-blank override wins over Documents; it is expanded and made absolute, and a
        // malformed value falls through to the Documents lookup.
        var overridePath = Environment.GetEnvironmentVariable("DORNEVIK_CAPTURE_DIR");
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(overridePath)); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { }
        }
        var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(myDocuments))
        {
            // MyDocuments can come back empty when a redirected/offline Documents
            // folder is unavailable. Fall back to the profile folder rather than
            // giving up on the primary home entirely.
            myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        // An empty result means no candidate exists; ResolveWritableDirectory and DirectoryRoots
        // skip it.
        return string.IsNullOrWhiteSpace(myDocuments)
            ? ""
            : Path.Combine(myDocuments, "DorneVik", "Review Captures");
    }

    /// <summary>Where new recordings go. Guaranteed to be a directory the process can write to.</summary>
    public static string PrimaryDirectory(string dataDirectory) => ResolveWritableDirectory(dataDirectory, refresh: false);

    /// <summary>
    /// Resolves (and caches) the first writable recording root. Never throws for
    /// an ordinary permission problem: it walks down the fallback list until a
    /// candidate accepts a real test write.
    /// </summary>
    public static string ResolveWritableDirectory(string dataDirectory, bool refresh)
    {
        lock (ResolveLock)
        {
            // A cache hit needs all four conditions; a cached root that was deleted since is
            // resolved again, and refresh forces a fresh probe.
            if (!refresh &&
                _resolvedRoot is { Length: > 0 } &&
                string.Equals(_resolvedFor, dataDirectory, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(_resolvedRoot))
            {
                return _resolvedRoot;
            }

            var documents = DocumentsDirectory();
            var legacy = LegacyDirectory(dataDirectory);

            var failures = new List<string>();
            // Documents is always tried before the install-local folder.
            foreach (var candidate in new[] { documents, legacy })
            {
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                try
                {
                    // Creating a folder that already exists does nothing; the probe write is what
                    // actually proves access.
                    Directory.CreateDirectory(candidate);
                    EnsureWritable(candidate);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or SecurityException)
                {
                    // The innermost message is kept so the fallback reason or the final exception
                    // can say why each candidate failed.
                    failures.Add($"{candidate}: {e.GetBaseException().Message}");
                    continue;
                }

                // Migration runs on every fresh resolution that lands on Documents, not only once;
                // it skips existing destinations, so repeating it leaves earlier moves alone.
                if (candidate.Equals(documents, StringComparison.OrdinalIgnoreCase))
                {
                    MigrateLegacyCaptures(legacy, candidate);
                    FallbackReason = null;
                }
                else
                {
                    // Reached only when Documents was empty or failed its probe, so failures
                    // always holds the Documents error when Documents was tried.
                    FallbackReason =
                        $@"Windows blocked writing to Documents (often Controlled Folder Access / Ransomware protection or OneDrive), so recordings are saved to {candidate}. " +
                        string.Join(" ", failures);
                }

                // The cache is set only on success, so a later call retries after a failure.
                _resolvedRoot = candidate;
                _resolvedFor = dataDirectory;
                return candidate;
            }

            // Thrown when every candidate was empty or failed; PrimaryDirectory passes it on, and
            // DirectoryRoots catches it and lists the remaining roots.
            throw new UnauthorizedAccessException(
                "DorneVik could not write recordings to any folder. Allow DorneVik in Windows Security > Ransomware protection > Controlled folder access, or restore write permissions. " +
                string.Join(" ", failures));
        }
    }

    /// <summary>Install-local root used only when <see cref="DocumentsDirectory"/> is unusable.</summary>
    public static string LegacyDirectory(string dataDirectory) => Path.Combine(dataDirectory, "ReviewCaptures");

    /// <summary>
    /// Every capture folder from every known root, newest first. A capture made
    /// with a non-primary root (for example, Documents was unavailable that run)
    /// must still be listed, or it becomes an orphan that can be released but
    /// never reviewed, exported, or seen a reason for.
    /// </summary>
    public static IReadOnlyList<string> CaptureDirectories(string dataDirectory) =>
        DirectoryRoots(dataDirectory)
            .Where(Directory.Exists)
            .SelectMany(EnumerateCaptureDirectories)
            .Where(directory => File.Exists(Path.Combine(directory, "capture.json")))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .ToList();

    /// <summary>True for a path that lives under any known capture root.</summary>
    public static bool IsCapturePath(string dataDirectory, string candidate)
    {
        // GetFullPath resolves segments such as "..", so a relative or dotted path cannot fall
        // outside the prefix test.
        var path = Path.GetFullPath(candidate);
        return DirectoryRoots(dataDirectory).Any(root =>
        {
            var resolvedRoot = Path.GetFullPath(root);
            // Appending the separator stops a sibling such as "Review Captures2" matching the root
            // "Review Captures".
            return path.Equals(resolvedRoot, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(resolvedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>Primary first, then every additional known root (Documents, install-local, user-added).</summary>
    static IEnumerable<string> DirectoryRoots(string dataDirectory)
    {
        // The sequence is lazy; enumerating it calls PrimaryDirectory, which may create folders,
        // probe and migrate.
        string? primary = null;
        // A failed resolution only drops the primary entry; the other roots are still listed.
        try { primary = PrimaryDirectory(dataDirectory); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        if (primary is not null)
            yield return primary;

        // Documents may repeat the primary root; CaptureDirectories and Relocate deduplicate, and
        // IsCapturePath is unaffected by repeats.
        var documents = DocumentsDirectory();
        if (!string.IsNullOrWhiteSpace(documents))
            yield return documents;

        if (!string.IsNullOrWhiteSpace(dataDirectory))
            yield return LegacyDirectory(dataDirectory);

        foreach (var registered in RegisteredRoots(dataDirectory))
            yield return registered;
    }

    // ---- user-chosen capture locations ----

    /// <summary>Adds a validated writable folder as a listed recording root.</summary>
    public static bool AddRoot(string dataDirectory, string directory, out string error)
    {
        try
        {
            // A file path is accepted and its containing folder is registered instead.
            var chosen = Path.GetFullPath(directory);
            if (File.Exists(chosen))
                chosen = Path.GetDirectoryName(chosen) ?? chosen;
            if (!Directory.Exists(chosen))
            {
                error = "The selected folder does not exist.";
                return false;
            }
            // Throws when the folder refuses the probe write; the catch below turns that into the
            // error text.
            EnsureWritable(chosen);

            var roots = RegisteredRoots(dataDirectory).ToList();
            // A root already registered (compared case-insensitively) returns success without
            // rewriting the file.
            if (!roots.Contains(chosen, StringComparer.OrdinalIgnoreCase))
            {
                roots.Add(chosen);
                // The whole list, old roots plus the new one, is written back as indented JSON.
                AtomicFile.WriteAllText(RootsPath(dataDirectory), JsonSerializer.Serialize(roots, new JsonSerializerOptions { WriteIndented = true }));
            }
            error = "";
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            error = e.GetBaseException().Message;
            return false;
        }
    }

    /// <summary>Folders added by the user with AddRoot, as absolute paths.</summary>
    public static IReadOnlyList<string> RegisteredRoots(string dataDirectory)
    {
        try
        {
            var path = RootsPath(dataDirectory);
            if (!File.Exists(path))
                return Array.Empty<string>();
            // A JSON null document is treated as an empty list.
            var roots = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? [];
            // Blank entries are dropped, and paths are made absolute and deduplicated on every
            // read, so a hand-edited file with duplicates still yields each root once.
            return roots
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            // A missing, unreadable or corrupt roots file counts as no user-added roots rather
            // than failing the listing.
            return Array.Empty<string>();
        }
    }

    /// <summary>Recursive enumeration that skips folders Windows denies access to instead of failing the whole listing.</summary>
    static IEnumerable<string> EnumerateCaptureDirectories(string root)
    {
        // The root itself can be a capture, for example a user-added root that points straight at
        // one capture folder.
        if (File.Exists(Path.Combine(root, "capture.json")))
            yield return root;

        // An explicit stack rather than recursion walks the tree depth-first, so a deep folder
        // tree cannot overflow the call stack.
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            string[] children;
            try
            {
                // An access or IO failure skips only this folder's subtree.
                children = Directory.GetDirectories(current);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var child in children)
            {
                // A folder with capture.json is yielded and not descended into, so folders nested
                // inside a capture are never listed.
                if (File.Exists(Path.Combine(child, "capture.json")))
                    yield return child;
                else
                    pending.Push(child);
            }
        }
    }

    static void EnsureWritable(string directory)
    {
        // A real file create + insert proves more than Directory.Exists: it is the
        // same operation recording, frame extraction, and export perform, so it
        // surfaces Controlled Folder Access / ACL denials up front instead of when
        // the first capture stops.
        var probe = Path.Combine(directory, $".dornevik-write-{Guid.NewGuid():N}");
        try
        {
            // Any create or write failure propagates to the caller after the finally block removes
            // the probe.
            using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            stream.WriteByte(0);
        }
        finally
        {
            // A failed cleanup is swallowed so it cannot replace the result of the probe itself.
            try { if (File.Exists(probe)) File.Delete(probe); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best-effort probe cleanup */ }
        }
    }

    static string RootsPath(string dataDirectory)
    {
        // The data directory is created first so that saving the roots file has somewhere to go;
        // this also happens on reads.
        Directory.CreateDirectory(dataDirectory);
        return Path.Combine(dataDirectory, "capture-roots.json");
    }

    /// <summary>
    /// One-time move of recordings made under the old install-local folder into
    /// the primary Documents home. Skips any capture whose destination already
    /// exists and any folder that is currently being reviewed, and never deletes
    /// a source it could not move.
    /// </summary>
    static void MigrateLegacyCaptures(string legacy, string primary)
    {
        if (!Directory.Exists(legacy))
            return;

        // Only the top-level folders of the install-local root are moved, whether or not they hold
        // capture.json.
        foreach (var directory in Directory.EnumerateDirectories(legacy))
        {
            var destination = Path.Combine(primary, Path.GetFileName(directory));
            // Captures under review stay put, so a viewer's open media path is not moved away.
            if (Directory.Exists(destination) || IsInUse(directory))
                continue;

            // A move that fails, for example across volumes where Directory.Move throws
            // IOException, leaves the capture in place.
            try { Directory.Move(directory, destination); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Leave it where it is; the legacy directory remains a known root,
                // so the capture is still listed.
            }
        }
    }

    /// <summary>
    /// InUse means a lease blocked the delete; Failed means the delete callback returned false.
    /// </summary>
    public enum DeleteOutcome { Deleted, InUse, Failed }

    /// <summary>
    /// Runs <paramref name="delete"/> only while holding the same lock that
    /// serializes MarkInUse, so a Delete click cannot slip between a viewer
    /// acquiring its lease and opening the media files.
    /// </summary>
    public static DeleteOutcome DeleteUnlessInUse(string captureDirectory, Func<bool> delete)
    {
        lock (UseLock)
        {
            // The folder counts as busy if it or any folder beneath it holds a lease.
            if (IsInUse(captureDirectory) || HasLeasedDescendant(captureDirectory))
                return DeleteOutcome.InUse;
            // The callback runs inside UseLock, so it should not wait on another thread that needs
            // a lease; its exceptions propagate to the caller.
            return delete() ? DeleteOutcome.Deleted : DeleteOutcome.Failed;
        }
    }

    // A parent folder can be discovered and reviewed while its capture.json is
    // missing (partial copy, or the last write landing late) -- the same state
    // LoadCaptureJson reports as TryLater. Deleting that parent would remove
    // media a reviewer already has queued, so a leased descendant counts too.
    static bool HasLeasedDescendant(string captureDirectory)
    {
        var prefix = Path.GetFullPath(captureDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A lease on "C:\R\a\b" blocks deleting "C:\R\a" but not "C:\R\ab", because the prefix
        // test requires a separator after the parent path.
        return InUse.Any(pair =>
            pair.Value > 0 &&
            (pair.Key.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
             pair.Key.StartsWith(prefix + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
    }
}
