// Stand-in for Valheim's network: a server listens on 127.0.0.1 at the port it is given, a client
// connects there; each link carries RPC calls by name with a package, and the client's player
// name. Links are read each frame on the main thread, and a closed link disconnects its peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        byte[] bytes = m_reader.ReadBytes(length);
        if (length < 0 || bytes.Length != length) throw new EndOfStreamException("package ends inside an array");
        return bytes;
    }

    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>One link: calls go out as a length, the method name and the package.</summary>
public sealed class ZRpc
{
    private readonly TcpClient m_socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly MemoryStream m_received = new MemoryStream();
    internal bool m_closed;

    internal ZRpc(TcpClient socket)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
    }

    /// <summary>
    /// T can only be ZPackage, since the cast fails for any other type; the game's ZRpc reads typed
    /// parameters out of the package instead.
    /// </summary>
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, pkg) => f(rpc, (T)(object)pkg);

    public void Invoke(string method, params object[] parameters)
    {
        if (m_closed) return;
        var body = new MemoryStream();
        using (var w = new BinaryWriter(body))
        {
            w.Write(method);
            // Only a leading ZPackage argument is sent, and every other parameter is dropped; the
            // game's ZRpc serializes all of its arguments.
            w.Write((parameters.FirstOrDefault() as ZPackage)?.GetArray() ?? new byte[0]);
            w.Flush();
            byte[] frame = BitConverter.GetBytes((int)body.Length).Concat(body.ToArray()).ToArray();
            try { m_socket.GetStream().Write(frame, 0, frame.Length); }
            catch (Exception) { m_closed = true; }
        }
    }

    /// <summary>Reads what has arrived and runs each whole call in it.</summary>
    internal void Update()
    {
        try
        {
            Socket s = m_socket.Client;
            if (s.Poll(0, SelectMode.SelectRead) && s.Available == 0) m_closed = true;
            var chunk = new byte[65536];
            while (s.Available > 0)
            {
                int n = s.Receive(chunk);
                m_received.Write(chunk, 0, n);
            }
        }
        catch (Exception) { m_closed = true; }

        byte[] data = m_received.ToArray();
        int pos = 0;
        while (data.Length - pos >= 4 && data.Length - pos - 4 >= BitConverter.ToInt32(data, pos))
        {
            int length = BitConverter.ToInt32(data, pos);
            using (var r = new BinaryReader(new MemoryStream(data, pos + 4, length)))
            {
                string method = r.ReadString();
                var pkg = new ZPackage(r.ReadBytes(length));
                pos += 4 + length;
                if (!m_functions.TryGetValue(method, out var f)) continue;
                try { f(this, pkg); }
                catch (Exception e) { System.Console.Error.WriteLine($"RPC {method} failed: {e}"); }
            }
        }
        m_received.SetLength(0);
        m_received.Write(data, pos, data.Length - pos);
    }

    internal void Close()
    {
        m_closed = true;
        m_socket.Close();
    }
}

public sealed class ZNetPeer
{
    private static long s_nextUid = 1;
    public readonly ZRpc m_rpc;
    public readonly long m_uid = s_nextUid++;
    public string m_playerName = "";

    internal ZNetPeer(ZRpc rpc) => m_rpc = rpc;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World { get; private set; }
    public static string m_ServerName = "";
    private static bool s_isServer;
    private static string s_host = "";
    private static int s_port;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private TcpListener m_listener;

    /// <summary>Set before the world starts: whether this instance is the server, and its world.</summary>
    public static void SetServer(bool server, string serverName, World world)
    {
        s_isServer = server;
        m_ServerName = serverName;
        World = world;
    }

    /// <summary>The port a server listens on, or the address a client connects to.</summary>
    public static void SetServerHost(string host, int port)
    {
        s_host = host;
        s_port = port;
    }

    public bool IsServer() => s_isServer;
    public List<ZNetPeer> GetPeers() => m_peers.ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (s_isServer)
        {
            // The server uses a plain loopback TCP listener instead of the game's own network
            // transports, so only clients on the same machine can connect.
            m_listener = new TcpListener(IPAddress.Loopback, s_port);
            m_listener.Start();
            System.Console.Out.WriteLine($"Server of {World?.m_name} listening on 127.0.0.1:{s_port}");
            return;
        }
        var socket = new TcpClient();
        try { socket.Connect(s_host, s_port); }
        catch (SocketException e)
        {
            System.Console.Out.WriteLine($"Cannot connect to {s_host}:{s_port}: {e.Message}");
            return;
        }
        System.Console.Out.WriteLine($"Connected to {s_host}:{s_port}");
        OnNewConnection(new ZNetPeer(new ZRpc(socket)));
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending())
            OnNewConnection(new ZNetPeer(new ZRpc(m_listener.AcceptTcpClient())));
        foreach (ZNetPeer peer in m_peers.ToList())
        {
            peer.m_rpc.Update();
            if (peer.m_rpc.m_closed && m_peers.Contains(peer)) Disconnect(peer);
        }
    }

    /// <summary>A new link: the client tells the server its player's name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (s_isServer) return;
        var info = new ZPackage();
        info.Write(Game.instance?.GetPlayerProfile()?.GetName() ?? "");
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_playerName = pkg.ReadString();
        System.Console.Out.WriteLine($"Player {peer.m_playerName} connected");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_rpc.Close();
        System.Console.Out.WriteLine(s_isServer ? $"Player {peer.m_playerName} disconnected" : "Disconnected from the server");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.Close();
        m_peers.Clear();
        m_listener?.Stop();
        if (instance == this) instance = null;
    }
}
