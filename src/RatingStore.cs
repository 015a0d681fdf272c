using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using ForgeCore;

namespace ForgeReplay;

// The members' numbers behind each recording, cached on disk so a recording
// already rated is not replayed for its rating again.
internal static class RatingStore
{
    // Read once: a file that cannot be read or parsed takes the rating out
    // and says why.
    private static RatingTable _table;
    /// <summary>
    /// This flag, not a null table, marks the read as done, so a failed read is not retried and
    /// logged on every access.
    /// </summary>
    private static bool _tableRead;

    internal static RatingTable Table
    {
        get
        {
            if (_tableRead) return _table;
            _tableRead = true;
            // The file sits beside the plugin assembly, or in the working directory if that has no
            // directory.
            var path = Path.Combine(
                Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "rating.forge");
            try
            {
                // Exceptions outside the four listed escape this call, but _tableRead is already
                // set, so later reads return null.
                _table = RatingTable.Parse(File.ReadAllText(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or FormatException or JsonException)
            {
                Plugin.Logger.Error(
                    $"rating.forge ({path}) cannot be used, members are not rated: {e.Message}");
            }

            return _table;
        }
    }

    private const string CacheFile = "member-ratings.json";
    private static string CachePath => Path.Combine(Paths.CachePath, "ForgeReplay", CacheFile);

    // Read once, written back by Flush.
    private static RatingCache _cache;
    private static bool _dirty;

    private static RatingCache Cache
    {
        get
        {
            if (_cache != null) return _cache;
            try
            {
                // With no file, the cache starts empty.
                _cache = File.Exists(CachePath) ? RatingCache.Read(File.ReadAllText(CachePath)) : new();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable cache starts again empty.
                Plugin.Logger.Error(
                    $"The member rating cache cannot be read, it starts again: {e.Message}");
                _cache = new();
            }

            return _cache;
        }
    }

    // Size + write time, so a recording that changed is rated again.
    private static string Fingerprint(string path)
    {
        var f = new FileInfo(path);
        // For example, 52000 bytes written at tick 100 gives "52000-100".
        return $"{f.Length}-{f.LastWriteTimeUtc.Ticks}";
    }

    // Recordings passed over for this session, whatever the cache holds.
    private static readonly HashSet<string> _skipped = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Entries are keyed by file name alone, so same-named recordings in different folders are told
    /// apart only by the fingerprint.
    /// </summary>
    internal static bool Has(string path) =>
        _skipped.Contains(path) || Cache.Has(Path.GetFileName(path), Fingerprint(path));

    /// <summary>
    /// Kept for this session only and never written to disk.
    /// </summary>
    internal static void Skip(string path) => _skipped.Add(path);

    internal static void Record(string path, ReplayHeader header, Analysis analysis)
    {
        // Without a table nothing is cached.
        if (Table == null) return;
        var duration = analysis.Source?.DurationMs ?? 0;
        var health = ReplayScreen.FullHealth();
        Cache.Put(Path.GetFileName(path), Fingerprint(path), duration,
            from slot in Enumerable.Range(0, 4)
            where ReplayFeed.EverHeld(slot, header.Players, analysis.Presence)
            select (slot, MemberValues.Read(analysis, slot, duration, health)));
        // The entry reaches disk only when Flush runs.
        _dirty = true;
    }

    internal static void Flush()
    {
        if (!_dirty || _cache == null) return;
        // Cleared before writing, so a failed write is not retried until the next Record.
        _dirty = false;
        try
        {
            Store.WriteText(CachePath, _cache.Write());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Plugin.Logger.Error($"The member rating cache could not be written: {e.Message}");
        }
    }

    // One rating per slot, null where the slot holds no cached numbers.
    internal static MemberRating[] OfRecording(string path)
    {
        var table = Table;
        if (table == null) return null;
        var name = Path.GetFileName(path);
        if (!Cache.Recordings.TryGetValue(name, out var entry) ||
            entry.DurationMs < table.MinSeconds * 1000L) return null;
        var ratings = new MemberRating[4];
        for (var slot = 0; slot < 4; slot++)
        {
            ratings[slot] = Cache.MemberOf(name, slot) is { } values
                ? MemberRating.Rate(table, values)
                : null;
        }

        return ratings;
    }

    // The rating of a slot in the given analysis, or null without a table or
    // for a recording shorter than the table's minimum.
    internal static MemberRating Rate(Analysis analysis, int slot)
    {
        var table = Table;
        if (table == null) return null;
        var duration = analysis.Source?.DurationMs ?? 0;
        if (duration < table.MinSeconds * 1000L) return null;
        return MemberRating.Rate(table, MemberValues.Read(analysis, slot, duration, ReplayScreen.FullHealth()));
    }
}
