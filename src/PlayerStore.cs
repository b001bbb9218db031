/*
 * Keeps each player's history and latest card on disk and turns them into in-memory JSON snapshots
 * for a web page. Start loads saved records, closes sessions left open, loads the names of icon
 * files already written and builds a first snapshot. After that, Tick on the main thread refreshes
 * lastSeen for online players every minute and rebuilds the snapshot when something changed or
 * every 30 s of real time. The join and leave hooks open and close sessions keyed by peer uid,
 * SaveCard merges a client's card into its record, and Stop closes what is still open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimPlayerCards;

// Keeps the web page to date.  The mod writes, the page reads.
//
// api/players/<id>.json       one file per player
// api/players.json            the whole list, rebuilt every 30 s and after changes
// portraits/<id>.png          the front portrait of players who have a card
// icons/<key>.png             one file per item at the level the player had it
//
// The mod also keeps a history (players/<id>.json: first and last seen, how long the
// player has been in the world, the last few sessions) in the data directory.
internal static class PlayerStore
{
    /// <summary>
    /// Cap on rec.recent; when a 31st session is added, the oldest is dropped from the front.
    /// </summary>
    const int RecentSessions = 30;
    const float RefreshSeconds = 30f;     // real time — Time.time pauses without a client
    /// <summary>
    /// The heartbeat saves lastSeen to disk, so a session left open by a crash can later be closed
    /// at that time instead of being lost or stretched.
    /// </summary>
    const float HeartbeatSeconds = 60f;   // fresh lastSeen while a player is online

    /// <summary>
    /// Null means stopped: Stop, Tick, the join and leave hooks and SaveCard return early, and
    /// Active reports false.
    /// </summary>
    static string _dir;
    static readonly Dictionary<string, PlayerRecord> Players = new();
    /// <summary>
    /// Keyed by connection, not by player, so two connections under the same name are tracked
    /// separately.
    /// </summary>
    static readonly Dictionary<long, Online> OnlineByPeer = new();   // peer uid → who they are
    /// <summary>
    /// Names of icon files already on disk; a key found here is never written again.
    /// </summary>
    static readonly HashSet<string> IconKeys = new();
    static bool _dirty;
    static float _nextRefresh;
    static float _nextHeartbeat;

    /// <summary>
    /// Replaced as a whole by Rebuild, never changed in place; volatile so a reader on another
    /// thread sees the newest reference.
    /// </summary>
    public static volatile Snapshot Current;

    public static bool Active => _dir != null;
    public static IEnumerable<string> KnownIcons => IconKeys;

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static void Start()
    {
        _dir = ResolveDirectory();
        // CreateDirectory does nothing if the folder exists, so a restart reuses earlier data.
        Directory.CreateDirectory(Path.Combine(_dir, "players"));
        Directory.CreateDirectory(Path.Combine(_dir, "portraits"));
        Directory.CreateDirectory(Path.Combine(_dir, "icons"));

        // Cleared so a second Start in the same process does not keep peers or records from the
        // previous world.
        Players.Clear();
        OnlineByPeer.Clear();
        IconKeys.Clear();

        foreach (var file in Directory.GetFiles(Path.Combine(_dir, "players"), "*.json"))
        {
            try
            {
                var rec = PlayerRecord.FromJson(Json.Parse(File.ReadAllText(file, Encoding.UTF8)) as IDictionary<string, object>);
                // The id inside the file must equal its file name; a bob.json holding id alice is
                // skipped.
                if (rec == null || string.IsNullOrEmpty(rec.id) || rec.id != Path.GetFileNameWithoutExtension(file))
                    continue;
                // A session left open by a crash gets closed here, at its own last sign of life.
                if (rec.openSince > 0)
                {
                    // If lastSeen is older than openSince, end equals start and CloseSession adds
                    // no time but still clears the open flag.
                    CloseSession(rec, Math.Max(rec.openSince, rec.lastSeen));
                    Save(rec);
                }
                Players[rec.id] = rec;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Cannot read {Path.GetFileName(file)}: {ex.Message}"); }
        }
        foreach (var icon in Directory.GetFiles(Path.Combine(_dir, "icons"), "*.png"))
            IconKeys.Add(Path.GetFileNameWithoutExtension(icon));

        // Rebuilt here rather than on the next Tick so Current exists as soon as Start returns.
        _dirty = true;
        Rebuild();
        Plugin.Log.LogInfo($"Player cards in {_dir}: {Players.Count} players, {IconKeys.Count} item icons.");
    }

    public static void Stop()
    {
        if (_dir == null) return;
        var now = Now;
        foreach (var o in OnlineByPeer.Values)
        {
            if (!Players.TryGetValue(o.Id, out var rec)) continue;
            CloseSession(rec, now);
            Save(rec);
        }
        OnlineByPeer.Clear();
        _dir = null;
        Current = null;
    }

    // Called from Update on the main thread.
    public static void Tick()
    {
        if (_dir == null) return;
        // Real time keeps running when Time.time pauses, so the refresh and heartbeat still fire
        // on an empty server.
        var t = Time.realtimeSinceStartup;
        // One Save per online player each minute; nothing is written while nobody is connected.
        if (OnlineByPeer.Count > 0 && t >= _nextHeartbeat)
        {
            _nextHeartbeat = t + HeartbeatSeconds;
            var now = Now;
            foreach (var o in OnlineByPeer.Values)
                if (Players.TryGetValue(o.Id, out var rec)) { rec.lastSeen = now; Save(rec); }
        }
        if (_dirty || t >= _nextRefresh)
            Rebuild();
    }

    static string ResolveDirectory()
    {
        // A blank setting gives one folder per world under the BepInEx config path, or a folder
        // named world if no world is loaded yet.
        var dir = Plugin.DataDirectory.Value;
        if (string.IsNullOrWhiteSpace(dir))
        {
            // By world name.
            var world = ZNet.World != null ? ZNet.World.m_name : "world";
            return Path.Combine(BepInEx.Paths.ConfigPath, "ValheimPlayerCards", SafeName(world));
        }
        // A relative setting is taken from the game's root folder.
        return Path.IsPathRooted(dir) ? dir : Path.Combine(BepInEx.Paths.GameRootPath, dir);
    }

    // --- Who is where right now --------------------------------------------------------

    public static void OnPlayerJoined(ZNetPeer peer)
    {
        if (_dir == null || peer == null || string.IsNullOrEmpty(peer.m_playerName)) return;
        // A repeated join for the same uid is ignored so sessions is not counted twice.
        if (OnlineByPeer.ContainsKey(peer.m_uid)) return;

        var now = Now;
        // Records are found by SafeName, so names that fold to the same id share one record.
        var rec = GetOrCreate(peer.m_playerName);
        if (rec.firstSeen == 0) rec.firstSeen = now;
        // An open session from a crash or from another live connection is closed at its last sign
        // of life before this one starts.
        if (rec.openSince > 0) CloseSession(rec, Math.Max(rec.openSince, rec.lastSeen));
        rec.openSince = now;
        rec.lastSeen = now;
        rec.sessions++;

        OnlineByPeer[peer.m_uid] = new Online { Id = rec.id, Start = now };
        Save(rec);
        _dirty = true;
    }

    public static void OnPeerLeft(ZNetPeer peer)
    {
        if (_dir == null || peer == null || !OnlineByPeer.TryGetValue(peer.m_uid, out var o)) return;
        OnlineByPeer.Remove(peer.m_uid);
        // While another connection of the same player is still online, the open session is that
        // one's and stays open.
        if (!OnlineByPeer.Values.Any(x => x.Id == o.Id) && Players.TryGetValue(o.Id, out var rec)) { CloseSession(rec, Now); Save(rec); }
        _dirty = true;
    }

    static void CloseSession(PlayerRecord rec, long end)
    {
        // Without an open session there is nothing to close, so lastSeen is left as it is.
        if (rec.openSince <= 0) return;
        var start = rec.openSince;
        if (end > start)
        {
            // openSince 1000 and end 1600 add 600 seconds and one recent entry; an end at or
            // before the start adds neither.
            rec.playSeconds += end - start;
            rec.recent.Add(new SessionRecord { start = start, end = end });
            if (rec.recent.Count > RecentSessions)
                rec.recent.RemoveRange(0, rec.recent.Count - RecentSessions);
        }
        // Max keeps lastSeen from moving backwards when a crashed session is closed at an older
        // time.
        rec.lastSeen = Math.Max(rec.lastSeen, end);
        rec.openSince = 0;
    }

    // --- The card itself ---------------------------------------------------------------

    public static void SaveCard(string playerName, CardPayload p, int width, int height)
    {
        if (_dir == null) return;
        var rec = GetOrCreate(playerName);
        var now = Now;
        if (rec.firstSeen == 0) rec.firstSeen = now;
        // Sending a card counts as a sign of life even without a join event.
        rec.lastSeen = Math.Max(rec.lastSeen, now);

        // The portrait is replaced on every card, unlike icons.
        WriteAtomic(Path.Combine(_dir, "portraits", rec.id + ".png"), p.Png);

        // Icons go in once, at the level this player wears them.
        var wanted = new HashSet<string>(p.Items.Select(i => IconKey(i.Prefab, i.Variant)));
        var newIcons = 0;
        foreach (var icon in p.Icons)
        {
            // The client's key goes through SafeName, the same function IconKey uses, so it is a
            // safe file name and can match wanted.
            var key = SafeName(icon.Key);
            if (IconKeys.Contains(key)) continue;
            if (!wanted.Contains(key)) continue;                    // a level nobody here wears
            // The size is read from the PNG data itself; images that cannot be read or are larger
            // than MaxIconSide are skipped.
            if (!Protocol.TryReadPngSize(icon.Png, out var iw, out var ih)) continue;
            if (iw > Protocol.MaxIconSide || ih > Protocol.MaxIconSide) continue;
            WriteAtomic(Path.Combine(_dir, "icons", key + ".png"), icon.Png);
            IconKeys.Add(key);
            newIcons++;
        }

        rec.cardUpdated = now;
        rec.portraitWidth = width;
        rec.portraitHeight = height;
        rec.model = p.Model;
        rec.hair = p.Hair;
        rec.beard = p.Beard;
        rec.skinColor = Hex(p.SkinColor);
        rec.hairColor = Hex(p.HairColor);
        // Items, skills and stats replace the old lists completely instead of being merged with
        // them.
        rec.items = p.Items.Select(i => new ItemRecord
        {
            slot = i.Slot, prefab = i.Prefab, name = i.Name, token = i.Token,
            icon = IconKey(i.Prefab, i.Variant), quality = i.Quality, variant = i.Variant
        }).ToList();
        rec.skills = p.Skills.Select(s => new SkillRecord { id = s.Id, name = s.Name, level = s.Level }).ToList();
        rec.stats = p.Stats.Select(s => new StatRecord { id = s.Id, value = s.Value }).ToList();

        Save(rec);
        _dirty = true;
        Plugin.Log.LogInfo($"Saved card of {playerName}: portrait {p.Png.Length / 1024} KB {width}x{height}, {p.Items.Count} items, {p.Skills.Count} skills, {p.Stats.Count} stats, {newIcons} new icons.");
    }

    // Icon files are shared across players: one file per item and variant.
    public static string IconKey(string prefab, int variant)
        => SafeName(variant != 0 ? $"{prefab}-{variant}" : prefab);

    // --- Records --------------------------------------------------------------------------

    static PlayerRecord GetOrCreate(string name)
    {
        var id = SafeName(name);
        if (!Players.TryGetValue(id, out var rec))
        {
            rec = new PlayerRecord { id = id };
            Players[id] = rec;
        }
        // The stored name follows the latest spelling that maps to this id.
        rec.name = name;
        return rec;
    }

    static void Save(PlayerRecord rec)
    {
        // A failed write is only logged; the record in memory keeps the change and the next Save
        // writes it again.
        try { WriteAtomic(Path.Combine(_dir, "players", rec.id + ".json"), Encoding.UTF8.GetBytes(Json.Write(rec.ToJson(), true))); }
        catch (Exception ex) { Plugin.Log.LogWarning($"Cannot save {rec.id}.json: {ex.Message}"); }
    }

    // --- The web output ---------------------------------------------------------------

    static void Rebuild()
    {
        // Reset before the try, so a build that throws is not retried on every frame but waits for
        // the next change or 30 s.
        _dirty = false;
        _nextRefresh = Time.realtimeSinceStartup + RefreshSeconds;

        try
        {
            var snap = new Snapshot { Directory = _dir };
            // Hidden players are matched by display name, ignoring case, and are left out of both
            // the list and the per-player files.
            var hidden = new HashSet<string>(Plugin.HiddenPlayers.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            var now = Now;
            var features = new Features
            {
                PlayTime = Plugin.ShowPlayTime.Value, Equipment = Plugin.ShowEquipment.Value,
                ItemIcons = Plugin.ShowEquipment.Value && Plugin.ShowItemIcons.Value,
                Skills = Plugin.ShowSkills.Value, Stats = Plugin.ShowStats.Value,
            };
            // The order of this setting sets the order of stats on the page; stats it does not
            // name are never sent.
            var statList = Plugin.StatList.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            var onlineSince = new Dictionary<string, long>();
            foreach (var o in OnlineByPeer.Values) onlineSince[o.Id] = o.Start;

            var players = new List<object>();
            var online = 0;
            foreach (var rec in Players.Values.OrderBy(r => r.name, StringComparer.OrdinalIgnoreCase))
            {
                if (hidden.Contains(rec.name)) continue;
                // A portrait counts only if a card was saved and the file is still on disk.
                var hasPortrait = rec.cardUpdated > 0 && File.Exists(Path.Combine(_dir, "portraits", rec.id + ".png"));
                if (hasPortrait) snap.Portraits.Add(rec.id);
                // When play time is hidden, the online count stays 0 so presence is not shown.
                if (features.PlayTime && onlineSince.ContainsKey(rec.id)) online++;

                var json = ToApi(rec, features, statList, onlineSince, now, hasPortrait);
                players.Add(json);
                snap.Json[$"api/players/{rec.id}.json"] = Encoding.UTF8.GetBytes(Json.Write(json, false));
            }

            var server = new Dictionary<string, object>
            {
                ["title"] = string.IsNullOrWhiteSpace(Plugin.PageTitle.Value) ? ServerName() : Plugin.PageTitle.Value.Trim(),
                ["world"] = ZNet.World != null ? ZNet.World.m_name : "",
                ["version"] = Plugin.Version,
                ["language"] = Plugin.PageLanguage.Value,
                ["now"] = now,
                ["online"] = online,
                ["features"] = new Dictionary<string, object>
                {
                    ["playTime"] = features.PlayTime, ["equipment"] = features.Equipment,
                    ["itemIcons"] = features.ItemIcons, ["skills"] = features.Skills, ["stats"] = features.Stats,
                },
                ["statList"] = statList,
            };
            snap.Json["api/players.json"] = Encoding.UTF8.GetBytes(Json.Write(new Dictionary<string, object> { ["server"] = server, ["players"] = players }, false));

            // Icons are listed only when equipment and icons are both shown; otherwise the list
            // stays empty.
            if (features.ItemIcons)
                foreach (var key in IconKeys) snap.Icons.Add(key);

            Current = snap;   // one atomic swap; readers never see a half-built list
        }
        catch (Exception ex) { Plugin.Log.LogError($"Cannot build the API data: {ex}"); }
    }

    sealed class Features { public bool PlayTime, Equipment, ItemIcons, Skills, Stats; }

    // Plain objects with primitives only — the page takes what it wants by name.
    static Dictionary<string, object> ToApi(PlayerRecord rec, Features f, List<string> statList,
        Dictionary<string, long> onlineSince, long now, bool hasPortrait)
    {
        // With play time off, every player appears offline and onlineSince is 0.
        var isOnline = f.PlayTime && onlineSince.TryGetValue(rec.id, out var since) && since > 0;
        var onlineAt = isOnline ? onlineSince[rec.id] : 0L;

        var items = new List<object>();
        if (f.Equipment)
            foreach (var i in rec.items)
                items.Add(new Dictionary<string, object>
                {
                    ["slot"] = i.slot, ["prefab"] = i.prefab, ["name"] = i.name,
                    ["icon"] = f.ItemIcons && IconKeys.Contains(i.icon) ? "icons/" + i.icon + ".png" : "",
                    ["quality"] = i.quality, ["variant"] = i.variant,
                });

        var skills = new List<object>();
        if (f.Skills)
            foreach (var s in rec.skills.OrderByDescending(k => k.level))
                skills.Add(new Dictionary<string, object> { ["id"] = s.id, ["name"] = s.name, ["level"] = s.level });

        var stats = new List<object>();
        if (f.Stats)
        {
            var have = new Dictionary<string, float>();
            foreach (var s in rec.stats) have[s.id] = s.value;
            foreach (var id in statList)
                if (have.TryGetValue(id, out var v))
                    stats.Add(new Dictionary<string, object> { ["id"] = id, ["value"] = v });
        }

        var recent = new List<object>();
        if (f.PlayTime)
            foreach (var s in rec.recent)
                recent.Add(new Dictionary<string, object> { ["start"] = s.start, ["end"] = s.end });

        return new Dictionary<string, object>
        {
            ["id"] = rec.id, ["name"] = rec.name,
            ["portrait"] = hasPortrait ? $"portraits/{rec.id}.png?v={rec.cardUpdated}" : "",
            ["portraitWidth"] = hasPortrait ? rec.portraitWidth : 0,
            ["portraitHeight"] = hasPortrait ? rec.portraitHeight : 0,
            ["cardUpdated"] = rec.cardUpdated,
            ["online"] = isOnline, ["onlineSince"] = onlineAt,
            ["firstSeen"] = f.PlayTime ? rec.firstSeen : 0L,
            ["lastSeen"] = f.PlayTime ? (isOnline ? now : rec.lastSeen) : 0L,
            ["playSeconds"] = f.PlayTime ? rec.playSeconds + (isOnline ? Math.Max(0, now - onlineAt) : 0) : 0,
            ["sessions"] = f.PlayTime ? rec.sessions : 0, ["recent"] = recent,
            ["model"] = rec.model, ["skinColor"] = rec.skinColor, ["hairColor"] = rec.hairColor,
            ["items"] = items, ["skills"] = skills, ["stats"] = stats,
        };
    }

    static string ServerName()
    {
        try
        {
            // Read through reflection; any failure or an empty name falls back to the world name,
            // then to Valheim.
            var name = AccessTools.Field(typeof(ZNet), "m_ServerName")?.GetValue(null) as string;
            if (!string.IsNullOrEmpty(name)) return name;
        }
        catch (Exception) { }
        return ZNet.World != null ? ZNet.World.m_name : "Valheim";
    }

    // --- Helpers ----------------------------------------------------------------------

    // One ASCII word per player per world.  Accents are folded down so an o-umlaut character name
    // doesn't disappear; symbols and emoji are treated as separators.
    internal static string SafeName(string name)
    {
        // FormD splits accented letters into a base letter and a mark, and the marks are skipped,
        // so Björn becomes bjorn.
        var folded = (name ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var ch in folded)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            var c = char.ToLowerInvariant(ch);
            if (c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c == '-' || c == '_') sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
            // The id is cut at 64 characters.
            if (sb.Length >= 64) break;      // overly long names
        }
        var id = sb.ToString().Trim('_');
        // A name with no usable letters becomes player, so all such names share one record.
        return id.Length == 0 ? "player" : id;
    }

    static void WriteAtomic(string path, byte[] bytes)
    {
        // Readers see either the old file or the new one, never a half-written one; the old file
        // is deleted first because File.Move fails when the target exists.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }

    // "#rrggbb"
    static string Hex(float[] c)
    {
        // Each channel from 0 to 1 is scaled to 0..255 and clamped: 1, 0.2, 0 gives #ff3300.
        int B(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
        return $"#{B(c[0]):x2}{B(c[1]):x2}{B(c[2]):x2}";
    }

    /// <summary>
    /// Start is when this connection joined and becomes onlineSince in the page data.
    /// </summary>
    sealed class Online { public string Id; public long Start; }
}
