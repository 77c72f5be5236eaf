/*
 * Turns each raw server command into a typed model and hands the results to listeners on Update.
 * handleServerCommand reads the first byte as the type, sets the shared cursor currentDataIndex to
 * 1, and lets a per-type reader walk the payload field by field. That reader appends one
 * ServerCommandModel to a queue guarded by serverCommandsLock. Update raises onCommandReceived for
 * each queued entry in arrival order and then empties the queue. The component stays disabled
 * until a connection is established, which also clears leftovers, and is disabled again when the
 * connection drops. Multi-byte fields go through BitConverter and so follow the machine's byte
 * order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Converts received bytes to server commands.
/// </summary>
public class ServerCommandDecodeHandler : MonoBehaviour {

  /// <summary>
  /// Filled by handleServerCommand and drained by Update, touched only while serverCommandsLock is
  /// held.
  /// </summary>
  List<ServerCommandModel> serverCommands;
  object serverCommandsLock;

  /// <summary>
  /// Read position within the current command; the read helpers chain through it, each starting
  /// where the previous one stopped.
  /// </summary>
  int currentDataIndex;

  public delegate void commandReceived(Constants.ServerCommandType type, object serverCommand);
  /// <summary>
  /// Update calls this without a null check, so a listener must be attached before any command is
  /// dispatched.
  /// </summary>
  public static event commandReceived onCommandReceived;

  void Awake() {

    AbstractCommunicationHandler.onConnectionEstablished += handleConnectionEstablished;
    AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
    AbstractCommunicationHandler.onServerCommandReceived += handleServerCommand;

    serverCommands = new List<ServerCommandModel>();
    serverCommandsLock = new object();

    // Kept off so Update dispatches nothing before handleConnectionEstablished runs.
    enabled = false;
  }

  void Update() {
    // Listeners run while the lock is held, so a command arriving meanwhile waits until dispatch
    // ends; the list is cleared only after every entry has been raised.
    lock (serverCommandsLock) {
      foreach (var serverCommand in serverCommands) {
        onCommandReceived(serverCommand.type, serverCommand.value);
      }
      serverCommands.Clear();
    }
  }

  void handleConnectionEstablished() {
    lock (serverCommandsLock) {
      // Drops anything still queued from an earlier connection before dispatch resumes.
      serverCommands.Clear();
    }

    enabled = true;
  }

  void handleConnectionDropped(Constants.DisconnectReason reason) {
    // Stops Update; queued commands stay until the next connection clears them.
    enabled = false;
  }

  /// <summary>
  /// The payload is bounded by commandLength, not by the array length: readers that loop stop at
  /// it, and the final check compares against it.
  /// </summary>
  void handleServerCommand(byte[] commandBytes, int commandLength) {
    // The first byte is the command type, from 0 for METADATA to 19 for PURCHASE_PROCESS.
    Constants.ServerCommandType type = (Constants.ServerCommandType)commandBytes[0];
    currentDataIndex = 1;

    lock (serverCommandsLock) {
      switch (type) {

        case Constants.ServerCommandType.METADATA:
          handleServerMetadataCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.USER_JOIN:
          handleServerUserJoinCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.USER_AUTHORIZE:
          handleServerUserAuthorizeCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.USER_PURCHASES:
          handleServerUserPurchasesCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.USER_QUIT:
          handleServerUserQuitCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.ROOM_USERS:
          handleServerRoomUsersCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.ROOM_STATE:
          handleServerRoomStateCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.ROOM_END:
          handleServerRoomEndCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.STATE_UPDATE:
          handleServerStateUpdateCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.OBJECT_SPAWN:
          handleServerObjectSpawnCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.OBJECT_DESTROY:
          handleObjectDestroyServerCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.OBJECT_ACTIVATE:
          handleServerObjectActivateCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.OBJECT_DAMAGE:
          handleServerObjectDamageCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.POWERUP_COUNT_CHANGE:
          handleServerPowerupCountChangeCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.PLAYER_TURNED_GHOST:
          handleServerPlayerTurnedGhostCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.PLAYER_CAME_TO_LIFE:
          handleServerPlayerCameToLifeCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.EMOTE_SEND:
          handleEmoteSendServerCommand(commandBytes, commandLength);
          break;

        case Constants.ServerCommandType.PURCHASE_PROCESS:
          handlePurchaseProcessServerCommand(commandBytes, commandLength);
          break;

        // note: these are empty commands, which is why we do not read any command data bytes in their handlers to pass into the model
        case Constants.ServerCommandType.USER_OLDER_VERSION:
        case Constants.ServerCommandType.ROOM_OVERTIME:
          handleGenericServerEmptyCommand(type, commandBytes, commandLength);
          break;

        default:
          // Every declared type has a case, so only bytes of 20 or more land here; the lock is
          // released as the exception leaves.
          throw new Exception("Unhandled server command type=" + type);
      }
    }

    // Sanity check that the handler consumed the payload; any trailing byte raises an exception
    // after the command was already queued.
    if (currentDataIndex < commandLength) {
      throw new Exception("command not fully read; type=" + type);
    }
  }

  /// <summary>
  /// Fixed layout: five floats (20 bytes), then one hitpoint byte per ModelType member; with seven
  /// members the whole command is 1 + 20 + 7 = 28 bytes.
  /// </summary>
  void handleServerMetadataCommand(byte[] commandBytes, int commandLength) {
    var metadata = new MetadataModel();

    metadata.speedPowerupBoost = BitConverter.ToSingle(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    metadata.powerupDropDistanceToTimeRatio = BitConverter.ToSingle(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    metadata.spawnDelaySeconds = BitConverter.ToSingle(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    metadata.flameDelaySeconds = BitConverter.ToSingle(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    metadata.stateUpdateDelaySeconds = BitConverter.ToSingle(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    var hitpointLimits = new Dictionary<Constants.ModelType, int>();
    // Enum.GetValues yields members in value order, starting with TILE, so the byte order must
    // match the enum declaration.
    foreach (Constants.ModelType type in Enum.GetValues(typeof(Constants.ModelType))) {
      var hitpointLimit = commandBytes[currentDataIndex];
      currentDataIndex++;

      hitpointLimits.Add(type, hitpointLimit);
    }
    metadata.hitpointLimits = hitpointLimits;


    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.METADATA, metadata));
  }

  void handleServerUserJoinCommand(byte[] commandBytes, int commandLength) {
    var serverCommand = readUser(commandBytes, commandLength);

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.USER_JOIN, serverCommand));
  }

  /// <summary>
  /// The purchase list runs to the end of the command.
  /// </summary>
  void handleServerUserPurchasesCommand(byte[] commandBytes, int commandLength) {
    var serverCommand = readPurchases(commandBytes, commandLength);

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.USER_PURCHASES, serverCommand));
  }

  void handleServerUserAuthorizeCommand(byte[] commandBytes, int commandLength) {
    // A one-byte length prefix caps the identifier at 255 bytes; a length of 3 advances the cursor
    // by 4.
    var identifierLength = commandBytes[currentDataIndex];
    currentDataIndex++;
    var identifierBytes = new byte[identifierLength];
    Buffer.BlockCopy(commandBytes, currentDataIndex, identifierBytes, 0, identifierLength);
    currentDataIndex += identifierLength;

    // ASCII decoding turns any byte above 127 into a question mark.
    string identifier = Encoding.ASCII.GetString(identifierBytes);

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.USER_AUTHORIZE, identifier));
  }

  void handleServerUserQuitCommand(byte[] commandBytes, int commandLength) {
    // User ids take four bytes here, while player and object ids elsewhere take two.
    var userId = BitConverter.ToInt32(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.USER_QUIT, userId));
  }

  void handleServerRoomStateCommand(byte[] commandBytes, int commandLength) {
    // One mode byte (TUTORIAL 0, CLASSIC 1), then objects until commandLength.
    var mode = (Constants.GameMode)commandBytes[currentDataIndex];
    currentDataIndex++;

    var objects = new Dictionary<int, BaseModel>();

    while (currentDataIndex < commandLength) {
      var model = readObject(commandBytes, commandLength);

      // Add throws on a repeated object id, and nothing from this command is queued.
      objects.Add(model.id, model);
    }

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.ROOM_STATE, new RoomStateModel(objects, mode)));
  }

  void handleServerRoomUsersCommand(byte[] commandBytes, int commandLength) {
    var users = new Dictionary<int, UserModel>();
    UserModel currentUser = null;

    // Each entry is a user record followed by a one-byte self flag.
    while (currentDataIndex < commandLength) {
      var user = readUser(commandBytes, commandLength);

      // ToBoolean is true for any nonzero byte.
      var isSelf = BitConverter.ToBoolean(commandBytes, currentDataIndex);
      currentDataIndex++;

      // Indexer assignment, so a repeated user id keeps the later record; currentUser stays null
      // if no flag is set and otherwise follows the last flagged entry.
      users[user.id] = user;

      if (isSelf) {
        currentUser = user;
      }
    }

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.ROOM_USERS, new RoomUsersModel(users, currentUser)));
  }

  void handleServerRoomEndCommand(byte[] commandBytes, int commandLength) {
    // A two-byte winner id and nothing else.
    var winnerId = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.ROOM_END, new RoomEndModel(winnerId)));
  }

  /// <summary>
  /// Each player entry is 13 bytes: id 2, x 4, y 4, direction 1, next direction 1, hitpoints 1. The local
  /// receive time is attached for interpolation.
  /// </summary>
  void handleServerStateUpdateCommand(byte[] commandBytes, int commandLength) {
    var playerStates = new Dictionary<int, StateUpdatePlayerModel>();

    while (currentDataIndex < commandLength) {
      // With 13 bytes per entry, a two-player update is 1 + 26 = 27 bytes.
      var playerId = BitConverter.ToInt16(commandBytes, currentDataIndex);
      currentDataIndex += 2;

      var xPosition = BitConverter.ToSingle(commandBytes, currentDataIndex);
      currentDataIndex += 4;

      var yPosition = BitConverter.ToSingle(commandBytes, currentDataIndex);
      currentDataIndex += 4;

      // Direction bytes map onto Constants.Direction, with NONE as 0.
      var direction = (Constants.Direction)commandBytes[currentDataIndex];
      currentDataIndex++;

      var nextDirection = (Constants.Direction)commandBytes[currentDataIndex];
      currentDataIndex++;

      // A single byte, so hitpoints range from 0 to 255.
      var hitpoints = (int)commandBytes[currentDataIndex];
      currentDataIndex++;

      // A player id repeated within one update keeps its last entry.
      playerStates[playerId] = new StateUpdatePlayerModel(xPosition, yPosition, direction, nextDirection, hitpoints);
    }

    // The timestamp is taken at decode time, not when Update dispatches the command.
    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.STATE_UPDATE, new StateUpdateModel(playerStates, Utils.getTimestamp())));
  }

  void handleServerObjectSpawnCommand(byte[] commandBytes, int commandLength) {
    // Exactly one object; any byte after it trips the length check.
    var serverObject = readObject(commandBytes, commandLength);

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.OBJECT_SPAWN, serverObject));
  }

  /// <summary>
  /// Payload is 9 bytes: player id 2, interactor id 2, remaining time 4, blown-up flag 1.
  /// </summary>
  void handleServerPlayerTurnedGhostCommand(byte[] commandBytes, int commandLength) {
    var playerId = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;

    var interactorPlayerId = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;

    var remainingTime = BitConverter.ToSingle(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    var isBlownUp = BitConverter.ToBoolean(commandBytes, currentDataIndex);
    currentDataIndex++;

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.PLAYER_TURNED_GHOST, new PlayerTurnedGhostModel(playerId, interactorPlayerId, remainingTime, isBlownUp)));
  }

  /// <summary>
  /// Same two ids as the ghost command, without the time and flag: 4 bytes.
  /// </summary>
  void handleServerPlayerCameToLifeCommand(byte[] commandBytes, int commandLength) {
    var playerId = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;

    var interactorPlayerId = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;


    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.PLAYER_CAME_TO_LIFE, new PlayerInteractionModel(playerId, interactorPlayerId)));
  }

  void handleGenericServerEmptyCommand(Constants.ServerCommandType type, byte[] commandBytes, int commandLength) {
    // No payload is read, so the queued value is null and any byte after the type fails the length
    // check.
    serverCommands.Add(new ServerCommandModel(type, null));
  }

  void handleServerObjectActivateCommand(byte[] commandBytes, int commandLength) {
    // The two-byte id is widened to int for the queued value.
    int serverObjectId = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.OBJECT_ACTIVATE, serverObjectId));
  }

  void handleServerObjectDamageCommand(byte[] commandBytes, int commandLength) {
    // Same layout as the activate command; only the command type differs.
    int serverObjectId = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.OBJECT_DAMAGE, serverObjectId));
  }

  void handleObjectDestroyServerCommand(byte[] commandBytes, int commandLength) {
    // Payload is 5 bytes: object id, interactor id, then one destroy-type byte.
    var serverObjectId = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;

    var interactorPlayerId = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;

    // 0 disappeared, 1 fell, 2 destroyed, 3 picked.
    var destroyType = (Constants.ObjectDestroyType)commandBytes[currentDataIndex];
    currentDataIndex++;

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.OBJECT_DESTROY, new ObjectDestroyModel(serverObjectId, interactorPlayerId, destroyType)));
  }

  void handleServerPowerupCountChangeCommand(byte[] commandBytes, int commandLength) {
    var playerId = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;

    // The count byte comes before the type byte.
    var powerupCount = (int)commandBytes[currentDataIndex];
    currentDataIndex++;

    var powerupType = (Constants.PowerupType)commandBytes[currentDataIndex];
    currentDataIndex++;

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.POWERUP_COUNT_CHANGE, new PowerupCountChangeModel(playerId, powerupCount, powerupType)));
  }

  void handleEmoteSendServerCommand(byte[] commandBytes, int commandLength) {
    // Emotes name the sender by a four-byte user id, not a two-byte player id.
    var userId = BitConverter.ToInt32(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    // The emote id is a single byte.
    var emoteId = (int)commandBytes[currentDataIndex];
    currentDataIndex++;

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.EMOTE_SEND, new EmoteSendModel(userId, emoteId)));
  }

  /// <summary>
  /// Identifier (length byte then ASCII) and success flag come first; readPurchases then consumes
  /// everything left, so the purchase list must be the last field.
  /// </summary>
  void handlePurchaseProcessServerCommand(byte[] commandBytes, int commandLength) {
    var identifierLength = commandBytes[currentDataIndex];
    currentDataIndex++;
    var identifierBytes = new byte[identifierLength];
    Buffer.BlockCopy(commandBytes, currentDataIndex, identifierBytes, 0, identifierLength);
    currentDataIndex += identifierLength;

    string identifier = Encoding.ASCII.GetString(identifierBytes);

    var isSuccess = BitConverter.ToBoolean(commandBytes, currentDataIndex);
    currentDataIndex++;

    var purchases = readPurchases(commandBytes, commandLength);

    serverCommands.Add(new ServerCommandModel(Constants.ServerCommandType.PURCHASE_PROCESS, new PurchaseProcessedModel(identifier, isSuccess, purchases)));
  }

  /// <summary>
  /// Every object starts with an 11-byte header (id 2, type 1, row 4, column 4) followed by a
  /// type-specific tail; a player adds 21 bytes for 32 in all, and a brick adds none.
  /// </summary>
  BaseModel readObject(byte[] commandBytes, int commandLength) {
    var id = BitConverter.ToInt16(commandBytes, currentDataIndex);
    currentDataIndex += 2;

    // The type byte selects the tail below; it is cast unchecked, so an unknown value fails only
    // at the default case.
    var type = (Constants.ModelType)commandBytes[currentDataIndex];
    currentDataIndex++;

    var row = BitConverter.ToInt32(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    var column = BitConverter.ToInt32(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    switch (type) {

      case Constants.ModelType.TILE:
        // Two flag bytes: accessible, then inactive.
        var isAccessible = BitConverter.ToBoolean(commandBytes, currentDataIndex);
        currentDataIndex++;

        var isTileInactive = BitConverter.ToBoolean(commandBytes, currentDataIndex);
        currentDataIndex++;

        return new TileModel(id, type, row, column, isAccessible, isTileInactive);

      case Constants.ModelType.BRICK:

        // Bricks carry nothing beyond the header, so they come back as a plain BaseModel.
        return new BaseModel(id, type, row, column);

      case Constants.ModelType.PLAYER:
        // Player tail: user id 4, remaining time 4, x 4, y 4, ghost flag 1, inactive flag 1, then
        // the powerup counts.
        var userId = BitConverter.ToInt32(commandBytes, currentDataIndex);
        currentDataIndex += 4;

        var remainingTime = BitConverter.ToSingle(commandBytes, currentDataIndex);
        currentDataIndex += 4;

        var xPosition = BitConverter.ToSingle(commandBytes, currentDataIndex);
        currentDataIndex += 4;

        var yPosition = BitConverter.ToSingle(commandBytes, currentDataIndex);
        currentDataIndex += 4;

        var isGhost = BitConverter.ToBoolean(commandBytes, currentDataIndex);
        currentDataIndex++;

        var isPlayerInactive = BitConverter.ToBoolean(commandBytes, currentDataIndex);
        currentDataIndex++;

        var powerups = new Dictionary<Constants.PowerupType, int>();
        // One count byte per PowerupType in value order (BOMB, FLAME, SPEED), three bytes in all.
        foreach (Constants.PowerupType playerPowerupType in Enum.GetValues(typeof(Constants.PowerupType))) {
          var powerupCount = commandBytes[currentDataIndex];
          currentDataIndex++;

          powerups[playerPowerupType] = powerupCount;
        }

        return new PlayerModel(id, type, row, column, userId, remainingTime, xPosition, yPosition, powerups, isGhost, isPlayerInactive);

      case Constants.ModelType.BOMB:
        // The owner is a two-byte player id.
        var ownerPlayerId = BitConverter.ToInt16(commandBytes, currentDataIndex);
        currentDataIndex += 2;

        return new BombModel(id, type, row, column, ownerPlayerId);

      case Constants.ModelType.FLAME:
        // A flame refers to another flame by two-byte id.
        var originFlameId = BitConverter.ToInt16(commandBytes, currentDataIndex);
        currentDataIndex += 2;

        return new FlameModel(id, type, row, column, originFlameId);

      case Constants.ModelType.POWERUP:
        // The tail is 13 bytes: delay, origin x and origin y as floats, then the powerup type
        // byte.
        var powerupDelayTime = BitConverter.ToSingle(commandBytes, currentDataIndex);
        currentDataIndex += 4;

        var originX = BitConverter.ToSingle(commandBytes, currentDataIndex);
        currentDataIndex += 4;

        var originY = BitConverter.ToSingle(commandBytes, currentDataIndex);
        currentDataIndex += 4;

        var powerupType = (Constants.PowerupType)commandBytes[currentDataIndex];
        currentDataIndex++;

        return new PowerupModel(id, type, row, column, powerupDelayTime, originX, originY, powerupType);

      case Constants.ModelType.HEALTH:
        // Health items carry only a delay float, so their tail is 4 bytes.
        var healthDelayTime = BitConverter.ToSingle(commandBytes, currentDataIndex);
        currentDataIndex += 4;

        // Health becomes a BasePowerupModel rather than a PowerupModel, having no type or origin.
        return new BasePowerupModel(id, type, row, column, healthDelayTime);

      default:
        // An unknown type byte throws, and the command is never queued.
        throw new Exception("type unknown=" + type);
    }
  }

  /// <summary>
  /// Layout: id 4 bytes, room user id 1 byte, one-byte name length, then the ASCII name.
  /// </summary>
  UserModel readUser(byte[] commandBytes, int commandLength) {
    var id = BitConverter.ToInt32(commandBytes, currentDataIndex);
    currentDataIndex += 4;

    // One byte, so 0 to 255 on the wire.
    var roomUserId = (int)commandBytes[currentDataIndex];
    currentDataIndex++;

    // A length of 5 reads five name bytes and leaves the cursor 6 past where the length byte sat.
    var nameLength = commandBytes[currentDataIndex];
    currentDataIndex++;
    var nameBytes = new byte[nameLength];
    Buffer.BlockCopy(commandBytes, currentDataIndex, nameBytes, 0, nameLength);
    currentDataIndex += nameLength;

    var name = Encoding.ASCII.GetString(nameBytes);

    return new UserModel(id, roomUserId, name);
  }

  List<PurchaseModel> readPurchases(byte[] commandBytes, int commandLength) {
    var purchases = new List<PurchaseModel>();

    // Loops to commandLength, so an empty remainder yields an empty list; each entry is a length
    // byte, the ASCII identifier and an active flag byte.
    while (currentDataIndex < commandLength) {
      var identifierLength = commandBytes[currentDataIndex];
      currentDataIndex++;
      var identifierBytes = new byte[identifierLength];
      Buffer.BlockCopy(commandBytes, currentDataIndex, identifierBytes, 0, identifierLength);
      currentDataIndex += identifierLength;
      string identifier = Encoding.ASCII.GetString(identifierBytes);

      // The active flag follows each identifier.
      var isActive = BitConverter.ToBoolean(commandBytes, currentDataIndex);
      currentDataIndex++;

      var purchase = new PurchaseModel(identifier, isActive);
      purchases.Add(purchase);
    }

    return purchases;
  }
}
