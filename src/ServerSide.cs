/*
 * Runs the server side of player cards. Start opens the PlayerStore and, if enabled, the web page,
 * and RegisterPeer hooks a hello and an upload handler onto each peer. A hello with the matching
 * protocol version gets a ready reply carrying the upload limits and known icon names. Uploads
 * arrive as numbered chunks, reassembled per peer uid into a buffer sized by the declared total.
 * The finished payload goes to Save, which deserializes it, checks the PNG header size and hands
 * it to PlayerStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimPlayerCards
{
    /// <summary>
    /// Server half of the mod.
    /// </summary>
    internal static class ServerSide
    {
        /// <summary>
        /// Partial uploads keyed by peer uid. A peer has at most one, because chunk index 0
        /// replaces any earlier entry.
        /// </summary>
        private static readonly Dictionary<long, Upload> Uploads = new Dictionary<long, Upload>();
        /// <summary>
        /// Start time of the last accepted upload, keyed by sanitized player name rather than
        /// connection. OnPeerLeft does not clear it, so the interval limit still applies after a
        /// reconnect.
        /// </summary>
        private static readonly Dictionary<string, float> LastStart = new Dictionary<string, float>();
        private static WebServer _web;

        /// <summary>
        /// Config is in KB and is read on each use, e.g. 512 gives 524288 bytes.
        /// </summary>
        private static int MaxBytes => Plugin.MaxUploadKB.Value * 1024;

        // --- dedicated service -------------------------------------------------

        public static void Start()
        {
            // Returning here leaves PlayerStore inactive, so both RPC handlers ignore everything
            // they receive.
            if (!Plugin.ServerEnabled.Value)
            {
                return;
            }

            try
            {
                PlayerStore.Start();
            }
            catch (Exception e)
            {
                // A store that fails to open also keeps the web page from starting.
                Plugin.Log.LogError($"Cannot open the player cards folder: {e}");
                return;
            }

            if (Plugin.WebEnabled.Value)
            {
                _web = new WebServer();
                _web.Start(Plugin.WebHost.Value, Plugin.WebPort.Value);
            }
        }

        public static void Stop()
        {
            // Clearing LastStart means the upload interval starts afresh after a restart.
            _web?.Stop();
            _web = null;
            PlayerStore.Stop();
            Uploads.Clear();
            LastStart.Clear();
        }

        public static void RegisterPeer(ZNetPeer peer)
        {
            // Both handlers recover the peer from the rpc with FindPeer.
            peer.m_rpc.Register<ZPackage>(Protocol.RpcHello, OnHello);
            peer.m_rpc.Register<ZPackage>(Protocol.RpcUpload, OnUpload);
        }

        public static void OnPeerLeft(ZNetPeer peer)
        {
            if (peer == null)
            {
                return;
            }

            Uploads.Remove(peer.m_uid);
            PlayerStore.OnPeerLeft(peer);
        }

        internal static ZNetPeer FindPeer(ZRpc rpc)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return null;
            }

            // Linear scan by rpc object. Returns null when no peer matches, e.g. one that has
            // already left.
            return net.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
        }

        // --- protocol ----------------------------------------------------------

        private static void OnHello(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                if (!PlayerStore.Active)
                {
                    return;
                }

                int protocol = pkg.ReadInt();
                ZNetPeer peer = FindPeer(rpc);
                string who = peer != null && !string.IsNullOrEmpty(peer.m_playerName) ? peer.m_playerName : "a player";

                // A mismatched client gets only this log line and no ready reply.
                if (protocol != Protocol.Version)
                {
                    Plugin.Log.LogWarning($"{who} uses ValheimPlayerCards protocol {protocol}, this server uses {Protocol.Version}.");
                    return;
                }

                // Field order is version, max bytes, min interval, max image side, icon count,
                // then names. The client must read them in that order.
                var ready = new ZPackage();
                ready.Write(Protocol.Version);
                ready.Write(MaxBytes);
                ready.Write(Plugin.ServerMinIntervalSeconds.Value);
                ready.Write(Protocol.MaxImageSide);

                // Capped at MaxKnownIcons so the reply size stays bounded.
                List<string> icons = PlayerStore.KnownIcons.Take(Protocol.MaxKnownIcons).ToList();
                ready.Write(icons.Count);
                foreach (string name in icons)
                {
                    ready.Write(name);
                }

                rpc.Invoke(Protocol.RpcReady, ready);
                Plugin.Log.LogInfo($"{who} has ValheimPlayerCards.");
            }
            catch (Exception e)
            {
                // A short or malformed package throws while reading and ends up here.
                Plugin.Log.LogWarning("Bad hello: " + e.Message);
            }
        }

        /// <summary>
        /// Next is the chunk index expected next, Written is the number of bytes copied so far, and
        /// Started is when the upload began, for the 120-second limit.
        /// </summary>
        sealed class Upload
        {
            public int Id;
            public int Count;
            public int Next;
            public byte[] Buffer;
            public int Written;
            public float Started;
        }

        private static void OnUpload(ZRpc rpc, ZPackage pkg)
        {
            ZNetPeer peer = FindPeer(rpc);
            if (peer == null || !PlayerStore.Active)
            {
                return;
            }

            try
            {
                if (pkg.ReadInt() != Protocol.Version)
                {
                    return;
                }

                // Every chunk carries count and total, but only the values on index 0 are checked
                // and used.
                int id = pkg.ReadInt();
                int index = pkg.ReadInt();
                int count = pkg.ReadInt();
                int total = pkg.ReadInt();
                byte[] chunk = pkg.ReadByteArray();

                if (index == 0)
                {
                    // A new upload replaces an unfinished one from this peer.
                    Uploads.Remove(peer.m_uid);

                    if (string.IsNullOrEmpty(peer.m_playerName))
                    {
                        Plugin.Log.LogWarning("Card from a connection without a player name, ignored.");
                        return;
                    }

                    if (total <= 0 || total > MaxBytes)
                    {
                        // A modified client can declare any length; do not allocate for it.
                        Plugin.Log.LogWarning($"Card from {peer.m_playerName} is {total / 1024} KB, limit is {Plugin.MaxUploadKB.Value} KB. Ignored.");
                        return;
                    }

                    // Count must equal what ChunkCount derives from total, so the last-chunk test
                    // below matches the end of the buffer.
                    if (count != Protocol.ChunkCount(total))
                    {
                        return;
                    }

                    string safe = PlayerStore.SafeName(peer.m_playerName);
                    float now = Time.realtimeSinceStartup;
                    // With a 30-second interval, a start at 120 s after one at 100 s is 20 s apart
                    // and is rejected. A rejected start does not update LastStart.
                    if (LastStart.TryGetValue(safe, out float previous) && now - previous < Plugin.ServerMinIntervalSeconds.Value)
                    {
                        Plugin.Log.LogInfo($"Card from {peer.m_playerName} came too soon after the previous one, ignored.");
                        return;
                    }

                    // Recorded before any data is accepted, so an upload that later breaks still
                    // counts against the interval.
                    LastStart[safe] = now;
                    Uploads[peer.m_uid] = new Upload { Id = id, Count = count, Buffer = new byte[total], Started = now };
                }

                // A chunk with no started upload, or with a different id, is dropped without
                // disturbing the current upload.
                if (!Uploads.TryGetValue(peer.m_uid, out Upload up) || up.Id != id)
                {
                    return;
                }

                bool last = index == up.Count - 1;
                // Each chunk except the last must be exactly ChunkSize, and the last takes the
                // remainder. For example, with total 10000 and ChunkSize 4096, chunk 2 must carry
                // 1808 bytes.
                int expect = last ? up.Buffer.Length - up.Written : Protocol.ChunkSize;
                // An out-of-order or wrong-length chunk, or an upload older than 120 s, discards
                // the whole upload. The client must start again from index 0.
                if (index != up.Next || chunk.Length != expect || Time.realtimeSinceStartup - up.Started > 120f)
                {
                    Uploads.Remove(peer.m_uid);
                    Plugin.Log.LogWarning($"Card from {peer.m_playerName} arrived broken, ignored.");
                    return;
                }

                // The length checks above keep Written within the buffer.
                Buffer.BlockCopy(chunk, 0, up.Buffer, up.Written, chunk.Length);
                up.Written += chunk.Length;
                up.Next++;

                if (!last)
                {
                    return;
                }

                // The entry is removed before saving, since the buffer now holds exactly total
                // bytes.
                Uploads.Remove(peer.m_uid);
                Save(peer.m_playerName, up.Buffer);
            }
            catch (Exception e)
            {
                // Any read or copy failure discards the partial upload.
                Uploads.Remove(peer.m_uid);
                Plugin.Log.LogWarning($"Bad card from {peer.m_playerName}: {e.Message}");
            }
        }

        /// <summary>
        /// Checks one received card and writes it through.
        /// </summary>
        public static void Save(string playerName, byte[] payload)
        {
            // Save is public, so it repeats the Active check itself.
            if (!PlayerStore.Active)
            {
                return;
            }

            CardPayload card;
            try
            {
                card = Protocol.Deserialize(payload);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Card from {playerName} could not be read: {e.Message}");
                return;
            }

            // The PNG header is the only part of the image looked at.
            if (!Protocol.TryReadPngSize(card.Png, out int width, out int height) || width > Protocol.MaxImageSide || height > Protocol.MaxImageSide)
            {
                // Reached when the header is unreadable or either side exceeds MaxImageSide, the
                // same limit sent in the ready reply.
                Plugin.Log.LogWarning($"Portrait from {playerName} is not a valid PNG, ignored.");
                return;
            }

            // The width and height measured from the header go to the store along with the card.
            PlayerStore.SaveCard(playerName, card, width, height);
        }
    }
}
