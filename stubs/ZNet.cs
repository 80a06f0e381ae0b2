// Stand-in for the game's network: ZNet with its peers and connection status, ZRpc calls carried in ZPackages over a
// TCP socket, and routed calls between peers (ZRoutedRpc). Receives run in the engine's step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;
    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ZPackage ReadPackage() => new(m_reader.ReadBytes(m_reader.ReadInt32()));

    internal void WriteArgs(object[] args)
    {
        foreach (object arg in args)
            GetType().GetMethod(nameof(Write), new[] { arg.GetType() })!.Invoke(this, new[] { arg });
    }

    /// <summary>Calls the handler with the first argument, then the rest read from here by the handler's parameter types.</summary>
    internal void Call(Delegate f, object first) => f.DynamicInvoke(f.Method.GetParameters().Skip(1).Select(p => p.ParameterType)
        .Select(t => t == typeof(int) ? ReadInt() : t == typeof(long) ? ReadLong() : t == typeof(bool) ? ReadBool()
            : t == typeof(ZPackage) ? ReadPackage() : (object)ReadString()).Prepend(first).ToArray());
}

/// <summary>A TCP connection carrying length-prefixed packages.</summary>
public class ZSocket
{
    private readonly TcpClient m_client;
    private readonly List<byte> m_received = new();

    public ZSocket(TcpClient client) => m_client = client;

    public string GetHostName() => (m_client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "closed";

    public bool IsConnected() => m_client.Connected && !(m_client.Client.Poll(0, SelectMode.SelectRead) && m_client.Available == 0);

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try { m_client.GetStream().Write(BitConverter.GetBytes(data.Length).Concat(data).ToArray()); }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
    }

    public ZPackage Recv()
    {
        while (m_client.Connected && m_client.Available > 0)
        {
            var buffer = new byte[m_client.Available];
            m_received.AddRange(buffer.Take(m_client.GetStream().Read(buffer)));
        }
        if (m_received.Count < 4) return null;
        int length = BitConverter.ToInt32(m_received.Take(4).ToArray());
        if (m_received.Count < 4 + length) return null;
        var pkg = new ZPackage(m_received.Skip(4).Take(length).ToArray());
        m_received.RemoveRange(0, 4 + length);
        return pkg;
    }

    public void Close() => m_client.Close();
}

public class ZRpc
{
    public readonly ZSocket m_socket;
    private readonly Dictionary<int, Delegate> m_functions = new();

    public ZRpc(ZSocket socket) => m_socket = socket;

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        pkg.WriteArgs(parameters);
        m_socket.Send(pkg);
    }

    /// <summary>Handles the calls received so far; a call to a method not registered here is dropped.</summary>
    public void Update()
    {
        while (m_socket.Recv() is { } pkg)
            if (m_functions.TryGetValue(pkg.ReadInt(), out Delegate f)) pkg.Call(f, this);
    }
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc;
    public readonly ZSocket m_socket;
    public long m_uid;
    public string m_playerName = "";

    public ZNetPeer(ZSocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public static ZNet instance;
    private static readonly long s_uid = DateTime.UtcNow.Ticks ^ Environment.ProcessId;
    private static ConnectionStatus m_connectionStatus;
    private static readonly DateTime s_worldStart = new(2030, 1, 1);
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new();
    private TcpListener m_listener;

    public static long GetUID() => s_uid;
    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public bool IsServer() => m_isServer;
    public DateTime GetTime() => s_worldStart.AddSeconds(Time.time);
    public double GetTimeSeconds() => Time.time;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();

    /// <summary>The server's admins: the host names listed in adminlist.txt in its game folder.</summary>
    public bool IsAdmin(string hostName)
    {
        string admins = Path.Combine(BepInEx.Paths.GameRootPath, "adminlist.txt");
        return File.Exists(admins) && File.ReadAllLines(admins).Any(l => l.Trim() == hostName);
    }

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
        Engine.Stepped += Update;
    }

    private void OnDestroy()
    {
        Engine.Stepped -= Update;
        foreach (ZNetPeer peer in m_peers.ToList()) Disconnect(peer);
        m_listener?.Stop();
    }

    public void StartServer(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
    }

    public void Connect(string host, int port)
    {
        m_isServer = false;
        m_connectionStatus = ConnectionStatus.Connecting;
        var client = new TcpClient();
        try { client.Connect(host, port); }
        catch (SocketException)
        {
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            FejdStartup.instance?.ShowConnectError();
            return;
        }
        OnNewConnection(new ZNetPeer(new ZSocket(client)));
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending()) OnNewConnection(new ZNetPeer(new ZSocket(m_listener.AcceptTcpClient())));
        foreach (ZNetPeer peer in m_peers.ToList())
        {
            peer.m_rpc.Update();
            if (m_peers.Contains(peer) && !peer.m_socket.IsConnected()) Disconnect(peer);
        }
    }

    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", ZRoutedRpc.instance.RPC_RoutedRPC);
        if (!m_isServer) SendPeerInfo(peer.m_rpc);
    }

    private static void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(Environment.UserName);
        rpc.Invoke("PeerInfo", pkg);
    }

    /// <summary>The server answers a client's PeerInfo with its own; the client is then in the world.</summary>
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        // The package carries only the sender's id and user name, and no version or password check
        // is made, unlike the game's PeerInfo handshake, which also exchanges the version and
        // password and refuses a mismatch.
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        if (m_isServer)
        {
            SendPeerInfo(rpc);
            Console.WriteLine($"Player {peer.m_playerName} ({rpc.m_socket.GetHostName()}) connected");
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connected;
            Console.WriteLine("Connected to server");
        }
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Console.WriteLine($"Got connection error: {m_connectionStatus}");
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer != null) Disconnect(peer);
        FejdStartup.instance?.ShowConnectError();
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        if (!m_isServer && m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        Console.WriteLine($"Disconnected peer {peer.m_uid}");
    }
}

/// <summary>Calls routed to a peer by its id, through the server.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> m_functions = new();

    public long GetServerPeerID() => ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(ZNet.GetUID());
        pkg.Write(targetPeerID);
        pkg.Write(methodName);
        pkg.WriteArgs(parameters);
        pkg.SetPos(0);
        Route(pkg);
    }

    internal void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg) => Route(pkg);

    private void Route(ZPackage pkg)
    {
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        string method = pkg.ReadString();
        if (target == ZNet.GetUID() || target == Everybody)
        {
            if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
                Console.WriteLine($"Routed RPC {method} has no handler here, dropped");
            else
                pkg.Call(f, sender);
        }
        if (target == ZNet.GetUID()) return;
        pkg.SetPos(0);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => target == Everybody ? p.m_uid != sender : p.m_uid == target || !ZNet.instance.IsServer()))
            peer.m_rpc.Invoke("RoutedRPC", pkg);
    }
}
