/*
 * Applies decoded server commands to the client's metadata, room user and room state models, and
 * decides which model is active, announcing each switch through onActiveModelChanged. Server
 * commands, connection events, preference changes, input and tutorial highlights reach it through
 * static events subscribed in Awake. Most of these only set nextActiveModel and a due time, and
 * Update performs the switch. Update also counts down ghost and health timers between server
 * messages and raises onPingIssued periodically while connected. ROOM_STATE and OBJECT_SPAWN
 * initialize players using metadataModel and roomUsersModel, so METADATA and ROOM_USERS have to
 * arrive before them.
 */
using System.Collections.Generic;
using UnityEngine;

public class ModelsUpdateHandler : MonoBehaviour
{
    /// <summary>
    /// Raised when a connection is established, carrying the model returned by
    /// Utils.getUserAuthorizeModel; like the other two events it is invoked without a null check,
    /// so a subscriber is expected to be attached before it fires.
    /// </summary>
    public delegate void authorize(UserAuthorizeModel userAuthorizeModel);
    public static event authorize onAuthorize;
    public delegate void pingIssued();
    public static event pingIssued onPingIssued;
    /// <summary>
    /// Raised with the model just made active, and only from activateNextActiveModel.
    /// </summary>
    public delegate void activeModelChanged(BaseModel baseModel);
    public static event activeModelChanged onActiveModelChanged;

    private MetadataModel metadataModel;
    private RoomUsersModel roomUsersModel;
    private RoomStateModel roomStateModel;

    /// <summary>
    /// activeModel is the model last announced and nextActiveModel the pending choice that Update
    /// commits. lastDestroyedPlayer holds a recently destroyed player that was not active, so
    /// ROOM_END can switch to it.
    /// </summary>
    private BaseModel activeModel, nextActiveModel, lastDestroyedPlayer;
    /// <summary>
    /// float.MaxValue means "not scheduled": time minus any positive delay never reaches it, so
    /// Update skips that slot.
    /// </summary>
    private float previousTimestamp, nextActiveModelTimestamp, lastPingTimestamp, lastDestroyedPlayerTimestamp, roomEndTimestamp;

