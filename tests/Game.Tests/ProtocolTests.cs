// Rule tests of the wire layouts (issue 4): frames written by the stand-in server's Writer decoded by
// ServerCommandDecodeHandler, and every client command written by ClientCommandEncodeHandler read
// by the server's Reader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GameServer;
using UnityEngine;
using Xunit;

public class ProtocolTests
{
    /// <summary>
    /// These flags reach the private and static members of both handlers through reflection.
    /// </summary>
    const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>A model as text: its non-default public fields (dictionary and list entries all).</summary>
    static string describe(object o)
    {
        // Floats use the invariant culture with at most three decimals, so 0.25f prints 0.25 and
        // 3f prints 3 on any locale.
        if (o == null) return "null";
        if (o is float f) return f.ToString("0.###", CultureInfo.InvariantCulture);
        if (o is string || o.GetType().IsPrimitive || o.GetType().IsEnum) return o.ToString();
        // Dictionaries and lists recurse into their entries in enumeration order, so the expected
        // strings depend on the key order the decoder fills in.
        if (o is IDictionary d) return "{" + string.Join(",", d.Keys.Cast<object>().Select(k => describe(k) + ":" + describe(d[k]))) + "}";
        if (o is IList l) return "[" + string.Join(",", l.Cast<object>().Select(describe)) + "]";
        // Other objects list their public instance fields except timestamp, and only those that
        // differ from the type's default. A false bool, a zero number, a null reference or an enum
        // at its zero value is left out, which is why PurchaseModel(productId=b) has no active and
        // winnerPlayerId=-1 is shown.
        return o.GetType().Name + "(" + string.Join(" ", o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(fi => fi.Name != "timestamp" && !Equals(fi.GetValue(o), fi.FieldType.IsValueType ? Activator.CreateInstance(fi.FieldType) : null))
            .Select(fi => fi.Name + "=" + describe(fi.GetValue(o)))) + ")";
    }

