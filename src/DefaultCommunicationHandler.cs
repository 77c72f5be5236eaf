/*
 * TCP transport for every platform except WebGL. connectInternal starts an asynchronous connect
 * and waits frame by frame until endConnect reports the outcome; a socket error on IPv4 is retried
 * once over IPv6. Once connected, a chain of asynchronous reads alternates between the 2-byte
 * length and the command body, continuing short reads until each part is complete, then raising
 * the command. The read callbacks do not disconnect themselves: they set invalidCommandLength, and
 * Update drops the connection on its next frame, as it also does when the client is no longer
 * connected.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using UnityEngine;

public class DefaultCommunicationHandler : AbstractCommunicationHandler
{
    private TcpClient tcpClient;
    private bool ipv6;
    /// <summary>
    /// volatile because the asynchronous read callbacks set it while Update reads it.
    /// </summary>
    private volatile bool invalidCommandLength;

    private void Awake()
    {
        enabled = Application.platform != RuntimePlatform.WebGLPlayer;
        if (enabled)
        {
            Debug.Log("DefaultCommunicationHandler start.");
        }
    }

    private void Update()
    {
        if (!tcpClient.Connected || invalidCommandLength)
        {
            fireConnectionDropped();
        }
    }

    protected override IEnumerator connectInternal()
    {
        // Each connect attempt starts on IPv4 with the error flag cleared.
        ipv6 = false;
        invalidCommandLength = false;
        createTcpClientAndConnect();
        // endConnect, or a failure inside createTcpClientAndConnect, sets connectEnded; until then
        // this yields one frame at a time.
        while (!connectEnded) {
            yield return 0;
        }
    }

    protected override void disconnectInternal()
    {
        // The stream is taken only from a connected client, because GetStream throws on one that
        // is not.
        if (connected)
        {
            tcpClient.GetStream().Close();
        }
        tcpClient.Close();
        tcpClient = null;
    }

    protected override void writeDataInternal(byte[] data)
    {
        try
        {
            tcpClient.GetStream().Write(data, 0, data.Length);
            tcpClient.GetStream().Flush();
        }
        catch (Exception)
        {
            // A failed write drops the connection with reason DROPPED instead of throwing to the
            // caller.
            fireConnectionDropped();
        }
    }

    private void endConnect(IAsyncResult result)
    {
        try
        {
            tcpClient.EndConnect(result);
        }
        catch (Exception e)
        {
            Debug.Log(e);
            // Only the first SocketException is retried, now over IPv6; that retry ends in
            // endConnect again with ipv6 set, so a second failure is reported.
            if (e is SocketException && !ipv6)
            {
                ipv6 = true;
                createTcpClientAndConnect();
                return;
            } else {
                fireConnectionException(e.Message, e.StackTrace);
            }
        }
        // Reached both on success and after a reported failure; connected then takes the client's
        // actual state.
        ipv6 = false;
        connectEnded = true;
        connected = tcpClient.Connected;
        if (connected)
        {
            // Starts the read chain with the length of the first command.
            tcpClient.GetStream().BeginRead(currentCommandLengthBytes, 0, commandLengthByteArraySize, readCurrentCommandLength, null);
        }
    }

    private void readCurrentCommandLength(IAsyncResult result)
    {
        int byteCount = tcpClient.GetStream().EndRead(result);
        // No bytes means the server closed the connection; Update drops it on its next frame.
        if (byteCount == 0)
        {
            invalidCommandLength = true;
            return;
        }
        // A read that continues a short one carries the bytes already in the buffer as its state.
        byteCount += result.AsyncState == null ? 0 : (int) result.AsyncState;
        // For example, a first read of 1 byte continues at offset 1 for 1 byte with state 1; if
        // that read returns 1, the total of 2 completes the length.
        if (byteCount < commandLengthByteArraySize)
        {
            // A short read continues into the rest of the 2-byte length buffer after the bytes it has.
            tcpClient.GetStream().BeginRead(currentCommandLengthBytes, byteCount, commandLengthByteArraySize - byteCount, readCurrentCommandLength, byteCount);
        } else {
            currentCommandLength = BitConverter.ToInt16(currentCommandLengthBytes, 0);
            // A negative length, or one over 8192 bytes, cannot fit the command buffer, so reading
            // stops and Update drops the connection.
            if (currentCommandLength < 0 || currentCommandLength > commandByteArraySize)
            {
                invalidCommandLength = true;
                return;
            }
            currentCommandPosition = 0;
            Array.Clear(currentCommandBytes, 0, commandByteArraySize);
            tcpClient.GetStream().BeginRead(currentCommandBytes, 0, currentCommandLength, readCurrentCommand, null);
        }
    }

    private void readCurrentCommand(IAsyncResult result)
    {
        // Bytes still missing from the body before this read completes.
        int byteLength = currentCommandLength - currentCommandPosition;
        int byteCount = tcpClient.GetStream().EndRead(result);
        if (byteCount == 0)
        {
            invalidCommandLength = true;
            return;
        }
        if (byteCount < byteLength) {
            // For example, a 100-byte command read as 60 then 40 bytes: position becomes 60 and
            // the next read asks for 40 bytes at offset 60.
            currentCommandPosition += byteCount;
            tcpClient.GetStream().BeginRead(currentCommandBytes, currentCommandPosition, byteLength - byteCount, readCurrentCommand, null);
        } else {
            fireServerCommandReceived();
            // Both buffers are reused, so the length buffer is cleared and the next length read
            // starts only after the command has been raised.
            Array.Clear(currentCommandLengthBytes, 0, commandLengthByteArraySize);
            tcpClient.GetStream().BeginRead(currentCommandLengthBytes, 0, commandLengthByteArraySize, readCurrentCommandLength, null);
        }
    }

    private void createTcpClientAndConnect()
    {
        tcpClient = new TcpClient(ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
        // NoDelay turns off Nagle batching so small commands go out at once; the buffer sizes
        // match the command sizes expected each way.
        tcpClient.NoDelay = true;
        tcpClient.ReceiveBufferSize = commandByteArraySize;
        tcpClient.SendBufferSize = clientCommandByteArraySize;
        try
        {
            tcpClient.BeginConnect(host, port, endConnect, null);
        }
        catch (Exception e)
        {
            Debug.Log(e);
            // When BeginConnect itself throws, endConnect will not run, so the attempt is ended
            // here.
            fireConnectionException(e.Message, e.StackTrace);
            connectEnded = true;
            connected = false;
        }
    }
}
