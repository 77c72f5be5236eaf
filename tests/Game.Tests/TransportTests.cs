// Issue 9, the browser transport: the job over WebSocket against the stand-in server, and the rule of
// BrowserCommunicationHandler's parsing of one WebSocket message into frames; and the TCP transport's
// reading of a frame whose length and body arrive in pieces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameServer;
using UnityEngine;
using Xunit;

public class TransportTests
{
    /// <summary>
    /// These binding flags also reach private and static members, and every reflection lookup in
    /// these tests uses them.
    /// </summary>
    const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    [Fact]
    public void BrowserLogsInAndMovesOverWebSocketAndLosesTheConnection()
    {
        using Harness game = new Harness(RuntimePlatform.WebGLPlayer, server: new Server());
        game.login();
        // On WebGLPlayer the browser handler must start instead of the default one, and the server
        // must see the connection as a websocket.
        Assert.True(game.logged("BrowserCommunicationHandler start.") && !game.logged("DefaultCommunicationHandler start."));
        Assert.Contains(game.server.Printed(), l => l.StartsWith("connect ") && l.EndsWith(" websocket"));
        game.until(() => game.dump("World/Board").Contains("Player(Clone)"));
        Vector3 start = GameConsole.find("World/Board/Player(Clone)").transform.position;
        // Holds the right arrow for 0.4 s, and one more frame lets the command reach the server;
        // the player must then have moved more than half a unit.
        game.run("key RightArrow 0.4");
        game.frames(1);
        Assert.Contains(game.server.Received(), c => c.type == Proto.DIRECTION_CHANGE && c.body[1] == Proto.RIGHT);
        Assert.True(Vector3.Distance(start, GameConsole.find("World/Board/Player(Clone)").transform.position) > 0.5f);
        // Stopping the server must bring back the main menu with the connection lost label.
        game.server.Stop();
        game.until(() => game.dump("Canvas/MainMenu").Contains("StateLabel: connection lost, please check your internet service."));
    }

    [Fact]
    public void OneMessageIsSplitIntoItsFramesAndALengthThatDoesNotFitDrops()
    {
        // Built without Harness: Start is called by reflection, a WebSocketHandler goes into the
        // private field, and both static callbacks are replaced so frames and drops are recorded
        // in lists.
        BrowserCommunicationHandler browser = new GameObject("Browser").AddComponent<BrowserCommunicationHandler>();
        typeof(AbstractCommunicationHandler).GetMethod("Start", ANY).Invoke(browser, null);
        typeof(BrowserCommunicationHandler).GetField("webSocket", ANY).SetValue(browser, new WebSocketHandler());
        var commands = new List<string>();
        var drops = new List<Constants.DisconnectReason>();
        typeof(AbstractCommunicationHandler).GetField("onServerCommandReceived", ANY).SetValue(null,
            (AbstractCommunicationHandler.serverCommandReceived) ((bytes, length) => commands.Add(BitConverter.ToString(bytes, 0, length))));
        typeof(AbstractCommunicationHandler).GetField("onConnectionDropped", ANY).SetValue(null,
            (AbstractCommunicationHandler.connectionDropped) drops.Add);
        // Each message is read from position 0, as a new WebSocket message would be, and
        // readCurrentCommandLength splits it into frames.
        Action<byte[]> read = message =>
        {
            typeof(AbstractCommunicationHandler).GetField("currentCommandPosition", ANY).SetValue(browser, 0);
            typeof(BrowserCommunicationHandler).GetMethod("readCurrentCommandLength", ANY).Invoke(browser, new object[] { message });
        };

        // OBJECT_ACTIVATE 7, then ROOM_OVERTIME, then USER_QUIT 5: three frames in one message
        read(new byte[] { 3, 0, 13, 7, 0, 1, 0, 8, 5, 0, 5, 5, 0, 0, 0 });
        // Each frame is two length bytes, low byte first, then that many body bytes, and the
        // callback gets only the body: 3,0 gives 0D-07-00, 1,0 gives 08, and 5,0 gives the last
        // five bytes.
        Assert.Equal(new[] { "0D-07-00", "08", "05-05-00-00-00" }, commands);
        Assert.Empty(drops);

        // a length of 9 with only 8 body bytes left in a 10-byte message
        read(new byte[] { 9, 0, 13, 7, 0, 1, 0, 8, 0, 0 });
        // A length that does not fit drops the connection with DROPPED and delivers nothing from
        // that message, so the count stays 3.
        Assert.Equal(3, commands.Count);
        Assert.Equal(new[] { Constants.DisconnectReason.DROPPED }, drops);
    }

    [Fact]
    public void TcpReadsAFrameWhoseLengthAndBodyArriveInPieces()
    {
        // A loopback listener on a free port gives a real socket pair: client goes to the handler,
        // and server writes the pieces.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        DefaultCommunicationHandler tcp = new GameObject("Tcp").AddComponent<DefaultCommunicationHandler>();
        typeof(AbstractCommunicationHandler).GetMethod("Start", ANY).Invoke(tcp, null);
        var client = new System.Net.Sockets.TcpClient();
        client.Connect(System.Net.IPAddress.Loopback, ((System.Net.IPEndPoint) listener.LocalEndpoint).Port);
        using var server = listener.AcceptTcpClient();
        listener.Stop();
        typeof(DefaultCommunicationHandler).GetField("tcpClient", ANY).SetValue(tcp, client);
        var commands = new List<string>();
        typeof(AbstractCommunicationHandler).GetField("onServerCommandReceived", ANY).SetValue(null,
            (AbstractCommunicationHandler.serverCommandReceived) ((bytes, length) => commands.Add(BitConverter.ToString(bytes, 0, length))));
        // The first read is started by hand into the handler's own two-byte length buffer, with
        // its readCurrentCommandLength as the callback, and every later read goes on from there.
        var lengthBytes = (byte[]) typeof(AbstractCommunicationHandler).GetField("currentCommandLengthBytes", ANY).GetValue(tcp);
        client.GetStream().BeginRead(lengthBytes, 0, 2, (AsyncCallback) Delegate.CreateDelegate(typeof(AsyncCallback), tcp, "readCurrentCommandLength"), null);

        // OBJECT_ACTIVATE 7, then ROOM_OVERTIME, in reads that split the first length and body
        foreach (byte[] piece in new[] { new byte[] { 3 }, new byte[] { 0, 13 }, new byte[] { 7, 0, 1 }, new byte[] { 0, 8 } })
        {
            // Each piece is written separately with a 100 ms pause, so the length 3,0 and the body
            // 13,7,0 each arrive split across reads, and the second length 1,0 straddles two
            // pieces.
            server.GetStream().Write(piece, 0, piece.Length);
            System.Threading.Thread.Sleep(100);
        }
        for (int wait = 0; wait < 50 && commands.Count < 2; wait++) { System.Threading.Thread.Sleep(100); } // the reads end on pool threads
        // Both frames must arrive whole and in order despite the splits.
        Assert.Equal(new[] { "0D-07-00", "08" }, commands);
    }
}
