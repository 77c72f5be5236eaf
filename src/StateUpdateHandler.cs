/*
 * Moves and turns player models smoothly between server state snapshots. STATE_UPDATE snapshots
 * are appended to a pruned timeline. Update renders at a time delayed by
 * SERVER_INTERPOLATION_DELAY_SECONDS, picks the snapshot pair around that time and interpolates a
 * target position. It then eases each player toward that target, moving it between cell lists in
 * modelsByCoordinate when it changes cell. ROOM_STATE enables the component and disposing the room
 * disables it.
 */
using System.Collections.Generic;
using UnityEngine;

public class StateUpdateHandler : MonoBehaviour
{
    /// <summary>
    /// Each gain is the fraction of the remaining error closed per second. With gain 9 and 1/60 s
    /// frames, 15% of the gap is closed each frame.
    /// </summary>
    private const float playerMovementErrorKpps = 9;
    private const float playerRotationErrorKpps = 2.85f;

    private MetadataModel metadataModel;
    private RoomUsersModel roomUsersModel;
    private RoomStateModel roomStateModel;

    private List<StateUpdateModel> stateUpdatesTimeline;

    private void Awake()
    {
        stateUpdatesTimeline = new List<StateUpdateModel>();

        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
        AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;

        // It stays disabled until ROOM_STATE supplies roomStateModel, because Update reads it.
        enabled = false;
    }

    private void Update()
    {
        StateUpdateModel previousStateUpdate = null;
        StateUpdateModel nextStateUpdate = null;

        float time = Utils.getTimestamp() - Constants.SERVER_INTERPOLATION_DELAY_SECONDS;

        if (stateUpdatesTimeline.Count < 2) return;

        // Walks back from the newest pair and stops at the pair that brackets the render time, or
        // at once if the newest snapshot is already behind it (then the fraction exceeds 1). If no
        // pair brackets it, the loop ends on the oldest pair.
        for (int index = stateUpdatesTimeline.Count - 1; index > 0; index--)
        {
            previousStateUpdate = stateUpdatesTimeline[index - 1];
            nextStateUpdate = stateUpdatesTimeline[index];

            if (nextStateUpdate.timestamp >= time && previousStateUpdate.timestamp < time)
            {
                break;
            }

            if (nextStateUpdate.timestamp < time)
            {
                break;
            }
        }

        foreach (PlayerModel playerModel in roomStateModel.playerModels)
        {
            if (!previousStateUpdate.stateUpdatePlayerModels.ContainsKey(playerModel.id) || !nextStateUpdate.stateUpdatePlayerModels.ContainsKey(playerModel.id)) continue;

            StateUpdatePlayerModel previousState = previousStateUpdate.stateUpdatePlayerModels[playerModel.id];
            StateUpdatePlayerModel nextState = nextStateUpdate.stateUpdatePlayerModels[playerModel.id];

            int i = playerModel.i, j = playerModel.j;

            // The fraction divides by the metadata's snapshot spacing, not the pair's timestamp
            // difference. Example: prev x=2, next x=3, 0.05 s past prev with 0.1 s spacing gives
            // 2.5.
            float updatedX = previousState.x + (nextState.x - previousState.x) * (time - previousStateUpdate.timestamp) / metadataModel.stateUpdateDelaySeconds;
            float updatedY = previousState.y + (nextState.y - previousState.y) * (time - previousStateUpdate.timestamp) / metadataModel.stateUpdateDelaySeconds;

            // Example: a 0.6-unit error with gain 9 and a 1/60 s frame moves 0.09 this frame.
            float stepX = (updatedX - playerModel.x) * playerMovementErrorKpps * Time.deltaTime;
            float stepY = (updatedY - playerModel.y) * playerMovementErrorKpps * Time.deltaTime;

            playerModel.x += stepX;
            playerModel.y += stepY;

            // Row i follows y and column j follows x, matching how models are keyed by cell.
            playerModel.i = (int) System.Math.Floor(playerModel.y);
            playerModel.j = (int) System.Math.Floor(playerModel.x);

            // Hit points and directions come from the newer snapshot without smoothing.
            playerModel.hitpoints = nextState.hitpoints;

            playerModel.direction = nextState.direction;
            playerModel.nextDirection = nextState.nextDirection;

            // The old cell list is expected to exist, since the player was indexed there.
            if (playerModel.i != i || playerModel.j != j)
            {
                GameObjectKey oldKey = new GameObjectKey(i, j);
                roomStateModel.modelsByCoordinate[oldKey].Remove(playerModel);

                GameObjectKey newKey = new GameObjectKey(playerModel.i, playerModel.j);
                if (!roomStateModel.modelsByCoordinate.ContainsKey(newKey))
                {
                    roomStateModel.modelsByCoordinate.Add(newKey, new List<BaseModel>());
                }
                roomStateModel.modelsByCoordinate[newKey].Add(playerModel);
            }

            // With no direction, the player keeps turning toward the last target.
            float targetRotation;
            if (playerModel.direction != Constants.Direction.NONE)
            {
                targetRotation = Utils.getRotation(playerModel.direction);
                playerModel.targetRotation = targetRotation;
            }
            else
            {
                targetRotation = playerModel.targetRotation;
            }

            float rotationDelta = Mathf.DeltaAngle(playerModel.rotation, targetRotation);

            // When a queued next direction exists and the needed turn exceeds 90 degrees, the turn
            // is flipped if its sign differs from the turn toward the next direction. Example:
            // -180 to the target and +90 to the next direction give a turn of +180.
            if (playerModel.nextDirection != Constants.Direction.NONE && System.Math.Abs(rotationDelta) > 90)
            {
                float nextTargetRotation = Utils.getRotation(playerModel.nextDirection);
                float nextRotationDelta = Mathf.DeltaAngle(playerModel.rotation, nextTargetRotation);

                if (rotationDelta / System.Math.Abs(rotationDelta) != nextRotationDelta / System.Math.Abs(nextRotationDelta))
                {
                    rotationDelta *= -1;
                }
            }

            // Rotation eases like position and is scaled by speedMultiplier, so speed powerups
            // also turn faster.
            float rotationStep = rotationDelta * playerRotationErrorKpps * Time.deltaTime;
            rotationStep *= playerModel.speedMultiplier;

            playerModel.rotation += rotationStep;
        }
    }