    [Fact]
    public void ServerFramesDecodeToTheirModels()
    {
        // user writes an int id, a byte roomUserId and a name, read back as UserModel(id=7
        // roomUserId=1 username=bob), so the same layout can follow different frame headers.
        Func<Writer, Writer> user = w => w.Int(7).Byte(1).Str1("bob");
        // The order is short id, type byte, i, j and userId, then remainingTime, x and y as
        // floats, two true flags and the BOMB, FLAME and SPEED counts, as the expected PlayerModel
        // text reads back.
        Func<Writer, Writer> player = w => w.Short(12).Byte(Proto.PLAYER).Int(3).Int(4).Int(7).Float(1.5f).Float(4.5f).Float(3.5f).Bool(true).Bool(true).Byte(1).Byte(2).Byte(3);
        // Each row pairs a frame built field by field with the text dispatched for it. In
        // ROOM_USERS each user is followed by a flag, and true marks the current one; in
        // OBJECT_SPAWN the type byte after the id chooses the model class.
        var rows = new (Writer frame, string expected)[]
        {
            (new Writer(Proto.METADATA).Float(0.25f).Float(0.3f).Float(3).Float(0.07f).Float(0.05f).Byte(1).Byte(2).Byte(3).Byte(4).Byte(5).Byte(6).Byte(7),
                "METADATA MetadataModel(speedPowerupBoost=0.25 powerupDropDistanceToTimeRatio=0.3 spawnDelaySeconds=3 flameDelaySeconds=0.07 stateUpdateDelaySeconds=0.05 hitpointLimits={TILE:1,BOMB:2,BRICK:3,FLAME:4,POWERUP:5,HEALTH:6,PLAYER:7})"),
            (user(new Writer(Proto.USER_JOIN)), "USER_JOIN UserModel(id=7 roomUserId=1 username=bob)"),
            (new Writer(Proto.USER_AUTHORIZE).Str1("tok"), "USER_AUTHORIZE tok"),
            (new Writer(Proto.USER_PURCHASES).Str1("a").Bool(true).Str1("b").Bool(false), "USER_PURCHASES [PurchaseModel(productId=a active=True),PurchaseModel(productId=b)]"),
            (new Writer(Proto.USER_OLDER_VERSION), "USER_OLDER_VERSION null"),
            (new Writer(Proto.USER_QUIT).Int(7), "USER_QUIT 7"),
            (user(new Writer(Proto.ROOM_USERS).Int(5).Byte(2).Str1("al").Bool(false)).Bool(true),
                "ROOM_USERS RoomUsersModel(users={5:UserModel(id=5 roomUserId=2 username=al),7:UserModel(id=7 roomUserId=1 username=bob)} currentUserModel=UserModel(id=7 roomUserId=1 username=bob))"),
            (new Writer(Proto.ROOM_STATE).Byte(Proto.CLASSIC).Short(1).Byte(Proto.TILE).Int(1).Int(2).Bool(true).Bool(true).Short(2).Byte(Proto.BRICK).Int(2).Int(3),
                "ROOM_STATE RoomStateModel(models={1:TileModel(accessible=True inactive=True id=1 i=1 j=2),2:BaseModel(id=2 type=BRICK i=2 j=3)} winnerPlayerId=-1 gameMode=CLASSIC)"),
            (new Writer(Proto.ROOM_OVERTIME), "ROOM_OVERTIME null"),
            (new Writer(Proto.ROOM_END).Short(12), "ROOM_END RoomEndModel(winnerPlayerId=12)"),
            (new Writer(Proto.STATE_UPDATE).Short(12).Float(1.5f).Float(2.5f).Byte(Proto.LEFT).Byte(Proto.UP).Byte(2),
                "STATE_UPDATE StateUpdateModel(stateUpdatePlayerModels={12:StateUpdatePlayerModel(x=1.5 y=2.5 direction=LEFT nextDirection=UP hitpoints=2)})"),
            (player(new Writer(Proto.OBJECT_SPAWN)),
                "OBJECT_SPAWN PlayerModel(userId=7 inactive=True remainingTime=1.5 x=4.5 y=3.5 ghost=True powerups={BOMB:1,FLAME:2,SPEED:3} id=12 type=PLAYER i=3 j=4)"),
            (new Writer(Proto.OBJECT_SPAWN).Short(3).Byte(Proto.BOMB).Int(1).Int(2).Short(12), "OBJECT_SPAWN BombModel(ownerPlayerId=12 id=3 type=BOMB i=1 j=2)"),
            (new Writer(Proto.OBJECT_SPAWN).Short(4).Byte(Proto.FLAME).Int(1).Int(2).Short(3), "OBJECT_SPAWN FlameModel(originFlameId=3 id=4 type=FLAME i=1 j=2)"),
            (new Writer(Proto.OBJECT_SPAWN).Short(5).Byte(Proto.POWERUP).Int(1).Int(2).Float(1).Float(2.5f).Float(1.5f).Byte(Proto.P_SPEED),
                "OBJECT_SPAWN PowerupModel(originX=2.5 originY=1.5 powerupType=SPEED delayTime=1 id=5 type=POWERUP i=1 j=2)"),
            (new Writer(Proto.OBJECT_SPAWN).Short(6).Byte(Proto.HEALTH).Int(1).Int(2).Float(5), "OBJECT_SPAWN BasePowerupModel(delayTime=5 id=6 type=HEALTH i=1 j=2)"),
            (new Writer(Proto.OBJECT_DESTROY).Short(3).Short(12).Byte(Proto.PICKED), "OBJECT_DESTROY ObjectDestroyModel(objectId=3 interactorPlayerId=12 destroyType=PICKED)"),
            (new Writer(Proto.OBJECT_ACTIVATE).Short(3), "OBJECT_ACTIVATE 3"),
            (new Writer(Proto.OBJECT_DAMAGE).Short(4), "OBJECT_DAMAGE 4"),
            (new Writer(Proto.POWERUP_COUNT_CHANGE).Short(12).Byte(2).Byte(Proto.P_FLAME), "POWERUP_COUNT_CHANGE PowerupCountChangeModel(playerId=12 powerupCount=2 type=FLAME)"),
            (new Writer(Proto.PLAYER_TURNED_GHOST).Short(12).Short(13).Float(10).Bool(true), "PLAYER_TURNED_GHOST PlayerTurnedGhostModel(remainingTime=10 blownUp=True playerId=12 interactorPlayerId=13)"),
            (new Writer(Proto.PLAYER_CAME_TO_LIFE).Short(12).Short(13), "PLAYER_CAME_TO_LIFE PlayerInteractionModel(playerId=12 interactorPlayerId=13)"),
            (new Writer(Proto.EMOTE_SEND).Int(7).Byte(9), "EMOTE_SEND EmoteSendModel(userId=7 emoteId=9)"),
            (new Writer(Proto.PURCHASE_PROCESS).Str1("t1").Bool(true).Str1("p").Bool(true), "PURCHASE_PROCESS PurchaseProcessedModel(transactionId=t1 success=True processedPurchases=[PurchaseModel(productId=p active=True)])"),
        };
        // The 24 rows hold 20 distinct types, since OBJECT_SPAWN is used five times.
        Assert.Equal(20, rows.Select(r => r.frame.type).Distinct().Count());

        ServerCommandDecodeHandler decoder = new GameObject("Decoder").AddComponent<ServerCommandDecodeHandler>();
        var dispatched = new List<string>();
        // Setting the static onCommandReceived field replaces any handler already there, so only
        // this list records the decoded models.
        typeof(ServerCommandDecodeHandler).GetField("onCommandReceived", ANY).SetValue(null,
            (ServerCommandDecodeHandler.commandReceived) ((type, model) => dispatched.Add(type + " " + describe(model))));
        foreach (var row in rows)
        {
            // Frame() puts a 16-bit length before the payload, read here with BitConverter in
            // machine byte order; the decoder gets only the bytes after it, with their count.
            byte[] frame = row.frame.Frame();
            Assert.Equal(frame.Length - 2, BitConverter.ToInt16(frame, 0));
            typeof(ServerCommandDecodeHandler).GetMethod("handleServerCommand", ANY).Invoke(decoder, new object[] { frame.Skip(2).ToArray(), frame.Length - 2 });
        }
        // Update is invoked once, after all frames are handled, and only then are the dispatched
        // texts compared in order with the expected ones.
        typeof(ServerCommandDecodeHandler).GetMethod("Update", ANY).Invoke(decoder, null);
        Assert.Equal(rows.Select(r => r.expected), dispatched);
    }

