/*
 * Runs the client side of card sharing. Tick runs once per second: it reads the local player's
 * visible gear and appearance into a text signature. When a changed signature has held still and
 * the cooldown has passed, Tick starts a coroutine that renders a portrait, builds a card with
 * items, skills, stats and the icons the server lacks, and sends it. On a remote server,
 * RegisterPeer sends a hello and OnReady stores the limits and known icon keys from the reply; on
 * a host the card is saved directly. All state is static, _busy keeps captures from overlapping,
 * and Reset clears connection and player state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimPlayerCards
{
    /// <summary>
    /// The client takes a fresh portrait shortly after characters spawn, when
    /// the equipment came out of the save, and resends one whenever the
    /// character's visible equipment changes while playing.
    /// </summary>
    internal static class ClientSide
    {
        /// <summary>
        /// Counted from the moment Tick first sees a new local Player object, not from connecting.
        /// </summary>
        private const float FirstDelay = 8f;     // both the player and the equipment have come from the save by now
        /// <summary>
        /// A different signature restarts this wait, so a run of quick gear swaps sends only the
        /// final look.
        /// </summary>
        private const float Debounce = 3f;       // a change is sent once it has held still for this long

        // The server says in its welcome how much it stores and how often it accepts.
        private static ZNetPeer _serverPeer;
        /// <summary>
        /// Set only at the end of a successful OnReady; on a remote client CanSend requires it.
        /// </summary>
        private static bool _serverReady;
        private static int _serverMaxBytes;
        private static int _serverMinInterval;
        private static int _serverMaxSide;

        /// <summary>
        /// The Player object Tick last saw; a different instance restarts the first delay and
        /// forgets both signatures.
        /// </summary>
        private static Player _player;
        private static float _playerSeenAt;
        /// <summary>
        /// Signature of the last rendered card; null makes the next check count as a change, which
        /// ForceNext, Reset, OnReady and a player change rely on.
        /// </summary>
        private static string _sentSignature;
        /// <summary>
        /// The latest differing signature and the time it first appeared; the debounce is measured
        /// from _pendingSince.
        /// </summary>
        private static string _pendingSignature;
        private static float _pendingSince;
        /// <summary>
        /// Time.time before which Tick does nothing, normally one second ahead and 60 seconds after
        /// a failed equipment read.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// True while CaptureAndSend runs, so Tick cannot start a second capture; cleared in its
        /// finally block.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Set by ForceNext to skip the debounce and cooldown once; the first delay and the death
        /// and teleport checks still apply.
        /// </summary>
        private static bool _forced;

        /// <summary>
        /// Accessors for Humanoid's non-public equipment fields, built once when the class is first
        /// used; Equipped labels the two hidden hand fields backRight and backLeft.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            Field("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
            Field("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItem =
            Field("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem =
            Field("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetItem =
            Field("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderItem =
            Field("m_shoulderItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem =
            Field("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketItem =
            Field("m_trinketItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem =
            Field("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
            Field("m_hiddenRightItem");
        /// <summary>
        /// Hair and beard are stored as strings, so they get their own accessor type.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, string> BeardItem =
            AccessTools.FieldRefAccess<Humanoid, string>("m_beardItem");
        private static readonly AccessTools.FieldRef<Humanoid, string> HairItem =
            AccessTools.FieldRefAccess<Humanoid, string>("m_hairItem");

        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> Field(string name)
        {
            return AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>(name);
        }

        /// <summary>
        /// Called with the server connection and skipped on a headless instance. OnReady is
        /// registered before the hello is invoked, so the reply has a handler when it arrives.
        /// Readiness stays false until that reply comes.
        /// </summary>
        public static void RegisterPeer(ZNetPeer peer)
        {
            if (Plugin.IsHeadless) return;

            _serverPeer = peer;
            _serverReady = false;
            peer.m_rpc.Register<ZPackage>(Protocol.RpcReady, OnReady);

            ZPackage hello = new ZPackage();
            hello.Write(Protocol.Version);
            peer.m_rpc.Invoke(Protocol.RpcHello, hello);
        }

        /// <summary>
        /// Forgets the server and player so the next connection and character start over; the
        /// stored limits and known icons stay until the next OnReady overwrites them.
        /// </summary>
        public static void Reset()
        {
            _serverPeer = null;
            _serverReady = false;
            _player = null;
            _sentSignature = null;
            _pendingSignature = null;
        }

        /// <summary>
        /// Handles the server's welcome and ignores replies from any other connection or with a
        /// different protocol version. Fields are read in order: max bytes, min interval, max side,
        /// icon count, then icon keys, with the count capped at Protocol.MaxKnownIcons. A package
        /// that throws while reading is logged and leaves _serverReady unchanged.
        /// </summary>
        private static void OnReady(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                if (_serverPeer == null || rpc != _serverPeer.m_rpc) return;
                if (pkg.ReadInt() != Protocol.Version) return;

                _serverMaxBytes = pkg.ReadInt();
                _serverMinInterval = pkg.ReadInt();
                _serverMaxSide = pkg.ReadInt();
                ServerIcons.Clear();
                int icons = Math.Min(pkg.ReadInt(), Protocol.MaxKnownIcons);
                for (int i = 0; i < icons; i++) ServerIcons.Add(pkg.ReadString());
                _serverReady = true;
                _sentSignature = null;   // make sure a card exists after (re)connecting

                Plugin.Log.LogInfo(string.Format("Server accepts player cards (up to {0} KB, one every {1} s).",
                    _serverMaxBytes / 1024, _serverMinInterval));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bad answer from server: " + e.Message);
            }
        }

        /// <summary>
        /// On a host, sending needs only an active PlayerStore; a remote client needs a completed
        /// welcome and a live RPC.
        /// </summary>
        private static bool CanSend()
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return PlayerStore.Active;
            return _serverReady && _serverPeer != null && _serverPeer.m_rpc != null;
        }

        /// <summary>
        /// Seconds between captures: the larger of the local minimum and the server's interval plus
        /// two seconds of margin. Example: server 10 and local 5 give max(5, 12) = 12.
        /// </summary>
        private static int Cooldown()
        {
            int serverWants = ZNet.instance != null && ZNet.instance.IsServer()
                ? Plugin.ServerMinIntervalSeconds.Value : _serverMinInterval;
            return Math.Max(Plugin.MinIntervalSeconds.Value, serverWants + 2);
        }

        /// <summary>
        /// Byte budget for the portrait. It is the server's upload limit less 128 KB for the rest
        /// of the card, never below 32 KB and never above TargetKB. Example: a 512 KB server and
        /// 256 KB target give min(256, max(32, 384)) = 256 KB; a 100 KB server limit drops to the
        /// 32 KB floor.
        /// </summary>
        private static int ByteLimit()
        {
            int serverWants = ZNet.instance != null && ZNet.instance.IsServer()
                ? Plugin.MaxUploadKB.Value * 1024 : _serverMaxBytes;
            return Math.Min(Plugin.TargetKB.Value * 1024, Math.Max(32 * 1024, serverWants - 128 * 1024));
        }

        /// <summary>Send the next check even if the equipment still looks the same.</summary>
        public static void ForceNext()
        {
            _forced = true;
            // Clearing the sent signature makes the next Tick see a change even when nothing was
            // re-equipped.
            _sentSignature = null;
        }

        /// <summary>
        /// Called every frame, but does real work at most once per second. The player-change reset
        /// must come before the first-delay test. The sent-signature comparison must come before
        /// the debounce, so an unchanged look never waits and never sends.
        /// </summary>
        public static void Tick()
        {
            if (Plugin.IsHeadless || !Plugin.ClientEnabled.Value || _busy) return;

            float now = Time.time;
            if (now < _nextCheck) return;
            _nextCheck = now + 1f;

            Player player = Player.m_localPlayer;
            if (player == null || !CanSend()) return;

            if (player != _player)
            {
                _player = player;
                _playerSeenAt = now;
                _sentSignature = null;
                _pendingSignature = null;
            }
            if (now - _playerSeenAt < FirstDelay) return;   // equipment and model object not there yet
            if (player.IsDead() || player.IsTeleporting()) return;

            string signature;
            // A failed read backs off for a minute instead of logging every second.
            try { signature = Signature(player); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Cannot read equipment: " + e.Message);
                _nextCheck = now + 60f;
                return;
            }
            if (signature == _sentSignature) return;

            // Only a signature different from the pending one restarts the debounce clock; a
            // repeat of the pending value keeps its original time.
            if (signature != _pendingSignature)
            {
                _pendingSignature = signature;
                _pendingSince = now;
            }
            if (!_forced && now - _pendingSince < Debounce) return;   // still changing
            if (!_forced && now - _lastCapture < Cooldown()) return;  // the server does not accept more often
            _forced = false;

            // Set before starting the coroutine so the following Ticks return at once until it
            // finishes.
            _busy = true;
            // Set when capture starts, so the cooldown counts from here rather than from the send.
            _lastCapture = now;
            Plugin.Instance.StartCoroutine(CaptureAndSend(player, signature));
        }

        /// <summary>Everything that is worth a new portrait: the visible gear of the known slots
        /// and both weapon sets. Adding another ItemData slot means adding it here.</summary>
        private static string Signature(Player p)
        {
            StringBuilder sb = new StringBuilder();
            // Each non-hand slot adds an entry of the form helmet=name:quality:variant; and an
            // empty slot adds helmet=;.
            foreach (var e in Equipped(p))
            {
                if (e.Item1 == "right" || e.Item1 == "left" || e.Item1 == "backRight" || e.Item1 == "backLeft")
                    continue;   // handled via the weapon lines below
                sb.Append(e.Item1).Append('=').Append(ItemKey(e.Item2)).Append(';');
            }
            List<string> weapons = new List<string> {
                ItemKey(RightItem(p)), ItemKey(LeftItem(p)),
                ItemKey(HiddenRightItem(p)), ItemKey(HiddenLeftItem(p)) };
            weapons.Sort(StringComparer.Ordinal);   // the active set must not flip an unchanged signature
            sb.Append("weapons=").Append(string.Join(",", weapons)).Append(';');
            sb.Append("hair=").Append(HairItem(p)).Append(";beard=").Append(BeardItem(p)).Append(';');
            // Model index and colors are added only when the player has a network object.
            ZDO zdo = p.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
            {
                sb.Append("model=").Append(zdo.GetInt(ZDOVars.s_modelIndex, 0)).Append(';');
                sb.Append("skin=").Append(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one)).Append(';');
                sb.Append("haircolor=").Append(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one)).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Identifies an item by drop prefab name, falling back to the shared name, plus quality
        /// and variant, as name:3:0; an empty slot gives an empty string.
        /// </summary>
        private static string ItemKey(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name;
            return string.Format("{0}:{1}:{2}", name, item.m_quality, item.m_variant);
        }

        /// <summary>
        /// Ten slots in a fixed order, with null for empty ones. Signature, BuildPayload and
        /// AddIcons all walk this list, so a slot added here reaches all three, though Signature
        /// skips the four hand names.
        /// </summary>
        private static IEnumerable<(string, ItemDrop.ItemData)> Equipped(Player p)
        {
            yield return ("helmet", HelmetItem(p));
            yield return ("chest", ChestItem(p));
            yield return ("legs", LegItem(p));
            yield return ("cape", ShoulderItem(p));
            yield return ("utility", UtilityItem(p));
            yield return ("trinket", TrinketItem(p));
            yield return ("right", RightItem(p));
            yield return ("left", LeftItem(p));
            yield return ("backRight", HiddenRightItem(p));
            yield return ("backLeft", HiddenLeftItem(p));
        }

        /// <summary>
        /// Rendering spans several frames; the image side is the server's value if it sent a
        /// positive one, else Protocol.MaxImageSide.
        /// </summary>
        private static IEnumerator CaptureAndSend(Player player, string sig)
        {
            try
            {
                byte[] png = null;
                yield return PortraitRenderer.Render(player, ByteLimit(),
                    _serverMaxSide > 0 ? _serverMaxSide : Protocol.MaxImageSide, r => png = r);
                // Recorded even when rendering returned nothing or the checks below stop the send,
                // so the same look is not tried again until it changes or ForceNext runs.
                _sentSignature = sig;
                // Frames have passed since Tick, so the player and the connection are checked
                // again.
                if (png == null || player == null || player != Player.m_localPlayer || !CanSend()) yield break;

                CardPayload payload = BuildPayload(player, png);
                AddIcons(player, payload);
                byte[] bytes = Protocol.Serialize(payload);

                if (Plugin.SaveLocalCopy.Value) SaveLocal(png);

                Send(player, bytes);
                // Icons sent here are remembered so later cards skip them until the next welcome
                // replaces the set.
                foreach (IconInfo icon in payload.Icons) ServerIcons.Add(icon.Key);
                Plugin.Log.LogInfo(string.Format(
                    "Card sent ({0} KB: portrait {1} KB, {2} items, {3} skills, {4} stats, {5} icons).",
                    bytes.Length / 1024, png.Length / 1024,
                    payload.Items.Count, payload.Skills.Count, payload.Stats.Count, payload.Icons.Count));
            }
            finally
            {
                // Runs on normal completion, early exit and exceptions alike, so Tick is not left
                // blocked.
                _busy = false;
            }
        }

        /// <summary>
        /// Reads equipment and appearance again at build time, after rendering, rather than reusing
        /// what the signature saw.
        /// </summary>
        private static CardPayload BuildPayload(Player p, byte[] png)
        {
            CardPayload payload = new CardPayload
            {
                Png = png,
                Hair = HairItem(p) ?? "",
                Beard = BeardItem(p) ?? ""
            };
            foreach (var e in Equipped(p))
            {
                ItemDrop.ItemData item = e.Item2;
                if (item == null) continue;
                // The shared name is a localization token: it is kept raw in Token and translated
                // into Name when Localization exists.
                string token = item.m_shared?.m_name ?? "";
                payload.Items.Add(new ItemInfo
                {
                    Slot = e.Item1,
                    Prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                    Name = Localization.instance != null ? Localization.instance.Localize(token) : token,
                    Token = token,
                    Quality = item.m_quality,
                    Variant = item.m_variant
                });
            }
            ZDO zdo = p.GetComponent<ZNetView>()?.GetZDO();
            if (zdo != null)
            {
                payload.Model = zdo.GetInt(ZDOVars.s_modelIndex, 0);
                Vector3 skin = zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one);
                Vector3 hairColor = zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one);
                payload.SkinColor = new[] { skin.x, skin.y, skin.z };
                payload.HairColor = new[] { hairColor.x, hairColor.y, hairColor.z };
            }

            if (Plugin.ShareSkills.Value)
            {
                foreach (Skills.Skill skill in p.GetSkills().GetSkillList())
                {
                    if (skill?.m_info == null) continue;
                    string skillId = skill.m_info.m_skill.ToString();
                    // The display name comes from the $skill_ key of the lowercased skill id; a
                    // result starting with '[' falls back to the raw id.
                    string localized = Localization.instance != null
                        ? Localization.instance.Localize("$skill_" + skillId.ToLowerInvariant()) : skillId;
                    payload.Skills.Add(new SkillInfo
                    {
                        Id = skillId,
                        Name = localized.StartsWith("[") ? skillId : localized,
                        Level = skill.m_level
                    });
                }
            }

            // Stats come from the first entry of the profile's stats array. Zero values and the
            // map and biome counts are skipped, and the list stops at Protocol.MaxStats.
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (Plugin.ShareStats.Value && profile?.m_playerStats != null
                && profile.m_playerStats.Length > 0 && profile.m_playerStats[0] != null)
            {
                foreach (KeyValuePair<PlayerStatType, float> kv in profile.m_playerStats[0].m_stats)
                {
                    if (kv.Value == 0f) continue;
                    if (kv.Key == PlayerStatType.MapExplored) continue;
                    if (kv.Key == PlayerStatType.BiomesFound) continue;
                    payload.Stats.Add(new StatInfo { Id = kv.Key.ToString(), Value = kv.Value });
                    if (payload.Stats.Count >= Protocol.MaxStats) break;
                }
            }
            return payload;
        }

        /// <summary>Icons the server does not have yet, one per item type and quality.</summary>
        private static void AddIcons(Player p, CardPayload payload)
        {
            // Icons are keyed by prefab name and variant through PlayerStore.IconKey, and items
            // without a drop prefab get none. Keys the server reported or already queued are
            // skipped, and at most Protocol.MaxIcons are added. An icon over Protocol.MaxIconBytes
            // or one that fails to draw is left out without stopping the loop.
            foreach (var e in Equipped(p))
            {
                ItemDrop.ItemData item = e.Item2;
                if (item == null || item.m_dropPrefab == null) continue;
                if (payload.Icons.Count >= Protocol.MaxIcons) break;

                string key = PlayerStore.IconKey(item.m_dropPrefab.name, item.m_variant);
                if (ServerIcons.Contains(key)) continue;
                if (payload.Icons.Any(i => i.Key == key)) continue;

                try
                {
                    byte[] png = IconRenderer.Render(item.GetIcon());
                    if (png != null && png.Length <= Protocol.MaxIconBytes)
                        payload.Icons.Add(new IconInfo { Key = key, Png = png });
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Cannot draw the icon of " + item.m_dropPrefab.name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Masked to 30 bits so the start is non-negative and many increments fit before int
        /// overflow; each upload takes the next value, so all of its chunks share one id.
        /// </summary>
        private static int _uploadId = Environment.TickCount & 0x3FFFFFFF;

        /// <summary>
        /// On a host the whole card is saved under the player's name with no chunking. Otherwise
        /// each chunk carries version, upload id, index, count and total length ahead of its bytes.
        /// Example: a 150000-byte card in 65536-byte chunks is sent from offsets 0, 65536 and
        /// 131072, and the last chunk is 18928 bytes.
        /// </summary>
        private static void Send(Player player, byte[] bytes)
        {
            if (ZNet.instance.IsServer())
            {
                ServerSide.Save(player.GetPlayerName(), bytes);
                return;
            }
            int uploadId = _uploadId++;
            int chunks = Protocol.ChunkCount(bytes.Length);
            for (int i = 0; i < chunks; i++)
            {
                int offset = i * Protocol.ChunkSize;
                int len = Math.Min(Protocol.ChunkSize, bytes.Length - offset);
                byte[] part = new byte[len];
                Buffer.BlockCopy(bytes, offset, part, 0, len);

                ZPackage pkg = new ZPackage();
                pkg.Write(Protocol.Version);
                pkg.Write(uploadId);
                pkg.Write(i);
                pkg.Write(chunks);
                pkg.Write(bytes.Length);
                pkg.Write(part);
                _serverPeer.m_rpc.Invoke(Protocol.RpcUpload, pkg);
            }
        }

        /// <summary>
        /// Starts far in the past so the first capture is not held back by the cooldown.
        /// </summary>
        private static float _lastCapture = -10000f;
        /// <summary>
        /// Icon keys the server already holds, filled from the welcome and extended after each
        /// send.
        /// </summary>
        private static readonly HashSet<string> ServerIcons = new HashSet<string>();

        private static void SaveLocal(byte[] png)
        {
            try
            {
                // Each save overwrites the same file under the BepInEx root; a failure is only
                // logged.
                string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "ValheimPlayerCards");
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, "last-portrait.png"), png);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Cannot save local copy: " + e.Message); }
        }
    }
}
