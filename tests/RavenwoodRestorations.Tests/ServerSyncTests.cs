/*
 * Starts real host processes with the mod to check config syncing between a client, a server and a
 * second client. It checks that server values override the local ones only while connected, and
 * how the lock, the admin list and the lock's off switch change who may edit synced entries. It
 * also checks the handshake that refuses outdated peers, and the raw ConfigSync package format for
 * custom values. Each test leaves the server in a finally block, so the plugin entries return to
 * their local values for the next test.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BepInEx.Configuration;
using ServerSync;
using Xunit;

namespace RavenwoodRestorations.Tests;

public class ServerSyncTests : WorldTest
{
    /// <summary>
    /// An entry counts as read-only when its single ConfigurationManagerAttributes tag has ReadOnly
    /// set to true. A null ReadOnly counts as not read-only.
    /// </summary>
    private static bool ReadOnly(ConfigEntryBase entry) =>
        entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().ReadOnly == true;

    /// <summary>
    /// Starts a dedicated server with the given config text on a free port and waits for "World
    /// started". If startup fails, the assertion message carries the server's output.
    /// </summary>
    private static HostProcess Server(out int port, string settings = null)
    {
        port = World.FreePort();
        var server = new HostProcess(settings, new[] { "--server", port.ToString() });
        Assert.True(server.WaitFor("World started"), server.Output);
        return server;
    }

    [Fact]
    public void ServerValuesAreLiveOnTheClientUntilItLeaves()
    {
        using HostProcess server = Server(out int port, "[2 - Collector]\nFill Time (Minutes) = 10\n");
        int changes = 0;
        void Count(object sender, System.EventArgs e) => changes++;
        RavenwoodRestorationsPlugin.CollectorFillTime.SettingChanged += Count;
        try
        {
            World.Join(port);
            Assert.True(World.StepUntil(() => RavenwoodRestorationsPlugin.CollectorFillTime.Value == 10f));
            // SettingChanged fires exactly once when the server value arrives, so joining does not
            // raise extra change events.
            Assert.Equal(1, changes);
            // The server value is not written back to the client's file, which still holds the
            // local 333.
            Assert.Contains("Fill Time (Minutes) = 333", File.ReadAllText(RavenwoodRestorationsPlugin.CollectorFillTime.ConfigFile.ConfigFilePath));

            // Editing the server's file while the client is connected reaches the client live.
            File.WriteAllText(server.ConfigFile, File.ReadAllText(server.ConfigFile).Replace("= 10", "= 20"));
            Assert.True(World.StepUntil(() => RavenwoodRestorationsPlugin.CollectorFillTime.Value == 20f));
        }
        finally
        {
            World.Leave();
            RavenwoodRestorationsPlugin.CollectorFillTime.SettingChanged -= Count;
        }
        // After leaving, the local file value comes back.
        Assert.Equal(333f, RavenwoodRestorationsPlugin.CollectorFillTime.Value);
    }

    [Fact]
    public void TheLockLetsOnlyAdminsChangeSyncedEntriesUntilItIsOff()
    {
        using HostProcess server = Server(out int port, "[2 - Collector]\nFill Time (Minutes) = 100\n");
        // A second client connects so that changes pushed through the server can be seen in its
        // output.
        using var other = new HostProcess("--connect", $"127.0.0.1:{port}");
        ConfigEntry<int> yield = RavenwoodRestorationsPlugin.CollectorYield;
        string clientFile = yield.ConfigFile.ConfigFilePath;
        try
        {
            World.Join(port);
            yield.Value = 7;
            // A non-admin's assignment while the lock is on does not take effect: the server's 10
            // stays, and the entry is marked read-only.
            Assert.Equal(10, yield.Value);
            Assert.True(ReadOnly(yield));
            World.Leave();
            // The blocked local assignment is kept and applied once the client leaves.
            Assert.Equal(7, yield.Value);
            yield.Value = 10;

            // Listing the loopback address as admin lifts the read-only mark, and an assignment is
            // passed on to the other client.
            File.WriteAllText(Path.Combine(server.GameDir, "adminlist.txt"), "127.0.0.1\n");
            World.Join(port);
            Assert.False(ReadOnly(yield));
            yield.Value = 7;
            Assert.True(other.WaitFor("Items Per Basket = 7"), other.Output);
            World.Leave();

            File.Delete(Path.Combine(server.GameDir, "adminlist.txt"));
            // With the lock off, the admin list no longer matters. A plain edit of the client's
            // file is passed on to the other client without the "locked" message.
            File.WriteAllText(server.ConfigFile, File.ReadAllText(server.ConfigFile).Replace("Lock Configuration = On", "Lock Configuration = Off"));
            World.Join(port);
            Assert.False(ReadOnly(yield));
            string log = World.Capture(_ =>
            {
                File.WriteAllText(clientFile, File.ReadAllText(clientFile).Replace("Items Per Basket = 10", "Items Per Basket = 8"));
                Assert.True(other.WaitFor("Items Per Basket = 8"), other.Output);
            });
            Assert.DoesNotContain("is locked by the server", log);
            // Unlocking does not let the client's local value replace the server's fill time.
            Assert.Equal(100f, RavenwoodRestorationsPlugin.CollectorFillTime.Value);
        }
        finally
        {
            World.Leave();
        }
        // The file edit made while connected survives leaving as the local value. The file is then
        // reset to 10 and reloaded.
        Assert.Equal(8, yield.Value);
        File.WriteAllText(clientFile, File.ReadAllText(clientFile).Replace("Items Per Basket = 8", "Items Per Basket = 10"));
        Assert.True(World.StepUntil(() => yield.Value == 10));
    }

    [Fact]
    public void PeersOlderThanTheMinimumVersionAreRefused()
    {
        // Each version is tried as a raw peer against the test world acting as server. 1.0.1 must
        // get ErrorVersion and 1.0.2 must be accepted, so 1.0.2 is the lowest version allowed.
        foreach ((string version, bool refused) in new[] { ("1.0.1", true), ("1.0.2", false) })
        {
            var peer = new ZRpc(new ZSocket(new TcpClient("127.0.0.1", World.Port)));
            int error = 0;
            bool accepted = false;
            peer.Register<int>("Error", (_, status) => error = status);
            peer.Register<ZPackage>("PeerInfo", (_, _) => accepted = true);
            peer.Invoke("RavenwoodRestorations_VersionCheck", World.Strings("1.0.2"));
            // The second check sends the peer's version twice, then PeerInfo with ID 42 follows as
            // a normal handshake would.
            peer.Invoke("Renberex.RavenwoodRestorations VersionCheck", World.Strings(version, version));
            var info = new ZPackage();
            info.Write(42L);
            info.Write("peer");
            peer.Invoke("PeerInfo", info);
            // Keeps pumping the peer's RPCs until either the Error or the PeerInfo reply arrives.
            Assert.True(World.StepUntil(() => { peer.Update(); return error != 0 || accepted; }));
            Assert.Equal(refused, error == (int)ZNet.ConnectionStatus.ErrorVersion);
            peer.m_socket.Close();
        }

        // Reverses the roles: the world serves one client process and tells it that 1.0.3 is
        // needed. The client must show the failure panel naming both versions.
        ZRpc toClient = World.ServeOneClient(out HostProcess client);
        using HostProcess _ = client;
        toClient.Invoke("RavenwoodRestorations_VersionCheck", World.Strings("1.0.2"));
        toClient.Invoke("Renberex.RavenwoodRestorations VersionCheck", World.Strings("1.0.3", "1.0.3"));
        toClient.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        Assert.True(client.WaitFor("Connection failed panel"), client.Output);
        Assert.Contains("RavenwoodRestorations Installed: 1.0.2\n Needed: 1.0.3", client.Output);
    }

    [Fact]
    public void CustomValuesTakeTheServersValueAndLocalAssignmentsWaitForLeaving()
    {
        // A separate ConfigSync named "CustomTest" uses its own RPC name, "CustomTest ConfigSync",
        // so a fake server can drive it directly.
        var configSync = new ConfigSync("CustomTest");
        var custom = new CustomSyncedValue<int>(configSync, "answer", 1);
        var entry = configSync.AddConfigEntry(new ConfigFile(Path.Combine(World.GameDir, "custom.cfg"), false)
            .Bind("2 - Collector", "Display Item Count", 30));
        var fakeServer = new TcpListener(IPAddress.Loopback, 0);
        fakeServer.Start();
        ZNet.instance.Connect("127.0.0.1", ((IPEndPoint)fakeServer.LocalEndpoint).Port);
        var toClient = new ZRpc(new ZSocket(fakeServer.AcceptTcpClient()));
        try
        {
            var values = new ZPackage();
            // Package layout: a leading false flag, then the count of config entries followed by
            // section, key and value strings for each, then the count of custom values followed by
            // name and value strings for each. Values travel as strings, so "42" and "12" are
            // parsed into ints.
            values.Write(false);
            values.Write(1);
            foreach (string s in new[] { "2 - Collector", "Display Item Count", "12" }) values.Write(s);
            values.Write(1);
            values.Write("answer");
            values.Write("42");
            toClient.Invoke("CustomTest ConfigSync", values);
            Assert.True(World.StepUntil(() => custom.Value == 42));
            Assert.Equal(12, entry.Value);

            custom.AssignLocalValue(5);
            entry.AssignLocalValue(25);
            // Local assignments made while connected are held back, so the server values 42 and 12
            // stay in effect.
            Assert.Equal(42, custom.Value);
            Assert.Equal(12, entry.Value);
        }
        finally
        {
            World.Leave();
            fakeServer.Stop();
        }
        // Leaving applies the held local values. After that, assignments take effect at once.
        Assert.Equal(5, custom.Value);
        Assert.Equal(25, entry.Value);
        custom.AssignLocalValue(6);
        entry.AssignLocalValue(30);
        Assert.Equal(6, custom.Value);
        Assert.Equal(30, entry.Value);
    }
}
