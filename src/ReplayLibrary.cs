namespace ForgeReplay;

/// <summary>One <c>.frpl</c> on the shelf: enough to list a run and decide whether to show it,
/// without holding its frames.
/// <para>
/// <c>Converting</c> means the recording is older than this build and rewriting it is still
/// pending; the entry then describes the recording as it was read before the rewrite.
/// </para>
/// </summary>
internal sealed record ReplayEntry(
    string Path,
    bool Starred,
    DateTime Start,
    string Level,
    uint DurationMs,
    Outcome Outcome,
    bool Complete,
    ReplayHeader? Header,
    string? Refusal,
    RunSummary? Summary = null,
    string? ConversionError = null,
    bool Converting = false);

/// <summary>Where the recordings live, and how long they keep.
/// <para>
/// One folder, with <c>starred</c> inside it. Each recording may have its stats beside it under
/// the same stem; moving or deleting a recording takes its stats along.
/// The newest <see cref="Keep"/> recordings that are not starred stay on the list, together with
/// every starred one. Pruning removes the oldest unstarred recordings first.
/// </para>
/// </summary>
internal static partial class ReplayLibrary
{
    internal const int Keep = 20;
    internal const string StarredFolder = "starred";

    /// <summary>Advances whenever a conversion has a new result.</summary>
    private static int _conversionRevision;

    /// <summary>Called with a key and a message when a recording could not be converted.</summary>
    internal static Action<string, string>? ConversionFailed;

    /// <summary>Everything on the shelf, newest first: every starred recording plus the newest
    /// <see cref="Keep"/> that are not starred.</summary>
    internal static List<ReplayEntry> List(string folder, bool waitForConversion = false)
    {
        var all = Scan(folder, starred: false, waitForConversion).Concat(Scan(Path.Combine(folder, StarredFolder), starred: true, waitForConversion))
            .OrderByDescending(e => e.Start).ToList();
        var recent = 0;
        // The counter advances only for unstarred entries because the starred test short-circuits
        // it. Since the list is already newest first, exactly the newest Keep unstarred entries
        // pass.
        return all.Where(e => e.Starred || ++recent <= Keep).ToList();
    }

    /// <summary>The entry for one recording the player chose, or null when it is not a
    /// <c>.frpl</c> file that exists directly in the folder or in its starred folder.</summary>
    internal static ReplayEntry? Find(string folder, string path, bool waitForConversion = false)
    {
        path = Path.GetFullPath(path);
        // GetDirectoryName returns no trailing separator, so the folder is trimmed to compare
        // equal.
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var beside = Path.GetDirectoryName(path);
        var starred = string.Equals(beside, Path.Combine(folder, StarredFolder), StringComparison.OrdinalIgnoreCase);
        // Only files directly in one of the two folders are accepted; deeper subfolders fail both
        // checks.
        if (!starred && !string.Equals(beside, folder, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return !string.Equals(Path.GetExtension(path), ".frpl", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)
            ? null
            : One(path, starred, waitForConversion);
    }

    /// <summary>Deletes unstarred recordings from the oldest until the shelf is back under both
    /// limits: the fixed number of recent ones, and, when <paramref name="limitBytes"/> is set, a
    /// size cap. The newest recording is never deleted. A stats pair goes with its recording.
    /// </summary>
    internal static int Prune(string folder, long limitBytes = 0)
    {
        if (!Directory.Exists(folder))
        {
            return 0;
        }
        // Age here comes from the ordinal order of file names, not from the recorded start time,
        // and only the top folder is listed, so starred recordings are never candidates.
        var files = Directory.GetFiles(folder, "*.frpl").OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();
        // The size cap counts the starred folder too, though only unstarred recordings here can be
        // deleted, so a large starred set can push the unstarred shelf down to just the newest
        // one.
        var bytes = TotalBytes(folder);
        var deleted = 0;
        // Stopping at index 1 keeps the newest file whatever the limits say.
        for (var i = files.Count - 1; i >= 1; i--)
        {
            // Stop once at most Keep files would remain and the size is within the cap; a limit of
            // zero or less turns the cap off. With 25 files and no cap, indices 24 to 20 go and 20
            // remain.
            if (i < Keep && (limitBytes <= 0 || bytes <= limitBytes))
            {
                break;
            }
            // Only the recording's length is subtracted; stats files are not part of the total.
            bytes -= new FileInfo(files[i]).Length;
            Delete(files[i]);
            deleted++;
        }
        return deleted;
    }

    internal static long TotalBytes(string folder)
    {
        long total = 0;
        foreach (var dir in new[] { folder, Path.Combine(folder, StarredFolder) })
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }
            foreach (var file in Directory.GetFiles(dir, "*.frpl"))
            {
                total += new FileInfo(file).Length;
            }
        }
        return total;
    }

