using System;
using DG.Tweening;
using TMPro;
using UnityEngine;

/// <summary>
/// Slides the active player's powerup panel in from the screen edge and keeps its count labels in
/// step with server commands; hidden in the tutorial until the intro ends, and in classic mode only
/// while the player holds at least one powerup.
/// </summary>
public class PowerupsContainerHandler : MonoBehaviour
{
    private MetadataModel metadataModel;

    private RoomUsersModel roomUsersModel;

    private RoomStateModel roomStateModel;

    /// <summary>
    /// Initial object position, which will be the inverse of <see cref="targetAnchoredPosition"/>.
    /// </summary>
    private Vector2 initialAnchoredPosition;

    /// <summary>
    /// Target object position, which will be the inverse of <see cref="initialAnchoredPosition"/>.
    /// </summary>
    private Vector2 targetAnchoredPosition;

    /// <summary>
    /// Whether the powerups should be shown or not. This is only relevant for the classic game mode, though.
    /// </summary>    
    private bool shouldShowPowerups;

    private void Awake()
    {
        // Static events hold this instance until OnDestroy unsubscribes it.
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
        AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
        ModelsUpdateHandler.onActiveModelChanged += handleActiveModelChanged;
        PersistenceHandler.onPropertyChanged += handlePropertyChanged;

        // Runs once at startup so the anchors and the two slide positions exist before any toggle
        // call; this also starts the panel hidden.
        handleOrientationReversed(PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_ORIENTATION_REVERSED));
    }

    private void OnDestroy()
    {
        ServerCommandDecodeHandler.onCommandReceived -= handleServerCommand;
        AbstractCommunicationHandler.onConnectionDropped -= handleConnectionDropped;
        ModelsUpdateHandler.onActiveModelChanged -= handleActiveModelChanged;
        PersistenceHandler.onPropertyChanged -= handlePropertyChanged;
    }

    /// <summary>
    /// Resets all powerup count labels and clears the room users and room state models.
    /// </summary>
    private void dispose()
    {
        // Each enum member name must match a child object with a "Label" child, or Find returns
        // null and the chain throws.
        foreach (Constants.PowerupType powerupType in Enum.GetValues(typeof(Constants.PowerupType)))
        {
            // resetting powerup count
            transform.Find(powerupType.ToString()).Find("Label").GetComponent<TextMeshProUGUI>().text = "x0";
        }

        roomUsersModel = null;
        roomStateModel = null;
    }

    /// <summary>
    /// Toggles whether the object is visible or not with a transition effect.
    /// </summary>
    /// <param name="visible">Whether object should be shown or not</param>
    /// <param name="duration">Duration of transition effect, in seconds</param>
    private void toggle(bool visible, float duration = 0.5f)
    {
        // Hiding is always allowed, but showing is refused while shouldShowPowerups is false, so a
        // tutorial room or a classic room with no powerups never slides the panel in.
        if (!shouldShowPowerups && visible)
        {
            return;
        }

        RectTransform rectTransform = GetComponent<RectTransform>();
        // Kills any running slide first so a quick show then hide cannot leave two tweens fighting
        // over the position.
        rectTransform.DOKill();
        rectTransform.DOAnchorPos(visible ? initialAnchoredPosition : targetAnchoredPosition, duration).SetEase(Ease.InOutBack);
    }

    /// <summary>
    /// Disposes everything and hides the powerups container immediately whenever connection is dropped.
    /// Also clears the reference to the metadata model.
    /// </summary>
    private void handleConnectionDropped(Constants.DisconnectReason reason)
    {
        dispose();
        // Zero duration snaps the panel off screen with no animation.
        toggle(false, 0);

        metadataModel = null;
    }

    /// <summary>
    /// Handles user interface update to act as the new active player.
    /// </summary>
    /// <param name="activeModel">Active model</param>
    private void handleActiveModelChanged(BaseModel activeModel)
    {
        // Reads roomStateModel without a null check, so this relies on ROOM_STATE arriving before
        // any active model change.
        toggle(!roomStateModel.ended && roomStateModel.currentPlayerModel == activeModel && !roomStateModel.currentPlayerModel.ghost);
    }

    /// <summary>
    /// Handles received server commands.
    /// </summary>
    /// <param name="data">Server command data</param>
    private void handleServerCommand(Constants.ServerCommandType type, System.Object data)
    {
        switch (type)
        {
            case Constants.ServerCommandType.METADATA: // keeps the metadata received when joining a room
                metadataModel = (MetadataModel)data;
                break;
            case Constants.ServerCommandType.USER_QUIT: // when the user quits a room normally, it should also dispose without waiting for the serverside to drop the connection
                int userId = (int)data;
                if (roomUsersModel == null) break;
                if (userId == roomUsersModel.currentUserModel.id)
                {
                    dispose();
                }
                break;
            case Constants.ServerCommandType.ROOM_USERS:
                roomUsersModel = (RoomUsersModel)data;
                break;
            case Constants.ServerCommandType.ROOM_STATE:
                roomStateModel = (RoomStateModel)data;
                // Only the tutorial starts with showing blocked; classic mode recomputes the flag
                // from the counts in evaluatePowerups.
                shouldShowPowerups = roomStateModel.gameMode != Constants.GameMode.TUTORIAL;
                break;
            case Constants.ServerCommandType.ROOM_END:
                toggle(false);
                break;
            case Constants.ServerCommandType.POWERUP_COUNT_CHANGE:
                PowerupCountChangeModel powerupCountChangeModel = (PowerupCountChangeModel)data;
                // Only the current player's count changes matter, because the labels show that
                // player alone.
                if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == powerupCountChangeModel.playerId)
                {
                    evaluatePowerups();
                }
                break;
            case Constants.ServerCommandType.PLAYER_TURNED_GHOST:
                PlayerTurnedGhostModel playerTurnedGhostModel = (PlayerTurnedGhostModel)data;
                if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerTurnedGhostModel.playerId)
                {
                    toggle(false);
                }
                break;
            case Constants.ServerCommandType.PLAYER_CAME_TO_LIFE:
                PlayerInteractionModel playerInteractionModel = (PlayerInteractionModel)data;
                if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerInteractionModel.playerId)
                {
                    toggle(true);
                }
                break;
            case Constants.ServerCommandType.OBJECT_SPAWN: // on tutorial room, it must show powerups after finishing intro step
                BaseModel baseModel = (BaseModel)data;
                // Compared by reference, so the spawned object must be the same instance the room
                // state holds.
                if (roomStateModel.currentPlayerModel == baseModel)
                {
                    evaluatePowerups();
                }
                break;
            case Constants.ServerCommandType.OBJECT_DESTROY: // on tutorial room, it must hide powerups when game starts
                ObjectDestroyModel objectDestroyModel = (ObjectDestroyModel)data;
                // The object id is compared against the player id, so a destroyed object hides the
                // panel only when it is the current player.
                if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == objectDestroyModel.objectId)
                {
                    toggle(false);
                }
                break;
        }
    }

    /// <summary>
    /// Handles processed property.
    /// </summary>
    /// <param name="name">Processed property name</param>
    /// <param name="value">Processed property value</param>
    private void handlePropertyChanged(String name, System.Object value)
    {
        if (name == PersistenceHandler.KEY_ORIENTATION_REVERSED) // when orientation reversal is changed, it must update alignments
        {
            bool orientationReversed = (bool)value;
            handleOrientationReversed(orientationReversed);
        }
    }

    private void handleOrientationReversed(bool orientationReversed)
    {
        RectTransform rectTransform = GetComponent<RectTransform>();
        Rect rect = rectTransform.rect;

        // Reversed orientation docks the panel to the right edge and normal orientation to the
        // left, both 65% up the screen.
        rectTransform.pivot = orientationReversed ? new Vector2(1, 0.5f) : new Vector2(0, 0.5f);
        rectTransform.anchorMax = rectTransform.anchorMin = orientationReversed ? new Vector2(1, 0.65f) : new Vector2(0, 0.65f);
        // Keeps the current size and leaves a 10 unit margin from the edge; a panel 200 wide ends
        // up from x = -210 to x = -10 when reversed.
        rectTransform.offsetMin = orientationReversed ? new Vector2(rect.width * -1 - 10, rect.height / -2) : new Vector2(10, rect.height / -2);
        rectTransform.offsetMax = orientationReversed ? new Vector2(-10, rect.height / 2) : new Vector2(rect.width + 10, rect.height / 2);

        // The docked position is the shown spot, and the hidden spot is 100 units further toward
        // the edge: -100 on the left, +100 on the right.
        initialAnchoredPosition = targetAnchoredPosition = rectTransform.anchoredPosition;
        targetAnchoredPosition.x += orientationReversed ? 100 : -100;

        // A reposition always ends hidden; the next toggle(true) brings it back.
        toggle(false, 0);
    }

    /// <summary>
    /// Evaluates powerups and also whether user interface for this game mode should be shown or not.
    /// </summary>
    private void evaluatePowerups()
    {
        bool hasPowerups = false;

        foreach (Constants.PowerupType powerupType in Enum.GetValues(typeof(Constants.PowerupType)))
        {
            // The powerups map must hold every PowerupType key, or the indexer throws.
            int count = roomStateModel.currentPlayerModel.powerups[powerupType];

            transform.Find(powerupType.ToString()).Find("Label").GetComponent<TextMeshProUGUI>().text = "x" + count;

            if (roomStateModel.currentPlayerModel.powerups[powerupType] > 0)
            {
                hasPowerups = true;
            }
        }

        // Outside classic mode the panel shows from the player's spawn, whatever the counts.
        if (roomStateModel.gameMode == Constants.GameMode.CLASSIC) // only for classic game mode, turns off visibility if evaluation returns no powerup available
        {
            shouldShowPowerups = hasPowerups;
            toggle(shouldShowPowerups);
        }
        else
        {
            shouldShowPowerups = true;
            toggle(true);
        }
    }
}
