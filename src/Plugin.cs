/*
 * Entry point of the mod. Awake binds every setting into static config fields, which the rest of
 * the mod reads, then applies the Harmony patches in this assembly and, when a graphics device
 * exists, registers a console command. Unity's per-frame Update is forwarded to ClientSide.Tick
 * and then PlayerStore.Tick. OnDestroy stops ServerSide and removes the patches. The static fields
 * are null until Awake has run, so other code must not read them earlier.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimPlayerCards
{
    /// <summary>
    /// BepInDependency on Jotunn makes BepInEx load Jotunn before this plugin. NotEnforced with
    /// VersionStrictness.None tells Jotunn not to reject peers that lack this mod or run another
    /// version, so players without it can still join.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, which lets UnpatchSelf in OnDestroy remove only
        /// the patches registered under this id.
        /// </summary>
        public const string Guid = "Pelvotix.ValheimPlayerCards";
        public const string Name = "ValheimPlayerCards";
        public const string Version = "0.2.1";

        /// <summary>
        /// Set at the start of Awake, so code that runs during or after Awake can use them.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Evaluated once, when the type is first used. A Null graphics device type means the
        /// process renders nothing, as on a dedicated server, and Awake then skips the console
        /// command.
        /// </summary>
        internal static readonly bool IsHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        // 1 - Server
        internal static ConfigEntry<bool> ServerEnabled;
        internal static ConfigEntry<string> DataDirectory;
        /// <summary>
        /// BepInEx clamps values bound with an AcceptableValueRange, so a value edited to 5000 in
        /// the config file is read back as 2048.
        /// </summary>
        internal static ConfigEntry<int> MaxUploadKB;
        internal static ConfigEntry<int> ServerMinIntervalSeconds;
        internal static ConfigEntry<string> HiddenPlayers;
        // 2 - Web
        internal static ConfigEntry<bool> WebEnabled;
        internal static ConfigEntry<string> WebHost;
        internal static ConfigEntry<int> WebPort;
        internal static ConfigEntry<string> AllowOrigin;
        internal static ConfigEntry<string> PageLanguage;
        internal static ConfigEntry<string> PageTitle;
        internal static ConfigEntry<string> CustomPageDirectory;
        // 3 - Card
        internal static ConfigEntry<bool> ShowPlayTime;
        internal static ConfigEntry<bool> ShowEquipment;
        internal static ConfigEntry<bool> ShowItemIcons;
        internal static ConfigEntry<bool> ShowSkills;
        internal static ConfigEntry<bool> ShowStats;
        /// <summary>
        /// Holds the raw comma-separated text exactly as bound; the order of names is the order the
        /// stats are shown.
        /// </summary>
        internal static ConfigEntry<string> StatList;
        // 4 - Client
        internal static ConfigEntry<bool> ClientEnabled;
        internal static ConfigEntry<bool> ShareSkills;
        internal static ConfigEntry<bool> ShareStats;
        internal static ConfigEntry<int> MinIntervalSeconds;
        /// <summary>
        /// Width and Height are the final portrait size. With Supersampling 2, the defaults mean a
        /// render of 1024 by 1536 before scaling down to 512 by 768.
        /// </summary>
        internal static ConfigEntry<int> Width;
        internal static ConfigEntry<int> Height;
        internal static ConfigEntry<int> Supersampling;
        internal static ConfigEntry<int> TargetKB;
        internal static ConfigEntry<bool> SaveLocalCopy;
        // 5 - Look
        internal static ConfigEntry<float> Yaw;
        internal static ConfigEntry<float> Pitch;
        internal static ConfigEntry<float> Ambient;
        internal static ConfigEntry<float> KeyLight;
        internal static ConfigEntry<float> RimLight;

        /// <summary>
        /// Only the default for StatList. An existing config file keeps its saved value, so
        /// changing this constant affects new installs only.
        /// </summary>
        internal const string DefaultStats = "Deaths,EnemyKills,BossKills,PlayerKills,Builds,Crafts,TreeChops,MineHits,FishCaught,CreatureTamed,FoodEaten,PortalsUsed,DistanceTraveled,DistanceSail,ArrowsShot,Jumps";

        /// <summary>
        /// Kept so OnDestroy can undo the patches. It stays null if Awake stops before creating it,
        /// hence the null-conditional call.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Binding comes before patching so that any patched game method that fires right away
        /// finds every config field already set.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config.Bind loads the saved value if the key exists in the section. Otherwise it
            // writes the default, and the description becomes the comment in the config file.
            ServerEnabled = Config.Bind("1 - Server", "Enabled", true,
                "Accept player cards (portrait, equipment, skills, stats) from players. Only used when this game instance is the server.");
            DataDirectory = Config.Bind("1 - Server", "DataDirectory", "",
                "Where cards are stored. Empty = BepInEx/config/ValheimPlayerCards/<world name>. A relative path starts from the Valheim folder.");
            MaxUploadKB = Config.Bind("1 - Server", "MaxUploadKB", 700,
                new ConfigDescription("Largest upload accepted (portrait, item icons and data).", new AcceptableValueRange<int>(64, 2048)));
            ServerMinIntervalSeconds = Config.Bind("1 - Server", "MinIntervalSeconds", 20,
                new ConfigDescription("Minimum time between two uploads from the same player.", new AcceptableValueRange<int>(5, 3600)));
            HiddenPlayers = Config.Bind("1 - Server", "HiddenPlayers", "",
                "Comma-separated player names that never appear on the page or in the API.");

            WebEnabled = Config.Bind("2 - Web", "Enabled", true,
                "Serve the player cards page and the JSON API. Only on the server.");
            WebHost = Config.Bind("2 - Web", "Host", "*",
                "Address to listen on. * = all addresses, 127.0.0.1 = only this machine (for a reverse proxy on the same host).");
            WebPort = Config.Bind("2 - Web", "Port", 3010,
                new ConfigDescription("TCP port of the web page and API.", new AcceptableValueRange<int>(1, 65535)));
            AllowOrigin = Config.Bind("2 - Web", "AllowOrigin", "*",
                "Value of the Access-Control-Allow-Origin header, so other websites can read the API. * = any site, empty = only this page.");
            PageLanguage = Config.Bind("2 - Web", "Language", "auto",
                "Language of the page: auto (from the visitor's browser) or a language code: en, de, fr, es, pt, ru, pl, it.");
            PageTitle = Config.Bind("2 - Web", "Title", "",
                "Title shown on the page. Empty = the server name.");
            CustomPageDirectory = Config.Bind("2 - Web", "CustomPageDirectory", "",
                "Folder with your own index.html, app.js, lang.js or style.css; files found there replace the built-in ones.");

            ShowPlayTime = Config.Bind("3 - Card", "ShowPlayTime", true,
                "Online now, time played, sessions, first and last seen. Tracked by the server.");
            ShowEquipment = Config.Bind("3 - Card", "ShowEquipment", true,
                "List of the equipped items.");
            ShowItemIcons = Config.Bind("3 - Card", "ShowItemIcons", true,
                "Game icons next to the equipped items.");
            ShowSkills = Config.Bind("3 - Card", "ShowSkills", true,
                "Skill levels.");
            ShowStats = Config.Bind("3 - Card", "ShowStats", true,
                "Character statistics from the game (deaths, kills, builds...). They count all worlds the character has played.");
            StatList = Config.Bind("3 - Card", "StatList", DefaultStats,
                "Statistics shown, in this order. Names are Valheim's PlayerStatType values.");

            ClientEnabled = Config.Bind("4 - Client", "Enabled", true,
                "Render your character and send your card to servers that have ValheimPlayerCards.");
            ShareSkills = Config.Bind("4 - Client", "ShareSkills", true, "Send your skill levels with the card.");
            ShareStats = Config.Bind("4 - Client", "ShareStats", true, "Send your character statistics with the card.");
            MinIntervalSeconds = Config.Bind("4 - Client", "MinIntervalSeconds", 30,
                new ConfigDescription("Minimum time between two cards. The server can ask for a longer wait.", new AcceptableValueRange<int>(10, 3600)));
            Width = Config.Bind("4 - Client", "Width", 512,
                new ConfigDescription("Portrait width in pixels.", new AcceptableValueRange<int>(128, 1024)));
            Height = Config.Bind("4 - Client", "Height", 768,
                new ConfigDescription("Portrait height in pixels.", new AcceptableValueRange<int>(128, 1536)));
            Supersampling = Config.Bind("4 - Client", "Supersampling", 2,
                new ConfigDescription("Render at this many times the size and scale down, for smoother edges.", new AcceptableValueRange<int>(1, 3)));
            TargetKB = Config.Bind("4 - Client", "TargetKB", 300,
                new ConfigDescription("If the portrait PNG is larger, it is scaled down until it fits.", new AcceptableValueRange<int>(32, 1024)));
            SaveLocalCopy = Config.Bind("4 - Client", "SaveLocalCopy", true,
                "Also save the last portrait as BepInEx/ValheimPlayerCards/last-portrait.png on your PC.");

            // Yaw is added on top of the turn the idle stance already gives the body. Per the
            // description, -5 leaves roughly a 3/4 view rather than a straight front view.
            Yaw = Config.Bind("5 - Look", "Yaw", -5f,
                new ConfigDescription("Character rotation in degrees. The idle stance already turns the body about 35 degrees, so around -5 gives a 3/4 view.", new AcceptableValueRange<float>(-180f, 180f)));
            Pitch = Config.Bind("5 - Look", "Pitch", 0f,
                new ConfigDescription("Forward tilt in degrees.", new AcceptableValueRange<float>(-30f, 30f)));
            Ambient = Config.Bind("5 - Look", "Ambient", 0.5f,
                new ConfigDescription("Ambient light (0 = black, 1 = white).", new AcceptableValueRange<float>(0f, 1.5f)));
            KeyLight = Config.Bind("5 - Look", "KeyLight", 0.6f,
                new ConfigDescription("Light from the upper front side.", new AcceptableValueRange<float>(0f, 3f)));
            RimLight = Config.Bind("5 - Look", "RimLight", 0.5f,
                new ConfigDescription("Light from behind that outlines the character.", new AcceptableValueRange<float>(0f, 3f)));

            _harmony = new Harmony(Guid);
            // Applies every Harmony patch class declared in this assembly. Patches defined
            // elsewhere are not touched.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            // A headless instance skips registering CardCommand, so the command exists only on
            // instances with a graphics device.
            if (!IsHeadless)
            {
                CommandManager.Instance.AddConsoleCommand(new CardCommand());
            }
            Log.LogInfo($"{Name} {Version} loaded.");
        }

        /// <summary>
        /// Called by Unity once per frame on both clients and servers. ClientSide.Tick always runs
        /// before PlayerStore.Tick within the same frame.
        /// </summary>
        private void Update()
        {
            ClientSide.Tick();
            PlayerStore.Tick();
        }

        private void OnDestroy()
        {
            // ServerSide is stopped before the patches are removed, so any server work is shut
            // down while the patched methods are still in place.
            ServerSide.Stop();
            _harmony?.UnpatchSelf();
        }
    }
}