    internal static int ConversionRevision => Volatile.Read(ref _conversionRevision);

    /// <summary>The settled reading of each recording, with the file's length and write time it
    /// was taken from.</summary>
    private static readonly Dictionary<string, (long Bytes, DateTime Written, ReplayEntry Entry)> Known = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Conversions still running, by recording path.</summary>
    private static readonly Dictionary<string, Task<ReplayEntry>> Conversions = new(StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<ReplayEntry> Scan(string folder, bool starred, bool waitForConversion)
    {
        if (!Directory.Exists(folder))
        {
            yield break;
        }
        foreach (var path in Directory.GetFiles(folder, "*.frpl"))
        {
            ReplayEntry entry;
            try
            {
                // Only a vanished file is skipped; any other failure ends the scan.
                entry = One(path, starred, waitForConversion);
            }
            // A file removed between the directory listing and this read is skipped.
            catch (FileNotFoundException)
            {
                continue;
            }
            yield return entry;
        }
    }

    /// <summary>The entry for one recording: the settled reading while the file keeps its length
    /// and write time, else read afresh. A recording of an older format is converted in the
    /// background and listed as converting until that ends, unless the caller waits for it.
    /// </summary>
    internal static ReplayEntry One(string path, bool starred, bool waitForConversion)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            throw new FileNotFoundException("The recording is gone.", path);
        }
        Task<ReplayEntry>? conversion;
        lock (Known)
        {
            if (Known.TryGetValue(path, out var known) && known.Bytes == file.Length && known.Written == file.LastWriteTimeUtc)
            {
                return known.Entry;
            }
            Conversions.TryGetValue(path, out conversion);
        }
        var entry = Named(path, starred);
        if (conversion == null)
        {
            try
            {
                entry = Read(entry);
            }
            // Formats 9 to 12 have a converter. Until it has run the entry has no header, so the
            // recording cannot be started unconverted.
            catch (ForgeCore.ChunkLogFormatException e) when (e.FoundVersion is >= 9 and <= 12)
            {
                lock (Known)
                {
                    if (!Conversions.TryGetValue(path, out conversion))
                    {
                        Conversions[path] = conversion = Task.Run(() =>
                        {
                            var converted = Convert(entry, e.FoundVersion);
                            // Advanced once the result is settled, so the list reads it anew.
                            Interlocked.Increment(ref _conversionRevision);
                            return converted;
                        });
                    }
                }
            }
        }
        if (conversion != null)
        {
            // Outside the lock, which the conversion takes to settle its result.
            return Result(entry, conversion, waitForConversion);
        }
        lock (Known)
        {
            Known[path] = (file.Length, file.LastWriteTimeUtc, entry);
        }
        return entry;
    }

    /// <summary>Reads a recording afresh into the entry its name gave: its header, and
    /// the footer summary when the run was written to its end. A file that does not decode is
    /// listed without a header, with the reason as its refusal. A format that can be converted
    /// throws its ChunkLogFormatException.</summary>
    internal static ReplayEntry Read(ReplayEntry entry)
    {
        try
        {
            // Shared for writing, so the recording being written this session can be read too.
            using var stream = new FileStream(entry.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var log = ForgeCore.ChunkLog.Open(stream, ReplayHeader.FormatVersion);
            if (log.Chunks.Count == 0 || log.Chunks[0].Type != ChunkType.Header)
            {
                return entry with { Refusal = "The recording has no header." };
            }
            var header = ReplayHeader.Decode(log.Read(log.Chunks[0]));
            // The summary is the last chunk, written only when the run ended.
            var last = log.Chunks[^1];
            var summary = last.Type == ChunkType.Summary ? RunSummary.Decode(log.Read(last)) : null;
            return entry with
            {
                Header = header,
                Summary = summary,
                // Without a summary the run lasted as far as its last chunk reaches.
                DurationMs = summary?.DurationMs ?? log.Chunks.Max(c => c.EndMs),
                Outcome = summary?.Outcome ?? Outcome.Interrupted,
                // Complete means the writer sealed the file.
                Complete = log.IsComplete,
            };
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidDataException or EndOfStreamException
            && e is not ForgeCore.ChunkLogFormatException { FoundVersion: >= 9 and <= 12 })
        {
            return entry with { Refusal = e.Message };
        }
    }

    /// <summary>What the file name alone says, as Session names it
    /// (<c>yyyyMMdd-HHmmss_R7C1.frpl</c>): the local start time and the level key.</summary>
    private static ReplayEntry Named(string path, bool starred)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var cut = name.IndexOf('_');
        // An unparsed name leaves the start at default, which the list shows as unknown.
        DateTime.TryParseExact(cut < 0 ? name : name[..cut], "yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var start);
        return new ReplayEntry(path, starred, start, cut < 0 ? "" : name[(cut + 1)..], 0, Outcome.Interrupted, false, null, null);
    }

    /// <summary>The finished conversion when it is done or the caller waits for it; otherwise the
    /// entry as read so far, marked as converting.</summary>
    private static ReplayEntry Result(ReplayEntry entry, Task<ReplayEntry> conversion, bool wait)
    {
        if (wait || conversion.IsCompleted)
        {
            // This blocks until the conversion ends, and rethrows its exception directly rather
            // than wrapped.
            return conversion.GetAwaiter().GetResult();
        }
        return entry with { Converting = true };
    }

    private static ReplayEntry Convert(ReplayEntry entry, uint version)
    {
        // The file info is taken before the rewrite and refreshed afterwards, so the cached length
        // and write time describe the rewritten file.
        var before = new FileInfo(entry.Path);
        ReplayEntry result;
        try
        {
            ReplayUpgrade.Upgrade(entry.Path, version);
            result = Read(entry);
        }
        // A recording that cannot be rewritten is listed with the reason instead of stopping the scan.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or OverflowException or InvalidDataException or ForgeCore.ChunkLogFormatException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            // Setting the refusal lets the list show the recording as unplayable with the reason.
            result = entry with { Refusal = e.Message, ConversionError = e.Message };
            ConversionFailed?.Invoke("replay-conversion-failed", $"{entry.Path}: {e.Message}");
        }
        lock (Known)
        {
            before.Refresh();
            // A recording deleted during conversion gets no cache entry.
            if (before.Exists)
            {
                Known[entry.Path] = (before.Length, before.LastWriteTimeUtc, result);
            }
            // Removing the task under the same lock as the cache update means a reader finds
            // either the running conversion or its settled result.
            Conversions.Remove(entry.Path);
        }
        return result;
    }

    internal static void Delete(string path)
    {
        // The recording goes first; if that throws, its stats stay.
        File.Delete(path);
        var stats = StatsExport.PathOf(path);
        if (File.Exists(stats))
        {
            File.Delete(stats);
        }
        lock (Known)
        {
            // Dropping the cached reading makes a later file at the same path be read afresh.
            Known.Remove(path);
        }
    }
}

