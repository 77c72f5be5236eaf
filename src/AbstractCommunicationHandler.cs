/*
 * Shared base for the connection to the game server. It answers connect and disconnect requests
 * from the menu and purchase handlers, passes encoded client commands to the transport, and raises
 * static events for connection state and for each received command. A subclass supplies the
 * transport through connectInternal, disconnectInternal and writeDataInternal, and fills the
 * inherited length and command buffers before calling fireServerCommandReceived. connect clears
 * that read state, drives connectInternal until it sets connectEnded, then enables the behaviour
 * on success or disconnects with SERVER_UNAVAILABLE. Every disconnect path ends in
 * onConnectionDropped, so listeners can reset on any drop.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using UnityEngine;

public abstract class AbstractCommunicationHandler : MonoBehaviour
{
    /// <summary>
    /// Each frame on the wire starts with a 2-byte command length, and a received command may hold
    /// at most 8192 bytes; the 256-byte size is used for the send buffer of client commands.
    /// </summary>
    protected const int commandLengthByteArraySize = 2;
    protected const int commandByteArraySize = 8192;
    protected const int clientCommandByteArraySize = 256;
    public string host = "game-server.example";
    protected const int port = 8888;

    protected int currentCommandPosition;
    /// <summary>
    /// Shared receive buffers: subclasses read into them, and listeners of onServerCommandReceived
    /// get this same array with currentCommandLength, so its contents change as soon as the next
    /// command is read.
    /// </summary>
    protected byte[] currentCommandBytes;
    protected int currentCommandLength;
    protected byte[] currentCommandLengthBytes;

    /// <summary>
    /// Both flags are set by the subclass's connectInternal; connect waits on connectEnded and only
    /// then reads connected.
    /// </summary>
    protected bool connected;
    protected bool connectEnded;

    public delegate void connectionInitiated();
    public static event connectionInitiated onConnectionInitiated;

    public delegate void connectionEstablished();
    public static event connectionEstablished onConnectionEstablished;

    public delegate void connectionDropped(Constants.DisconnectReason reason);
    public static event connectionDropped onConnectionDropped;

    public delegate void connectionException(string message, string stackTrace);
    public static event connectionException onConnectionException;

    public delegate void serverCommandReceived(byte[] commandData, int commandLength);
    public static event serverCommandReceived onServerCommandReceived;

    private void Start()
    {
        ClientCommandEncodeHandler.onCommandWrote += writeData;
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
        MainMenuHandler.onConnect += connect;
        InAppPurchaseHandler.onConnect += connect;
        UIHandler.onDisconnect += disconnect;
        GameMenuHandler.onDisconnect += disconnect;
        currentCommandBytes = new byte[commandByteArraySize];
        currentCommandLengthBytes = new byte[commandLengthByteArraySize];
        // Subclass Update methods poll the transport, so they stay off until connect succeeds;
        // disconnect turns them off again.
        enabled = false;
    }

    protected void fireConnectionDropped()
    {
        disconnect(Constants.DisconnectReason.DROPPED);
    }

    protected void fireConnectionException(string message, string stackTrace)
    {
        onConnectionException(message, stackTrace);
    }

    protected void fireServerCommandReceived()
    {
        onServerCommandReceived(currentCommandBytes, currentCommandLength);
    }

    protected abstract IEnumerator connectInternal();

    protected abstract void disconnectInternal();

    protected abstract void writeDataInternal(byte[] data);

    private IEnumerator connect()
    {
        currentCommandPosition = 0;
        currentCommandLength = 0;
        // Clearing here keeps bytes from an earlier session out of the first command of the new
        // one.
        Array.Clear(currentCommandBytes, 0, commandByteArraySize);
        Array.Clear(currentCommandLengthBytes, 0, commandLengthByteArraySize);
        connectEnded = false;
        onConnectionInitiated();
        // Each pass runs connectInternal as a nested coroutine, and the loop repeats it until
        // connectEnded is set.
        while (!connectEnded)
        {
            yield return connectInternal();
        }
        if (connected)
        {
            enabled = true;
            Debug.Log("connected to server");
            onConnectionEstablished();
        }
        else
        {
            disconnect(Constants.DisconnectReason.SERVER_UNAVAILABLE);
            Debug.Log("server unavailable");
        }
    }

    private void disconnect(Constants.DisconnectReason reason)
    {
        // This also runs after a failed connect, so disconnectInternal has to cope with a
        // transport that never connected.
        disconnectInternal();
        connected = false;
        enabled = false;
        Debug.Log("disconnected from server; reason=" + reason);
        onConnectionDropped(reason);
    }

    private void writeData(byte[] data)
    {
        // Commands written while disconnected are discarded, not queued.
        if (connected)
        {
            writeDataInternal(data);
        }
    }

    private void handleServerCommand(Constants.ServerCommandType type, object data)
    {
        // The server can end the session itself: an outdated client or a purchase in progress
        // closes the connection with a matching reason.
        switch (type)
        {
            case Constants.ServerCommandType.USER_OLDER_VERSION:
                disconnect(Constants.DisconnectReason.OLDER_VERSION);
                break;
            case Constants.ServerCommandType.PURCHASE_PROCESS:
                disconnect(Constants.DisconnectReason.PURCHASE_PROCESS);
                break;
        }
    }
}
