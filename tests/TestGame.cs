/*
 * Hosts the mod in-process for tests. Each TestGame makes a fresh temporary folder the current
 * directory, captures console output as the log, and creates the plug-in as BepInEx would. On
 * StartServer it serves a world on a free loopback port. RunUntil pumps engine frames until a
 * condition holds, and Api reads the JSON the player store has published. RawPeer connects to that
 * port and writes the length-prefixed frames a game client would, including chunked card uploads.
 * Plug-in config, console output and the current directory are process-wide, so tests in the
 * assembly run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using ValheimPlayerCards;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The mod as the game runs it, in a fresh game folder: the plug-in created as BepInEx does,
    /// then, when asked, a world served on a free port. The log is captured.
    /// </summary>
    internal sealed class TestGame : IDisposable
    {
        /// <summary>
        /// The working directory and console writer are kept so Dispose can restore them for the
        /// next test.
        /// </summary>
        private readonly string _oldDir = Environment.CurrentDirectory;
        private readonly TextWriter _oldOut = System.Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private readonly GameObject _bepinex = new GameObject("BepInEx_Manager");
        private GameObject _net;
        /// <summary>
        /// A GUID makes the folder unique per instance, so leftover files from one test never reach
        /// another.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "vpc-" + Guid.NewGuid().ToString("N"));
        public int Port;

        public TestGame()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
            // TextWriter.Synchronized makes the shared writer thread-safe. Log reads the
            // StringWriter beneath it.
            System.Console.SetOut(TextWriter.Synchronized(_log));
            _bepinex.AddComponent<Plugin>();
            // The web page starts disabled. A test that needs it turns it on, with its host and
            // port, before StartServer.
            Plugin.WebEnabled.Value = false;
            // ZNetScene is created only once and is never destroyed in Dispose, so later instances
            // reuse it.
            if (ZNetScene.instance == null) new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        }

        public string Log => _log.ToString();

        public void StartServer()
        {
            Port = FreePort();
            ZNet.SetServer(true, "Test server", new World("Test World"));
            ZNet.SetServerHost("", Port);
            _net = new GameObject("_NetworkRoot");
            _net.AddComponent<ZNet>();
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so the server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Runs frames until the condition holds.</summary>
        public void RunUntil(Func<bool> done, double seconds = 15)
        {
            // The condition is checked before each frame, so one already true returns without
            // running any frame.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                // On timeout the assertion fails with the whole captured log attached.
                Assert.True(DateTime.UtcNow < end, "timed out; log:\n" + Log);
                Engine.RunFrame();
                Thread.Sleep(10);
            }
        }

        /// <summary>An API file as the page serves it, empty until the store has built it.</summary>
        public string Api(string path) =>
            PlayerStore.Current != null && PlayerStore.Current.Json.TryGetValue(path, out byte[] json) ? Encoding.UTF8.GetString(json) : "";

        public void Dispose()
        {
            // The network object is destroyed first. A frame is run after each destroy so it takes
            // effect before the plug-in goes and the folder is deleted.
            if (_net != null) UnityEngine.Object.Destroy(_net);
            Engine.RunFrame();
            UnityEngine.Object.Destroy(_bepinex);
            Engine.RunFrame();
            // The local player is a static field. Clearing it keeps a character from one test out
            // of the next.
            Player.m_localPlayer = null;
            System.Console.SetOut(_oldOut);
            Environment.CurrentDirectory = _oldDir;
            Directory.Delete(Dir, true);
        }

        /// <summary>The local character, from the player prefab.</summary>
        public static Player Character(string name)
        {
            // Instantiates the registered Player prefab and makes it the local player, which the
            // host's own card is built from.
            var player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
            player.m_playerName = name;
            Player.m_localPlayer = player;
            return player;
        }

        /// <summary>An item with an icon of its own.</summary>
        public static ItemDrop.ItemData Item(string prefab, ItemDrop.ItemData.ItemType slot) => new ItemDrop.ItemData
        {
            m_dropPrefab = new GameObject(prefab),
            m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_" + prefab, m_itemType = slot,
                m_icons = new[] { Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f)) },
            },
        };

        /// <summary>
        /// Encodes a blank texture of the given size, giving real PNG bytes with a readable header.
        /// </summary>
        public static byte[] Png(int width, int height)
        {
            var tex = new Texture2D(width, height);
            return tex.EncodeToPNG();
        }
    }

    /// <summary>A game client's side of a link, speaking the network's frames directly.</summary>
    internal sealed class RawPeer : IDisposable
    {
        private readonly TcpClient _tcp = new TcpClient();

        public RawPeer(TestGame game, string playerName)
        {
            _tcp.Connect(IPAddress.Loopback, game.Port);
            // The first frame on every link is PeerInfo with the player name.
            Call("PeerInfo", w => w.Write(playerName));
        }

        public bool HasData => _tcp.Available > 0;

        public void Call(string method, Action<BinaryWriter> write)
        {
            // A frame is a four-byte body length in machine byte order, then the body. The body is
            // the method name as a length-prefixed UTF-8 string followed by the raw package bytes,
            // which run to the end of the body.
            var pkg = new MemoryStream();
            using (var w = new BinaryWriter(pkg, Encoding.UTF8, true)) write(w);
            var body = new MemoryStream();
            using (var w = new BinaryWriter(body, Encoding.UTF8, true)) { w.Write(method); w.Write(pkg.ToArray()); }
            _tcp.GetStream().Write(BitConverter.GetBytes((int)body.Length).Concat(body.ToArray()).ToArray());
        }

        /// <summary>One call sent by the other side: its name, and a reader on its package.</summary>
        public (string Method, BinaryReader Package) Receive()
        {
            var length = new byte[4];
            // ReadExactly blocks until the full length prefix, and then the full body, have
            // arrived.
            _tcp.GetStream().ReadExactly(length);
            var body = new byte[BitConverter.ToInt32(length)];
            _tcp.GetStream().ReadExactly(body);
            var r = new BinaryReader(new MemoryStream(body));
            // The reader is left positioned just after the method name, at the start of the
            // package.
            return (r.ReadString(), r);
        }

        /// <summary>An upload in chunks, as the client sends it.</summary>
        public void Upload(int id, byte[] bytes, params int[] order)
        {
            // Without an order, every chunk is sent in sequence. A given order lets tests repeat
            // or skip chunks. Each chunk repeats version, id, its index, the chunk count and the
            // total length, then the part with its length. For example, chunk 2 of a 130000-byte
            // upload starts at byte 120000 and holds the last 10000 bytes.
            int chunks = Protocol.ChunkCount(bytes.Length);
            foreach (int i in order.Length > 0 ? order : Enumerable.Range(0, chunks).ToArray())
                Call(Protocol.RpcUpload, w =>
                {
                    w.Write(Protocol.Version); w.Write(id); w.Write(i); w.Write(chunks); w.Write(bytes.Length);
                    byte[] part = bytes.Skip(i * Protocol.ChunkSize).Take(Protocol.ChunkSize).ToArray();
                    w.Write(part.Length); w.Write(part);
                });
        }

        public void Dispose() => _tcp.Close();
    }
}