    private void Awake()
    {
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
        AbstractCommunicationHandler.onConnectionEstablished += handleConnectionEstablished;
        AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
        PersistenceHandler.onPropertyChanged += handlePropertyChanged;
        AbstractInputHandler.onActivePlayerChanged += handleActivePlayerChanged;
        TutorialGameModeHandler.onHighlightTutorialObjectToggle += handleHighlightTutorialObjectToggle;

        // Seeding the previous timestamp keeps the first Update delta down to one frame, instead
        // of the whole timestamp value.
        previousTimestamp = Utils.getTimestamp();
        // Nothing is scheduled until a server command or a connection sets these timestamps.
        nextActiveModelTimestamp = roomEndTimestamp = lastPingTimestamp = lastDestroyedPlayerTimestamp = float.MaxValue;

        // The stored sound setting is applied at startup through the change handler, because
        // onPropertyChanged fires only on later writes.
        bool soundDisabled = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_SOUND_DISABLED);
        handlePropertyChanged(PersistenceHandler.KEY_SOUND_DISABLED, soundDisabled);
    }

    /// <summary>
    /// Unsubscribing here keeps the static events from calling into a destroyed handler.
    /// </summary>
    private void OnDestroy()
    {
        ServerCommandDecodeHandler.onCommandReceived -= handleServerCommand;
        AbstractCommunicationHandler.onConnectionEstablished -= handleConnectionEstablished;
        AbstractCommunicationHandler.onConnectionDropped -= handleConnectionDropped;
        PersistenceHandler.onPropertyChanged -= handlePropertyChanged;
        AbstractInputHandler.onActivePlayerChanged -= handleActivePlayerChanged;
        TutorialGameModeHandler.onHighlightTutorialObjectToggle -= handleHighlightTutorialObjectToggle;
    }

    private void Update()
    {
        float time = Utils.getTimestamp();
        float delta = time - previousTimestamp;
        previousTimestamp = time;

        if (roomStateModel != null)
        {
            // After the delay has passed since ROOM_END, the local player is scheduled if they are
            // the winner. Resetting roomEndTimestamp makes this fire once.
            if (time - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS >= roomEndTimestamp && roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == roomStateModel.winnerPlayerId)
            {
                nextActiveModel = roomStateModel.currentPlayerModel;
                // A due time of the current time minus the delay makes the check below pass in
                // this same frame.
                nextActiveModelTimestamp = time - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS;
                roomEndTimestamp = float.MaxValue;
            }

            // Every scheduler in this class sets the due time to its own current time minus the
            // delay, so the switch happens on the next Update. With no pending model,
            // handleActivePlayerChanged picks one. If it finds no candidate, the timestamp stays
            // set and the search repeats every frame.
            if (time - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS >= nextActiveModelTimestamp)
            {
                if (nextActiveModel != null)
                {
                    activateNextActiveModel();
                }
                else
                {
                    handleActivePlayerChanged();
                }
            }

            foreach (PlayerModel playerModel in roomStateModel.playerModels)
            {
                // Ghost time is counted down locally from the frame delta; PLAYER_TURNED_GHOST
                // resets it from the server.
                if (playerModel.ghost) playerModel.remainingTime -= delta;
            }

            // The health powerup's delay counts down the same way while one exists.
            if (roomStateModel.healthModel != null) roomStateModel.healthModel.delayTime -= delta;
        }

        // Pings run only after handleConnectionEstablished sets lastPingTimestamp, and each ping
        // restarts the period. For example, with a 5 s period and a connection at t=100, pings go
        // out on the first frames at or after 105, 110 and so on.
        if (time - Constants.PING_ISSUE_PERIOD_SECONDS >= lastPingTimestamp)
        {
            onPingIssued();
            lastPingTimestamp = time;
        }
    }

    /// <summary>
    /// Commits the pending model and announces it. It then clears every pending schedule, including
    /// the remembered destroyed player, so an old room-end cut cannot fire afterwards.
    /// </summary>
    private void activateNextActiveModel()
    {
        activeModel = nextActiveModel;
        onActiveModelChanged(activeModel);

        Debug.Log("active model=" + activeModel + "; current=" + (activeModel == roomStateModel.currentPlayerModel));

        lastDestroyedPlayer = null;
        lastDestroyedPlayerTimestamp = nextActiveModelTimestamp = float.MaxValue;
        nextActiveModel = null;
    }

    /// <summary>
    /// Picks the local player if it exists and is not destroyed. Otherwise it takes the next
    /// non-destroyed player after the active one in playerModels order, wrapping around. It is
    /// reached from input and from Update when nothing is pending. Example: three players, the
    /// active one at index 1 and the local player destroyed; indices 2 and 0 are checked, then 1,
    /// which is skipped as active.
    /// </summary>
    private void handleActivePlayerChanged()
    {
        if (roomStateModel.currentPlayerModel != null && !roomStateModel.currentPlayerModel.destroyed)
        {
            nextActiveModel = roomStateModel.currentPlayerModel;
            nextActiveModelTimestamp = Utils.getTimestamp() - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS;
        }
        else
        {
            // IndexOf returns -1 for a player no longer listed, so the search begins at index 0. A
            // null or non-player active model starts the search at index 1, so index 0 is tried
            // last.
            int initialIndex = activeModel != null ? activeModel is PlayerModel ? roomStateModel.playerModels.IndexOf((PlayerModel) activeModel) : 0 : 0;
            int index = initialIndex;

            for (int counter = 0; counter < roomStateModel.playerModels.Count; counter++)
            {
                index = index == roomStateModel.playerModels.Count - 1 ? 0 : index + 1;
                PlayerModel playerModel = roomStateModel.playerModels[index];

                // With the active player as the only one left alive, no candidate is found and
                // nothing is scheduled.
                if (playerModel == activeModel || playerModel.destroyed) continue;
                nextActiveModel = playerModel;
                nextActiveModelTimestamp = Utils.getTimestamp() - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS;
                break;
            }
        }
    }

    /// <summary>
    /// Showing a highlight makes that object the pending model. Hiding it sets null, so the next
    /// Update falls back to handleActivePlayerChanged.
    /// </summary>
    private void handleHighlightTutorialObjectToggle(Constants.TutorialType tutorialType, BaseModel baseModel, bool visible)
    {
        nextActiveModel = visible ? baseModel : null;
        nextActiveModelTimestamp = Utils.getTimestamp() - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS;
    }

    /// <summary>
    /// Forgets the room but keeps metadataModel and the ping schedule. This lets it serve both a
    /// local user quitting while still connected and a dropped connection.
    /// </summary>
    private void dispose()
    {
        roomUsersModel = null;
        roomStateModel = null;

        activeModel = nextActiveModel = lastDestroyedPlayer = null;
        nextActiveModelTimestamp = lastDestroyedPlayerTimestamp = roomEndTimestamp = float.MaxValue;
    }

    /// <summary>
    /// The first ping comes one period after connecting.
    /// </summary>
    private void handleConnectionEstablished()
    {
        UserAuthorizeModel userAuthorizeModel = Utils.getUserAuthorizeModel();

        lastPingTimestamp = Utils.getTimestamp();

        onAuthorize(userAuthorizeModel);
    }

    /// <summary>
    /// Beyond the room, a drop also clears metadata and stops pinging until the next connection.
    /// </summary>
    private void handleConnectionDropped(Constants.DisconnectReason reason)
    {
        dispose();

        metadataModel = null;

        lastPingTimestamp = float.MaxValue;
    }

    /// <summary>
    /// True mutes the global audio listener (volume 0) and false restores volume 1; other keys are
    /// ignored.
    /// </summary>
    private void handlePropertyChanged(string name, object value)
    {
        if (name == PersistenceHandler.KEY_SOUND_DISABLED)
        {
            bool soundDisabled = (bool) value;
            AudioListener.volume = soundDisabled ? 0 : 1;
        }
    }

    /// <summary>
    /// Each command's payload is cast to the type that command carries, and a mismatched payload
    /// throws InvalidCastException. Commands that touch the room expect ROOM_STATE to have set
    /// roomStateModel.
    /// </summary>
    private void handleServerCommand(Constants.ServerCommandType type, object data)
    {
        switch (type)
        {
            case Constants.ServerCommandType.METADATA:
            {
                metadataModel = (MetadataModel) data;
                break;
            }

            case Constants.ServerCommandType.USER_JOIN:
            {
                UserModel userModel = (UserModel) data;
                fillEmptyUsername(userModel);
                // Dictionary.Add throws if the id is already present, and ROOM_USERS must have set
                // roomUsersModel first.
                roomUsersModel.users.Add(userModel.id, userModel);

                break;
            }

            case Constants.ServerCommandType.USER_AUTHORIZE:
            {
                string token = (string) data;
                // Persisting the token also raises onPropertyChanged with the token key.
                PersistenceHandler.setStringProperty(PersistenceHandler.KEY_TOKEN, token);

                break;
            }

            case Constants.ServerCommandType.USER_PURCHASES:
            {
                List<PurchaseModel> purchases = (List<PurchaseModel>) data;
                // With merge false, the server's list replaces the stored purchases.
                PersistenceHandler.setPurchases(purchases, false);

                break;
            }

            case Constants.ServerCommandType.USER_QUIT:
            {
                int userId = (int) data;
                // A quit that arrives before ROOM_USERS is ignored.
                if (roomUsersModel == null) break;
                roomUsersModel.users.Remove(userId);

                // When the local user quits, the whole room is disposed.
                if (userId == roomUsersModel.currentUserModel.id)
                {
                    dispose();
                }
                break;
            }

            case Constants.ServerCommandType.ROOM_USERS:
            {
                roomUsersModel = (RoomUsersModel) data;
                foreach (KeyValuePair<int, UserModel> pair in roomUsersModel.users)
                {
                    // Names are filled here, so players that copy their username from these users
                    // later get the placeholder rather than a blank.
                    fillEmptyUsername(pair.Value);
                }

                break;
            }

            case Constants.ServerCommandType.ROOM_STATE:
            {
                roomStateModel = (RoomStateModel) data;
                // The coordinate index and player list are rebuilt from models, overwriting
                // whatever the payload held.
                roomStateModel.modelsByCoordinate = new Dictionary<GameObjectKey, List<BaseModel>>();
                roomStateModel.playerModels = new List<PlayerModel>();

                foreach (KeyValuePair<int, BaseModel> pair in roomStateModel.models)
                {
                    BaseModel baseModel = pair.Value;
                    switch (baseModel.type)
                    {
                        case Constants.ModelType.PLAYER:
                        {
                            PlayerModel playerModel = (PlayerModel) baseModel;
                            // Player initialization reads metadataModel and roomUsersModel, so
                            // both must already be set.
                            initializePlayerModel(playerModel);
                            break;
                        }

                        case Constants.ModelType.HEALTH:
                        {
                            roomStateModel.healthModel = (BasePowerupModel) baseModel;
                            break;
                        }
                    }

                    // Every model, whatever its type, is indexed under its (i, j) cell.
                    addModelToModelsByCoordinate(baseModel);
                }

                // Only the timestamp is scheduled, with no pending model, so the next Update runs
                // handleActivePlayerChanged and picks the local player if it is alive.
                nextActiveModelTimestamp = Utils.getTimestamp() - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS;

                break;
            }

            case Constants.ServerCommandType.ROOM_OVERTIME:
            {
                roomStateModel.overtime = true;
                break;
            }

            case Constants.ServerCommandType.ROOM_END:
            {
                RoomEndModel roomEndModel = (RoomEndModel) data;
                roomStateModel.winnerPlayerId = roomEndModel.winnerPlayerId;
                roomStateModel.ended = true;

                float time = Utils.getTimestamp();
                // Starts the delayed winner check in Update.
                roomEndTimestamp = time;

                // If a non-active player was destroyed within the last 0.25 s, it becomes the next
                // model. Example: destroyed at t=10.0 and ROOM_END at 10.2 gives 9.95 ≤ 10.0, so
                // it switches; at 10.3, 10.05 > 10.0, so it does not.
                if (lastDestroyedPlayer != null && time >= lastDestroyedPlayerTimestamp && time - 0.25f <= lastDestroyedPlayerTimestamp)
                {
                    nextActiveModel = lastDestroyedPlayer;
                    nextActiveModelTimestamp = time - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS;
                }

                break;
            }

            case Constants.ServerCommandType.OBJECT_SPAWN:
            {
                BaseModel baseModel = (BaseModel) data;
                // Assigning through the indexer replaces a model with the same id instead of
                // throwing.
                roomStateModel.models[baseModel.id] = baseModel;

                addModelToModelsByCoordinate(baseModel);

                switch (baseModel.type)
                {
                    case Constants.ModelType.PLAYER:
                    {
                        PlayerModel playerModel = (PlayerModel) baseModel;
                        initializePlayerModel(playerModel);

                        // Spawning the local player schedules it as the active model. Outside the
                        // tutorial, it also adds one to the persisted count of started rooms.
                        if (roomStateModel.currentPlayerModel == playerModel)
                        {
                            nextActiveModel = playerModel;
                            nextActiveModelTimestamp = Utils.getTimestamp() - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS;

                            if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL)
                            {
                                int roomsStarted = PersistenceHandler.getIntProperty(PersistenceHandler.KEY_ROOMS_STARTED);
                                roomsStarted++;
                                PersistenceHandler.setIntProperty(PersistenceHandler.KEY_ROOMS_STARTED, roomsStarted);
                            }
                        }
                        break;
                    }

                    case Constants.ModelType.HEALTH:
                    {
                        roomStateModel.healthModel = (BasePowerupModel) baseModel;
                        break;
                    }
                }

                break;
            }

            case Constants.ServerCommandType.OBJECT_ACTIVATE:
            {
                int id = (int) data;
                // The indexer throws KeyNotFoundException for an unknown id; only tiles react, by
                // becoming active.
                BaseModel baseModel = roomStateModel.models[id];

                switch (baseModel.type)
                {
                    case Constants.ModelType.TILE:
                    {
                        TileModel tileModel = (TileModel) baseModel;
                        tileModel.inactive = false;
                        break;
                    }
                }

                break;
            }

            case Constants.ServerCommandType.OBJECT_DESTROY:
            {
                ObjectDestroyModel objectDestroyModel = (ObjectDestroyModel) data;
                // The model leaves the id map and its cell list. A player stays in playerModels
                // flagged destroyed, and handleActivePlayerChanged skips it there.
                BaseModel baseModel = roomStateModel.models[objectDestroyModel.objectId];
                roomStateModel.models.Remove(objectDestroyModel.objectId);

                GameObjectKey key = new GameObjectKey(baseModel.i, baseModel.j);
                roomStateModel.modelsByCoordinate[key].Remove(baseModel);

                // The shared payload object is filled with the destroyed model, so subscribers
                // invoked after this one can read it.
                objectDestroyModel.objectModel = baseModel;

                baseModel.destroyed = true;
                baseModel.destroyType = objectDestroyModel.destroyType;

                switch (baseModel.type)
                {
                    case Constants.ModelType.PLAYER:
                    {
                        int playerCounter = 0;
                        foreach (PlayerModel playerModel in roomStateModel.playerModels)
                        {
                            if (playerModel.destroyed || playerModel.ghost) continue;
                            playerCounter++;
                        }

                        // The active player is excluded, so the camera does not schedule a cut to
                        // itself. Ghosts are excluded as well, and so is a player that disappeared
                        // (its user quit): its object is released at once, so a cut at room end
                        // would find none.
                        if (baseModel != activeModel && !((PlayerModel) baseModel).ghost && objectDestroyModel.destroyType != Constants.ObjectDestroyType.DISAPPEARED)
                        {
                            // Stored with its time for the 0.25 s window in ROOM_END;
                            // activateNextActiveModel clears it.
                            lastDestroyedPlayer = baseModel;
                            lastDestroyedPlayerTimestamp = Utils.getTimestamp();
                        }

                        break;
                    }

                    case Constants.ModelType.HEALTH:
                    {
                        // Clearing healthModel stops Update's delay countdown.
                        roomStateModel.healthModel = null;
                        break;
                    }
                }

                break;
            }

            case Constants.ServerCommandType.POWERUP_COUNT_CHANGE:
            {
                PowerupCountChangeModel powerupCountChangeModel = (PowerupCountChangeModel) data;
                PlayerModel playerModel = (PlayerModel) roomStateModel.models[powerupCountChangeModel.playerId];

                playerModel.powerups[powerupCountChangeModel.type] = powerupCountChangeModel.powerupCount;
                // The multiplier is recomputed from the SPEED count after any powerup change.
                // Example: 2 speed powerups with a boost of 0.1 give 1 + 2 × 0.1 = 1.2.
                playerModel.speedMultiplier = 1 + (playerModel.powerups[Constants.PowerupType.SPEED] * metadataModel.speedPowerupBoost);

                break;
            }

            case Constants.ServerCommandType.PLAYER_TURNED_GHOST:
            {
                PlayerTurnedGhostModel playerTurnedGhostModel = (PlayerTurnedGhostModel) data;
                PlayerModel playerModel = (PlayerModel) roomStateModel.models[playerTurnedGhostModel.playerId];

                playerModel.ghost = true;
                // The server's remaining time overrides the local countdown that Update maintains.
                playerModel.remainingTime = playerTurnedGhostModel.remainingTime;

                break;
            }

            case Constants.ServerCommandType.PLAYER_CAME_TO_LIFE:
            {
                PlayerInteractionModel playerInteractionModel = (PlayerInteractionModel) data;
                PlayerModel playerModel = (PlayerModel) roomStateModel.models[playerInteractionModel.playerId];

                // remainingTime is left as it is; Update stops decrementing it once ghost is
                // false.
                playerModel.ghost = false;

                break;
            }
        }
    }
    
    private void fillEmptyUsername(UserModel userModel)
    {
        // A whitespace-only name counts as empty and gets the placeholder.
        if (userModel.username.Trim().Equals(string.Empty)) userModel.username = "<no name>";
    }
    
    /// <summary>
    /// The cell list is created on first use, so several models can share one cell.
    /// </summary>
    private void addModelToModelsByCoordinate(BaseModel baseModel)
    {
        GameObjectKey key = new GameObjectKey(baseModel.i, baseModel.j);
        if (!roomStateModel.modelsByCoordinate.ContainsKey(key))
        {
            roomStateModel.modelsByCoordinate.Add(key, new List<BaseModel>());
        }
        roomStateModel.modelsByCoordinate[key].Add(baseModel);
    }

    /// <summary>
    /// The player is turned to face the point (0.5, 0.5), since the vector runs from the player's
    /// position to it. Both rotation and targetRotation get that value, so no turn is animated at
    /// spawn.
    /// </summary>
    private void initializePlayerModel(PlayerModel playerModel)
    {
        float originX = 0.5f;
        float dX = originX - playerModel.x;
        float dY = originX - playerModel.y;
        Constants.Direction direction = Utils.getDirection(new Vector2(dX, dY));
        float rotation = Utils.getRotation(direction);

        playerModel.rotation = playerModel.targetRotation = rotation;
        // Same formula as POWERUP_COUNT_CHANGE, so the spawn speed reflects powerups already held.
        playerModel.speedMultiplier = 1 + (playerModel.powerups[Constants.PowerupType.SPEED] * metadataModel.speedPowerupBoost);

        // The player whose user id matches the local user becomes currentPlayerModel; this needs
        // currentUserModel to be set.
        if (playerModel.userId == roomUsersModel.currentUserModel.id)
        {
            roomStateModel.currentPlayerModel = playerModel;
            Debug.Log("current player model found");
        }

        // A user missing from the room list leaves roomUserId and username unchanged.
        if (roomUsersModel.users.ContainsKey(playerModel.userId))
        {
            UserModel userModel = roomUsersModel.users[playerModel.userId];
            playerModel.roomUserId = userModel.roomUserId;
            playerModel.username = userModel.username;
        }

        // This is the only place players enter playerModels, for ROOM_STATE and OBJECT_SPAWN
        // alike.
        roomStateModel.playerModels.Add(playerModel);
    }
}
