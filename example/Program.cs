// The host's part: loads the plug-in class from ValheimPlayerCards.dll as BepInEx does, starts the
// game's world, network and character from the command line, then runs frames until `quit`.
// Typed lines go to the game's console. The folder it runs in is its game folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Maps the slot words used by --equip and the equip and unequip commands to item types; Equip
    /// rejects any other word, and the usage text lists these keys.
    /// </summary>
    private static readonly Dictionary<string, ItemDrop.ItemData.ItemType> SlotTypes = new Dictionary<string, ItemDrop.ItemData.ItemType>
    {
        ["helmet"] = ItemDrop.ItemData.ItemType.Helmet, ["chest"] = ItemDrop.ItemData.ItemType.Chest,
        ["legs"] = ItemDrop.ItemData.ItemType.Legs, ["cape"] = ItemDrop.ItemData.ItemType.Shoulder,
        ["utility"] = ItemDrop.ItemData.ItemType.Utility, ["trinket"] = ItemDrop.ItemData.ItemType.Trinket,
        ["right"] = ItemDrop.ItemData.ItemType.OneHandedWeapon, ["left"] = ItemDrop.ItemData.ItemType.Shield,
    };

    /// <summary>
    /// Holds the item that Equip last put in each slot, keyed by slot word, so that a later equip
    /// or unequip takes off that exact item; items equipped by other means are not tracked here.
    /// </summary>
    private static readonly Dictionary<string, ItemDrop.ItemData> Worn = new Dictionary<string, ItemDrop.ItemData>();
    /// <summary>
    /// Set by the quit command on the main thread and by the Ctrl+C handler on another thread;
    /// volatile so that the frame loop sees the change.
    /// </summary>
    private static volatile bool _quit;

    private static int Main(string[] args)
    {
        // Each "--name" takes the next argument as its value unless that argument is the last one
        // or starts with "-"; otherwise the value is "". For example, "--server --world Mid
        // -nographics" gives (server, "") and (world, "Mid"), and "-nographics" is skipped.
        var options = new List<(string Name, string Value)>();
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("-");
            options.Add((args[i].Substring(2), hasValue ? args[++i] : ""));
        }
        // A repeated option keeps its last value, and a missing one gives null, because
        // LastOrDefault returns a default tuple. All returns every value in order, for options
        // that may repeat, such as --equip.
        string Option(string name) => options.LastOrDefault(o => o.Name == name).Value;
        IEnumerable<string> All(string name) => options.Where(o => o.Name == name).Select(o => o.Value);

        bool server = options.Any(o => o.Name == "server");
        string connect = Option("connect");
        if (!server && string.IsNullOrEmpty(connect))
        {
            System.Console.Error.WriteLine("usage: Example [-nographics] --server --world NAME --port N [character]\n" +
                "       Example --connect HOST:PORT character\n" +
                "character: --name NAME [--equip SLOT=PREFAB[:QUALITY[:VARIANT]]]... [--hair H] [--beard B] [--model N]\n" +
                "           [--skin R,G,B] [--haircolor R,G,B] [--skill NAME=LEVEL]... [--stat NAME=VALUE]...\n" +
                "slots: " + string.Join(", ", SlotTypes.Keys));
            // Exit code 2 means the command line was not usable.
            return 2;
        }

        // These objects are made before the plug-in is added, because AddComponent on an active
        // object runs Awake at once, and they already exist by then.
        new GameObject("_GameMain").AddComponent<global::Console>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();

        // BepInEx: the class with the plug-in attribute is created on its own object.
        Assembly mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ValheimPlayerCards.dll"));
        // First throws if no type in the assembly carries the plug-in attribute.
        Type pluginType = mod.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        var bepinex = new GameObject("BepInEx_Manager");
        // The plug-in type is known only at run time, so the generic AddComponent is closed over
        // it through reflection and invoked on the manager object.
        typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(pluginType).Invoke(bepinex, null);

        // A profile and character exist only when --name is given; a server without a name runs
        // without a character.
        string name = Option("name");
        if (!string.IsNullOrEmpty(name))
            new GameObject("_Game").AddComponent<Game>().m_playerProfile = new PlayerProfile(name);

        // The world name is used only by a server and defaults to "Dedicated".
        string world = Option("world") ?? "Dedicated";
        if (server) ZNet.SetServer(true, world, new World(world));
        ZNet.SetServerHost(server ? "127.0.0.1" : connect.Substring(0, connect.LastIndexOf(':')),
            int.Parse(server ? Option("port") ?? "2456" : connect.Substring(connect.LastIndexOf(':') + 1), CultureInfo.InvariantCulture));
        var network = new GameObject("_NetworkRoot");
        // Server and host settings are made first, so they are in place when AddComponent runs the
        // network component's Awake.
        network.AddComponent<ZNet>();

        if (!string.IsNullOrEmpty(name)) Spawn(name, Option, All);

        // a holds the words after the command; a missing word throws IndexOutOfRange, which the
        // frame loop catches and prints.
        global::Console.AddCommand("equip", "equip SLOT PREFAB[:QUALITY[:VARIANT]]", a => Equip(a[0], a[1]));
        global::Console.AddCommand("unequip", "unequip SLOT", a =>
        {
            // Only a slot filled through Equip is taken off; an unknown slot does nothing.
            if (Worn.TryGetValue(a[0], out var item)) Player.m_localPlayer.UnequipItem(item);
            Worn.Remove(a[0]);
        });
        global::Console.AddCommand("quit", "stop the game", a => _quit = true);

        var typed = new ConcurrentQueue<string>();
        // ReadLine blocks, so a background thread reads the console and the queue hands the lines
        // to the main thread; commands then run between frames on the thread that owns the game
        // objects. The thread ends at the end of input and does not keep the process alive.
        new Thread(() =>
        {
            string line;
            while ((line = System.Console.ReadLine()) != null) typed.Enqueue(line);
        }) { IsBackground = true }.Start();
        // Cancelling the event stops Ctrl+C from killing the process, so the loop ends normally
        // and the shutdown below still runs.
        System.Console.CancelKeyPress += (s, e) => { e.Cancel = true; _quit = true; };

        while (!_quit)
        {
            // All queued lines run before each frame; a command that throws prints its line and
            // message, and the loop goes on.
            while (typed.TryDequeue(out string line))
            {
                try { global::Console.instance.TryRunCommand(line); }
                catch (Exception e) { System.Console.Error.WriteLine($"{line}: {e.Message}"); }
            }
            Engine.RunFrame();
            // About 20 ms between frames, so at most about 50 frames a second.
            Thread.Sleep(20);
        }

        // The world shuts down first, then BepInEx unloads the plug-in.
        UnityEngine.Object.Destroy(network);
        // Destroy only queues the object and the next frame destroys it, so each Destroy is
        // followed by a frame; the network is gone before the plug-in's object is destroyed.
        Engine.RunFrame();
        UnityEngine.Object.Destroy(bepinex);
        Engine.RunFrame();
        return 0;
    }

    /// <summary>The local character, from the player prefab, dressed as the command line says.</summary>
    private static void Spawn(string name, Func<string, string> option, Func<string, IEnumerable<string>> all)
    {
        // Instantiate copies the scene's player prefab; the copy's own Player component is the one
        // configured below.
        var player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
        player.m_playerName = name;
        player.m_hairItem = option("hair") ?? "";
        player.m_beardItem = option("beard") ?? "";
        // Looks are stored on the character's ZDO: the model defaults to 0, and colours that are
        // not given default to (1,1,1) through Vec.
        ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_modelIndex, int.Parse(option("model") ?? "0", CultureInfo.InvariantCulture));
        zdo.Set(ZDOVars.s_skinColor, Vec(option("skin")));
        zdo.Set(ZDOVars.s_hairColor, Vec(option("haircolor")));
        // Set before the equip loop, because Equip works on Player.m_localPlayer.
        Player.m_localPlayer = player;

        // Each value splits at its first '=', so "chest=Tunic:2" gives slot "chest" and spec
        // "Tunic:2"; a value without '=' makes Substring throw.
        foreach (string e in all("equip")) Equip(e.Substring(0, e.IndexOf('=')), e.Substring(e.IndexOf('=') + 1));
        foreach (string s in all("skill"))
        {
            // Skill names match the enum ignoring case, and each one gets a localization word
            // "skill_<name>" holding the enum name, so the skill shows a readable name.
            var type = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), s.Split('=')[0], true);
            Localization.instance.AddWord("skill_" + type.ToString().ToLowerInvariant(), type.ToString());
            player.GetSkills().GetSkill(type).m_level = float.Parse(s.Split('=')[1], CultureInfo.InvariantCulture);
        }
        // Stats go into the first entry of the profile's m_playerStats; this needs the Game
        // object, which exists only because --name was given.
        foreach (string s in all("stat"))
            Game.instance.GetPlayerProfile().m_playerStats[0].m_stats[(PlayerStatType)Enum.Parse(typeof(PlayerStatType), s.Split('=')[0], true)] =
                float.Parse(s.Split('=')[1], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing or empty colour gives (1,1,1); "0.5,0.2,0.1" gives (0.5, 0.2, 0.1); fewer than
    /// three parts throws.
    /// </summary>
    private static Vector3 Vec(string text)
    {
        if (string.IsNullOrEmpty(text)) return Vector3.one;
        float[] c = text.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return new Vector3(c[0], c[1], c[2]);
    }

    /// <summary>Puts PREFAB[:QUALITY[:VARIANT]] in a slot, in place of what was there.</summary>
    private static void Equip(string slot, string spec)
    {
        // "Sword:3:1" gives quality 3 and variant 1; without those parts quality is 1 and variant
        // 0.
        string[] parts = spec.Split(':');
        string prefab = parts[0];
        int quality = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 1;
        int variant = parts.Length > 2 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : 0;
        if (!SlotTypes.TryGetValue(slot, out var type)) throw new ArgumentException("unknown slot " + slot);

        // An inactive empty object named after the prefab is set as the item's drop prefab.
        var drop = new GameObject(prefab);
        drop.SetActive(false);
        // Registers the word behind the item's "$item_<prefab>" name, so its shown name is the
        // prefab text.
        Localization.instance.AddWord("item_" + prefab.ToLowerInvariant(), prefab);
        // One icon is made for each variant from 0 up to the chosen one, so m_icons[variant]
        // exists; variant 2 gives three icons.
        var item = new ItemDrop.ItemData
        {
            m_dropPrefab = drop, m_quality = quality, m_variant = variant,
            m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_" + prefab.ToLowerInvariant(), m_itemType = type,
                m_icons = Enumerable.Range(0, variant + 1).Select(v => Icon(prefab, v)).ToArray(),
            },
        };
        // The old item comes off before the new one goes on, and Worn then records the new one.
        if (Worn.TryGetValue(slot, out var old)) Player.m_localPlayer.UnequipItem(old);
        Player.m_localPlayer.EquipItem(item);
        Worn[slot] = item;
    }

    /// <summary>A diamond in a colour of the item's own, on a transparent ground.</summary>
    private static Sprite Icon(string prefab, int variant)
    {
        const int size = 32;
        // Each character of the prefab name followed by the variant number (for example "Sword1")
        // is XORed into the hash, which is then multiplied with 32-bit wraparound. The same prefab
        // and variant always give the same colour.
        uint hash = 2166136261;
        foreach (char c in prefab + variant) hash = (hash ^ c) * 16777619;
        // The low three bytes of the hash become red, green and blue, with alpha 255.
        var color = new Color32((byte)hash, (byte)(hash >> 8), (byte)(hash >> 16), 255);
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                if (Math.Abs(x - size / 2 + 0.5f) + Math.Abs(y - size / 2 + 0.5f) < size / 2) pixels[y * size + x] = color;
        var tex = new Texture2D(size, size);
        tex.SetPixels32(pixels);
        // The pivot is at the sprite's centre.
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }
}