/// <summary>How the plugins installed now differ from the ones a recording was made with.</summary>
internal sealed record ModDifference(IReadOnlyList<string> OnlyHere, IReadOnlyList<string> OnlyRecorded, IReadOnlyList<(string Name, string Recorded, string Here)> OtherVersion)
{
    /// <summary>Compares the two plugin lists by GUID: plugins only installed now, plugins only
    /// recorded, and plugins present in both with different versions, each sorted by GUID.</summary>
    internal static ModDifference Of(IReadOnlyList<PluginEntry> recorded, IReadOnlyList<PluginEntry> here)
    {
        // Keys match case-sensitively, although the results are sorted ignoring case.
        var now = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var plugin in here)
        {
            // A GUID listed twice keeps its last version.
            now[plugin.Guid] = plugin.Version;
        }
        var was = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var plugin in recorded)
        {
            was[plugin.Guid] = plugin.Version;
        }
        var onlyHere = new List<string>();
        var onlyRecorded = new List<string>();
        var otherVersion = new List<(string Name, string Recorded, string Here)>();
        foreach (var (guid, version) in was)
        {
            if (!now.TryGetValue(guid, out var currently))
            {
                onlyRecorded.Add(guid);
            }
            else if (currently != version)
            {
                // Versions are compared as plain strings, so "1.0" and "1.0.0" count as different.
                otherVersion.Add((guid, version, currently));
            }
        }
        foreach (var guid in now.Keys)
        {
            if (!was.ContainsKey(guid))
            {
                onlyHere.Add(guid);
            }
        }
        onlyHere.Sort(StringComparer.OrdinalIgnoreCase);
        onlyRecorded.Sort(StringComparer.OrdinalIgnoreCase);
        otherVersion.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
        return new ModDifference(onlyHere, onlyRecorded, otherVersion);
    }
}

