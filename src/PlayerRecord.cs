/*
 * Moves one player's record between objects and JSON-style dictionaries by reflecting over public
 * fields, so each field name is its key. ToJson nests list fields as lists of dictionaries, and
 * FromJson rebuilds them by element type, converting scalar values to each field's type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValheimPlayerCards;

// What the store keeps of one player in players/<id>.json: the history of their visits and their
// last card. The keys in the file are the field names, read and written in RecordJson alone.
internal sealed class PlayerRecord
{
    public string id = "", name = "";
    public long firstSeen, lastSeen, openSince, playSeconds, cardUpdated;
    public int sessions, portraitWidth, portraitHeight, model;
    public string hair = "", beard = "", skinColor = "", hairColor = "";
    public List<SessionRecord> recent = new();
    public List<ItemRecord> items = new();
    public List<SkillRecord> skills = new();
    public List<StatRecord> stats = new();

    public Dictionary<string, object> ToJson() => RecordJson.ToJson(this);

    public static PlayerRecord FromJson(IDictionary<string, object> json) => (PlayerRecord)RecordJson.FromJson(typeof(PlayerRecord), json);
}

internal sealed class SessionRecord { public long start, end; }

internal sealed class ItemRecord
{
    public string slot = "", prefab = "", name = "", token = "", icon = "";
    public int quality, variant;
}

internal sealed class SkillRecord { public string id = "", name = ""; public float level; }

internal sealed class StatRecord { public string id = ""; public float value; }

internal static class RecordJson
{
    /// <summary>
    /// A list field becomes a list of dictionaries, with each element going through ToJson again.
    /// Other values are stored as they are.
    /// </summary>
    public static Dictionary<string, object> ToJson(object record) =>
        record.GetType().GetFields().ToDictionary(f => f.Name, f => f.GetValue(record) switch
        {
            IList list => list.Cast<object>().Select(ToJson).ToList<object>(),
            var value => value,
        });

    // A missing key keeps the field's default; a list holds the entries that are objects.
    public static object FromJson(Type type, IDictionary<string, object> json)
    {
        if (json == null) return null;
        var record = Activator.CreateInstance(type);
        foreach (var f in type.GetFields())
        {
            // A key holding null also leaves the default, so recent stays an empty list.
            if (!json.TryGetValue(f.Name, out var value) || value == null) continue;
            if (typeof(IList).IsAssignableFrom(f.FieldType))
            {
                // The element type comes from the field's first generic argument: a
                // List<SkillRecord> field is filled with SkillRecord entries.
                var list = (IList)Activator.CreateInstance(f.FieldType);
                // Entries that are not dictionaries are skipped without error.
                foreach (var e in ((IEnumerable)value).OfType<IDictionary<string, object>>())
                    list.Add(FromJson(f.FieldType.GetGenericArguments()[0], e));
                f.SetValue(record, list);
            }
            else f.SetValue(record, Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture));
        }
        return record;
    }
}
