/*
 * WebGL transport for the server connection, built on a WebSocket wrapper. Each frame, Update
 * takes every queued message and splits it into commands by their 2-byte length prefixes, copying
 * each into the shared command buffer and raising it before moving on. A socket error, a truncated
 * length, or a length that is negative, over 8192 or past the end of the message drops the
 * connection.
 */
using System;
using System.Collections;
using UnityEngine;

public class BrowserCommunicationHandler : AbstractCommunicationHandler
{
    private WebSocketHandler webSocket;

    private void Awake()
    {
        // On other platforms the behaviour starts disabled, so Unity never calls its Start and it
        // does not subscribe to connect requests; DefaultCommunicationHandler makes the inverse
        // choice.
        enabled = (Application.platform == RuntimePlatform.WebGLPlayer);
        if (enabled)
        {
            Debug.Log("BrowserCommunicationHandler start.");
        }
    }

    private void Update()
    {
        if (webSocket.error != null)
        {
            fireConnectionDropped();
        } else {
            byte[] data;
            // connected is checked again on each pass because a bad command inside a message
            // disconnects, and the remaining messages are then left unread.
            while (connected && (data = webSocket.Recv()) != null)
            {
                currentCommandPosition = 0;
                readCurrentCommandLength(data);
            }
        }
    }

    protected override IEnumerator connectInternal()
    {
        webSocket = new WebSocketHandler();
        yield return webSocket.Connect("ws://" + host + ":" + port);
        connectEnded = true;
        connected = (webSocket.error == null);
        if (!connected)
        {
            fireConnectionException(webSocket.error, null);
        }
    }

    protected override void disconnectInternal()
    {
        webSocket.Close();
    }

    protected override void writeDataInternal(byte[] data)
    {
        webSocket.Send(data);
    }

    private void readCurrentCommandLength(byte[] data)
    {
        if (data.Length - currentCommandPosition < commandLengthByteArraySize)
        {
            fireConnectionDropped();
            return;
        }
        currentCommandLength = BitConverter.ToInt16(data, currentCommandPosition);
        currentCommandPosition += commandLengthByteArraySize;
        if (currentCommandLength < 0 || currentCommandLength > commandByteArraySize || currentCommandLength > data.Length - currentCommandPosition)
        {
            fireConnectionDropped();
            return;
        }
        readCurrentCommand(data);
    }

    private void readCurrentCommand(byte[] data)
    {
        Array.Clear(currentCommandBytes, 0, commandByteArraySize);
        Buffer.BlockCopy(data, currentCommandPosition, currentCommandBytes, 0, currentCommandLength);
        currentCommandPosition += currentCommandLength;
        fireServerCommandReceived();
        // For example, an 8-byte message holding a 3-byte and a 1-byte command: the first ends at
        // position 5, the second's length is read at 5 and its byte ends at 8, where parsing
        // stops.
        if (currentCommandPosition < data.Length - 1)
        {
            readCurrentCommandLength(data);
        }
    }
}