/// <summary>Content packages a recording was made with that are missing now or whose hash has
/// changed.</summary>
internal sealed record ContentDifference(IReadOnlyList<string> Missing, IReadOnlyList<string> Changed)
{
    internal bool Any => Missing.Count + Changed.Count > 0;

    /// <summary>Checks each recorded package against the installed ones; packages installed now
    /// but not recorded are not reported.</summary>
    internal static ContentDifference Of(IReadOnlyList<ContentEntry> recorded, IReadOnlyList<ContentEntry> here)
    {
        var now = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var package in here)
        {
            now[package.Package] = package.Hash;
        }
        var missing = new List<string>();
        var changed = new List<string>();
        foreach (var package in recorded)
        {
            if (!now.TryGetValue(package.Package, out var hash))
            {
                missing.Add(package.Package);
            }
            else if (hash != package.Hash)
            {
                changed.Add(package.Package);
            }
        }
        missing.Sort(StringComparer.OrdinalIgnoreCase);
        changed.Sort(StringComparer.OrdinalIgnoreCase);
        return new ContentDifference(missing, changed);
    }
}

/// <summary>Starring and unstarring recordings.</summary>
internal static class ReplayShelf
{
    /// <summary>Moves a recording between the shelf and the starred folder, with its stats pair.
    /// Returns the new path, or null when the recording is the one being written this session.
    /// </summary>
    internal static string? Star(ReplayEntry entry, bool starred, string folder, string? recording)
    {
        if (entry.Starred == starred)
        {
            return entry.Path;
        }
        if (recording is not null && string.Equals(Path.GetFullPath(recording), Path.GetFullPath(entry.Path), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var directory = starred ? Path.Combine(folder, ReplayLibrary.StarredFolder) : folder;
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Path.GetFileName(entry.Path));
        // Without overwrite this throws when the target name is already taken, before anything has
        // moved.
        File.Move(entry.Path, target);
        var from = StatsExport.PathOf(entry.Path);
        if (File.Exists(from))
        {
            try
            {
                // Stale stats already at the target are replaced.
                File.Move(from, StatsExport.PathOf(target), overwrite: true);
            }
            // When the stats cannot follow, the recording is moved back so the pair stays together.
            catch
            {
                File.Move(target, entry.Path);
                throw;
            }
        }
        return target;
    }
}
