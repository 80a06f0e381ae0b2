/*
 * Tests the plugin's version handshake over real connections. Client hosts started as separate
 * processes join this world's server, and raw ZRpc peers send their own version strings. Server
 * lines are captured from the console and counted.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace RavenwoodRestorations.Tests;

public class VersionCheckTests : WorldTest
{
    [Fact]
    public void ClientWithThePluginPassesTheCheckAndCanJoinAgainAfterLeaving()
    {
        string server = World.Capture(_ =>
        {
            // Two joins in a row check that a client that has left is let in again.
            for (int join = 0; join < 2; join++)
            {
                using var client = new HostProcess("--connect", $"127.0.0.1:{World.Port}", "--seconds", "4");
                Assert.True(client.WaitFor("Host stopped"), client.Output);
                Assert.Contains("Received same version from server!", client.Output);
                Assert.Contains("Connected to server", client.Output);
                // Waits until the server has dropped the peer, so the next join starts from no
                // peers.
                Assert.True(World.StepUntil(() => ZNet.instance.GetPeers().Count == 0));
            }
        });
        // Splitting on a phrase gives one more part than it has occurrences, so two joins give
        // three parts and a count of 2.
        Assert.Equal(2, server.Split("Version check, local: 1.0.2,  remote: 1.0.2").Length - 1);
        Assert.Equal(2, server.Split(") to validated list").Length - 1);
        Assert.Equal(2, server.Split(") connected").Length - 1);
        Assert.Equal(2, server.Split(") disconnected, removing from validated list").Length - 1);
        Assert.Empty(RpcHandlers.ValidatedPeers);
    }

    [Fact]
    public void PeersWithoutTheVersionOrWithAnotherAreRefused()
    {
        string server = World.Capture(_ =>
        {
            using var bare = new HostProcess("--connect", $"127.0.0.1:{World.Port}", "--no-plugins");
            Assert.True(bare.WaitFor("Connection failed panel"), bare.Output);
            Assert.Contains("Connection failed panel (font 18-72): Incompatible version", bare.Output);
            Assert.DoesNotContain("Connected to server", bare.Output);
        });
        Assert.Contains("never sent version or couldn't due to previous disconnect, disconnecting", server);

        // A bare ZRpc that sends version 1.0.1 must be sent the ErrorVersion status; peer.Update
        // is pumped in the loop to read it.
        var peer = new ZRpc(new ZSocket(new TcpClient("127.0.0.1", World.Port)));
        int error = 0;
        peer.Register<int>("Error", (_, status) => error = status);
        peer.Invoke("RavenwoodRestorations_VersionCheck", World.Strings("1.0.1"));
        Assert.True(World.StepUntil(() => { peer.Update(); return error != 0; }));
        Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, error);
        peer.m_socket.Close();

        // Here this process is the server end and sends 1.0.1 to a real client, which must show
        // the installed and needed versions.
        ZRpc toClient = World.ServeOneClient(out HostProcess client);
        using HostProcess _ = client;
        toClient.Invoke("RavenwoodRestorations_VersionCheck", World.Strings("1.0.1"));
        toClient.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
        Assert.True(client.WaitFor("Connection failed panel"), client.Output);
        Assert.Contains("Connection failed panel (font 15-25): Incompatible version\nRavenwoodRestorations Installed: 1.0.2\n Needed: 1.0.1",
            client.Output);
        // ConnectionError is a static in this process, so it is emptied for the tests that follow.
        RavenwoodRestorationsPlugin.ConnectionError = "";
    }
}
