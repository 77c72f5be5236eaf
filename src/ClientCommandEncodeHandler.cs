/*
 * Encodes client commands into byte frames and hands each one to onCommandWrote, which the
 * communication handler sends. In Awake, each write method is subscribed to a UI, input, purchase,
 * error-report, authorize or ping event. A frame is a 2-byte length, a 1-byte command type and the
 * payload, where the length counts the type byte plus the payload. writeMultipleValuesToBuffer
 * concatenates payload values: strings as a 2-byte length followed by ASCII bytes, shorts as 2
 * bytes, byte arrays unchanged, and anything else as one byte.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class ClientCommandEncodeHandler : MonoBehaviour
{
    public delegate void commandWrote(byte[] commandData);
    public static event commandWrote onCommandWrote;

    void Awake()
    {
        AnalyticsHandler.onErrorReport += writeErrorReportData;
        ModelsUpdateHandler.onAuthorize += writeAuthorizeData;
        ModelsUpdateHandler.onPingIssued += writePingData;
        MainMenuHandler.onRoomJoin += writeRoomJoinData;
        GameMenuHandler.onRoomJoin += writeRoomJoinData;
        TutorialMenuHandler.onRoomJoin += writeRoomJoinData;
        UIHandler.onRoomQuit += writeRoomQuitData;
        GameMenuHandler.onRoomQuit += writeRoomQuitData;
        TutorialMenuHandler.onRoomQuit += writeRoomQuitData;
        InAppPurchaseHandler.onPurchaseRequest += writePurchaseRequestData;
        EmoteContainerHandler.onEmoteSent += writeEmoteSentData;
        AbstractInputHandler.onNextDirectionChanged += writeDirectionChangeData;
        AbstractInputHandler.onBombPlaced += writeBombPlacedData;
    }

    private void writeAuthorizeData(UserAuthorizeModel userAuthorizeModel)
    {
        // Starts at 1 for the type byte; the payload length is added after encoding.
        short commandLength = 1;
        // Only authorize has an indexed payload: its four strings are prefixed with their combined
        // byte length.
        byte[] commandData = writeIndexedMultipleValuesToBuffer(
            userAuthorizeModel.version,
            userAuthorizeModel.token,
            userAuthorizeModel.googlePlayId,
            userAuthorizeModel.gameCenterId);
        commandLength += (short) commandData.Length;
        // For example, strings of 3, 5, 0 and 0 characters encode to 5+7+2+2 = 16 bytes; a 2-byte
        // index makes 18, so the length field holds 19 and the frame is 21 bytes.
        byte[] data = writeMultipleValuesToBuffer(commandLength, (byte) Constants.ClientCommandType.USER_AUTHORIZE, commandData);
        onCommandWrote(data);
    }

    private void writePingData()
    {
        // A command with no payload has length 1, for the type byte alone, and makes a 3-byte
        // frame.
        byte[] data = writeMultipleValuesToBuffer((short) 1, (byte) Constants.ClientCommandType.USER_PING);
        onCommandWrote(data);
    }

    private void writeRoomJoinData(RoomJoinModel roomJoinModel)
    {
        short commandLength = 1;
        // The game mode is sent as a single byte ahead of the username string.
        byte[] commandData = writeMultipleValuesToBuffer((byte) roomJoinModel.gameMode, roomJoinModel.username);
        commandLength += (short) commandData.Length;
        byte[] data = writeMultipleValuesToBuffer(commandLength, (byte) Constants.ClientCommandType.ROOM_JOIN, commandData);
        onCommandWrote(data);
    }

    private void writeRoomQuitData()
    {
        byte[] data = writeMultipleValuesToBuffer((short) 1, (byte) Constants.ClientCommandType.ROOM_QUIT);
        onCommandWrote(data);
    }

    private void writePurchaseRequestData(PurchaseRequestModel purchaseRequestModel)
    {
        short commandLength = 1;
        byte[] commandData = writeMultipleValuesToBuffer((byte) purchaseRequestModel.store, purchaseRequestModel.transactionId, purchaseRequestModel.payload);
        commandLength += (short) commandData.Length;
        byte[] data = writeMultipleValuesToBuffer(commandLength, (byte) Constants.ClientCommandType.PURCHASE_REQUEST, commandData);
        onCommandWrote(data);
    }

    private void writeErrorReportData(string version, string platform, string device, string title, string content)
    {
        short commandLength = 1;
        byte[] commandData = writeMultipleValuesToBuffer(version, platform, device, title, content);
        commandLength += (short) commandData.Length;
        byte[] data = writeMultipleValuesToBuffer(commandLength, (byte) Constants.ClientCommandType.USER_ERROR_REPORT, commandData);
        onCommandWrote(data);
    }

    private void writeEmoteSentData(int emoteId)
    {
        // Length 2 covers the type byte and the emote id, which the cast cuts to its low byte.
        byte[] data = writeMultipleValuesToBuffer((short) 2, (byte) Constants.ClientCommandType.EMOTE_SEND, (byte) emoteId);
        onCommandWrote(data);
    }

    private void writeDirectionChangeData(Constants.Direction nextDirection)
    {
        byte[] data = writeMultipleValuesToBuffer((short) 2, (byte) Constants.ClientCommandType.INPUT_DIRECTION_CHANGE, (byte) nextDirection);
        onCommandWrote(data);
    }

    private void writeBombPlacedData()
    {
        byte[] data = writeMultipleValuesToBuffer((short) 1, (byte) Constants.ClientCommandType.INPUT_BOMB_PLACE);
        onCommandWrote(data);
    }

    /// <summary>
    /// Prefixes the concatenated values with their total byte length as a short; the result then
    /// acts as one byte-array value.
    /// </summary>
    private byte[] writeIndexedMultipleValuesToBuffer(params object[] values)
    {
        byte[] data = writeMultipleValuesToBuffer(values);
        return writeMultipleValuesToBuffer((short) data.Length, data);
    }

    private byte[] writeMultipleValuesToBuffer(params object[] values)
    {
        List<byte[]> buffers = new List<byte[]>();
        foreach (object value in values)
        {
            byte[] buffer = writeValueToBuffer(value);
            buffers.Add(buffer);
        }
        // The sizes are summed first so the result array is allocated once, and then each buffer
        // is copied at its running offset.
        int totalByteLength = 0;
        foreach (byte[] buffer in buffers)
        {
            totalByteLength += buffer.Length;
        }
        byte[] data = new byte[totalByteLength];
        int idx = 0;
        foreach (byte[] buffer in buffers)
        {
            Buffer.BlockCopy(buffer, 0, data, idx, buffer.Length);
            idx += buffer.Length;
        }
        return data;
    }

    private byte[] writeValueToBuffer(object value)
    {
        // Byte arrays such as already encoded payloads pass through unchanged, which is how nested
        // buffers end up in one frame.
        if (value is Byte[])
        {
            return (byte[]) value;
        }
        // A null has no type to match, so it is taken as a null string.
        if (value is String || value == null)
        {
            string s = (string) value;
            // ASCII encoding writes one byte per character, so the length prefix equals the
            // character count.
            byte[] stringBytes = (s != null) ? Encoding.ASCII.GetBytes(s) : new byte[0];
            byte[] stringLengthIndicator = writeValueToBuffer((short) stringBytes.Length);
            byte[] data = new byte[stringBytes.Length + stringLengthIndicator.Length];
            Buffer.BlockCopy(stringLengthIndicator, 0, data, 0, stringLengthIndicator.Length);
            Buffer.BlockCopy(stringBytes, 0, data, stringLengthIndicator.Length, stringBytes.Length);
            return data;
        }
        if (value is Int16)
        {
            short number = (short) value;
            // BitConverter writes the short in the machine's byte order.
            return BitConverter.GetBytes(number);
        }
        // Any other value must be a boxed byte: unboxing a boxed int or enum here throws
        // InvalidCastException, so callers cast to byte first.
        return new byte[] {
            (byte) value
        };
    }
}