    [Fact]
    public void ClientCommandsReadBackOnTheServer()
    {
        // Each row names a private encoder method, its arguments and the line the server prints on
        // receiving the frame; the newline in the error report prints escaped as \n.
        var rows = new (string method, object[] args, string printed)[]
        {
            ("writePingData", new object[0], "PING"),
            ("writeAuthorizeData", new object[] { new UserAuthorizeModel("1.0", "tok", "gp", null) }, "AUTHORIZE version=1.0 token=tok googlePlayId=gp gameCenterId="), // no sign-in id: empty
            ("writeRoomJoinData", new object[] { new RoomJoinModel(Constants.GameMode.CLASSIC, "alice") }, "ROOM_JOIN mode=1 username=alice"),
            ("writeRoomQuitData", new object[0], "ROOM_QUIT"),
            ("writeDirectionChangeData", new object[] { Constants.Direction.RIGHT }, "DIRECTION_CHANGE direction=4"),
            ("writeBombPlacedData", new object[0], "BOMB_PLACE"),
            ("writeEmoteSentData", new object[] { 13 }, "EMOTE_SEND emoteId=13"),
            ("writePurchaseRequestData", new object[] { new PurchaseRequestModel(Constants.Store.GOOGLE_PLAY, "tx", "pl") }, "PURCHASE_REQUEST store=1 transactionId=tx payload=pl"),
            ("writeErrorReportData", new object[] { "1.0", "Android", "dev", "title", "a\nb" }, "ERROR_REPORT version=1.0 platform=Android device=dev title=title content=a\\nb"),
        };
        ClientCommandEncodeHandler encoder = new GameObject("Encoder").AddComponent<ClientCommandEncodeHandler>();
        var frames = new List<byte[]>();
        // Each written frame is appended, so after every call frames.Last() is the one just
        // encoded.
        typeof(ClientCommandEncodeHandler).GetField("onCommandWrote", ANY).SetValue(null, (ClientCommandEncodeHandler.commandWrote) frames.Add);
        Server server = new Server();
        User user = new User("alice");
        foreach (var row in rows)
        {
            typeof(ClientCommandEncodeHandler).GetMethod(row.method, ANY).Invoke(encoder, row.args);
            byte[] frame = frames.Last();
            Assert.Equal(frame.Length - 2, BitConverter.ToInt16(frame, 0));
            // The server gets the payload without its length prefix, and only the newest recv
            // line, carrying alice's user id, is compared.
            server.HandleCommand(user, frame.Skip(2).ToArray());
            Assert.Equal("recv " + user.id + " " + row.printed, server.Printed().Last(l => l.StartsWith("recv")));
        }
        // The received command types must run 0 through 8 in row order, so the rows follow the
        // numbering of the server's command types, starting at PING.
        Assert.Equal(Enumerable.Range(0, 9), server.Received().Select(c => (int) c.type));
    }
}