    private void dispose()
    {
        // Clearing the timeline keeps snapshots from one room out of the next.
        stateUpdatesTimeline.Clear();

        roomUsersModel = null;
        roomStateModel = null;

        enabled = false;
    }

    private void handleConnectionDropped(Constants.DisconnectReason reason)
    {
        dispose();

        metadataModel = null;
    }

    private void handleServerCommand(Constants.ServerCommandType type, object data)
    {
        switch (type)
        {
            case Constants.ServerCommandType.METADATA:
            {
                metadataModel = (MetadataModel) data;
                break;
            }

            case Constants.ServerCommandType.USER_QUIT:
            {
                int userId = (int) data;
                if (roomUsersModel == null) break;

                if (userId == roomUsersModel.currentUserModel.id)
                {
                    dispose();
                }

                break;
            }

            case Constants.ServerCommandType.ROOM_USERS:
            {
                roomUsersModel = (RoomUsersModel) data;
                break;
            }

            case Constants.ServerCommandType.ROOM_STATE:
            {
                roomStateModel = (RoomStateModel) data;
                enabled = true;

                break;
            }

            case Constants.ServerCommandType.STATE_UPDATE:
            {
                StateUpdateModel stateUpdateModel = data as StateUpdateModel;
                stateUpdatesTimeline.Add(stateUpdateModel);

                // The two newest snapshots are always kept. An older one is dropped when its
                // successor is already more than 0.01 s behind the render time. Example:
                // timestamps 1, 2, 3, 4 at render time 3.5 leave 3 and 4.
                if (stateUpdatesTimeline.Count > 2)
                {
                    float time = Utils.getTimestamp() - Constants.SERVER_INTERPOLATION_DELAY_SECONDS - 0.01f;
                    for (int index = stateUpdatesTimeline.Count - 3; index >= 0; index--)
                    {
                        if (stateUpdatesTimeline[index + 1].timestamp < time)
                        {
                            stateUpdatesTimeline.RemoveAt(index);    
                        }
                    }
                }

                break;
            }

            case Constants.ServerCommandType.ROOM_END:
            {
                // The newest snapshot is frozen with no directions and stored twice. Update then
                // interpolates between identical states, and players settle there.
                if (stateUpdatesTimeline.Count > 0)
                {
                    StateUpdateModel stateUpdateModel = stateUpdatesTimeline[stateUpdatesTimeline.Count - 1];
                    foreach (KeyValuePair<int, StateUpdatePlayerModel> pair in stateUpdateModel.stateUpdatePlayerModels)
                    {
                        StateUpdatePlayerModel playerState = pair.Value;

                        playerState.nextDirection = playerState.direction = Constants.Direction.NONE;
                    }
                    stateUpdatesTimeline.Clear();
                    stateUpdatesTimeline.Add(stateUpdateModel);
                    stateUpdatesTimeline.Add(stateUpdateModel);
                }

                break;
            }
        }
    }
}
