/*
 * Shows one announcement label at a time from a queue that is fed by server commands, connection
 * drops and tutorial events. Each handler clones a template label through addPendingLabel into
 * pendingLabels. Update moves the head of that queue into currentLabel and tweens it in. It tweens
 * the label out when its duration runs out, or, for a zero-duration label, as soon as another
 * label is waiting. Handlers end a showing label early by setting its duration to the time it has
 * already been shown. The main container slides between an initial, a lowered and a centered
 * position, and dispose empties the queue, the users and the models.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LabelsContainerHandler : MonoBehaviour
{
    /// <summary>
    /// Length in seconds of every DOTween animation here, for both the label tweens and the
    /// container tweens.
    /// </summary>
    private const float tweenDuration = 0.5f;
    /// <summary>
    /// Each *Origin field is a template that addPendingLabel clones. The clone takes the template's
    /// name, so Update and the toggle handlers can match labels by name.
    /// </summary>
    public Transform welcomeTutorialOrigin;
    public Transform introTutorialOrigin;
    public Transform moveMobileTutorialLabelOrigin;
    public Transform moveDesktopTutorialLabelOrigin;
    public Transform followGreenLineTutorialLabelOrigin;
    public Transform goToGreenTileTutorialLabelOrigin;
    public Transform continueForwardTutorialLabelOrigin;
    public Transform bombMobileTutorialLabelOrigin;
    public Transform bombDesktopTutorialLabelOrigin;
    public Transform runAwayFromBombTutorialOrigin;
    public Transform bombTheOtherPlayerTutorialLabelOrigin;
    public Transform ghostTutorialLabelOrigin;
    public Transform ghostCatchBackTutorialLabelOrigin;
    public Transform bombPowerupTutorialLabelOrigin;
    public Transform flamePowerupTutorialLabelOrigin;
    public Transform speedPowerupTutorialLabelOrigin;
    public Transform youDiedTutorialLabelOrigin;
    public Transform congratulationsTutorialLabelOrigin;
    public Transform endingTutorialLabelOrigin;
    public Transform waitingLabelOrigin;
    public Transform spawningLabelOrigin;
    public Transform userJoinLabelOrigin;
    public Transform fellLabelOrigin;
    public Transform terminatedLabelOrigin;
    public Transform suicideLabelOrigin;
    public Transform failedGhostLabelOrigin;
    public Transform winLabelOrigin;
    public Transform turnedHimselfIntoGhostLabelOrigin;
    public Transform turnedIntoGhostLabelOrigin;
    public Transform cameToLifeLabelOrigin;
    public Transform healthSpawnedLabelOrigin;
    public Transform healthTakenLabelOrigin;
    public Transform destroyOtherPlayersLabelOrigin;
    public Transform catchAlivePlayerLabelOrigin;
    public Transform hurryUpLabelOrigin;
    /// <summary>
    /// Child named "MainContainer", found in Awake; every cloned label is parented to it.
    /// </summary>
    private Transform mainContainer;
    /// <summary>
    /// Resting position of the container; moveMainContainer(0) returns to it.
    /// </summary>
    private Vector2 mainContainerInitialAnchoredPosition;
    /// <summary>
    /// Initial position moved 50 units down; used by moveMainContainer(1).
    /// </summary>
    private Vector2 mainContainerLoweredAnchoredPosition;
    /// <summary>
    /// Initial x, with y set to minus a quarter of this object's rect height; used by
    /// moveMainContainer(2).
    /// </summary>
    private Vector2 mainContainerCenteredAnchoredPosition;
    /// <summary>
    /// Label now on screen, or null when none is showing.
    /// </summary>
    private Transform currentLabel;
    /// <summary>
    /// Time currentLabel became visible. It is kept at float.MaxValue whenever no label is showing.
    /// </summary>
    private float currentLabelTimestamp;
    /// <summary>
    /// FIFO of inactive clones waiting to be shown; index 0 is shown next.
    /// </summary>
    private List<Transform> pendingLabels;
    /// <summary>
    /// Users by id, filled by ROOM_USERS and USER_JOIN and emptied by dispose.
    /// </summary>
    private Dictionary<int, UserModel> users;
    private RoomUsersModel roomUsersModel;
    private RoomStateModel roomStateModel;
    /// <summary>
    /// Gates moveMainContainer(1). ROOM_STATE sets it to true outside tutorial mode, and the BOMB,
    /// FOE and GHOST tutorial toggles turn it on and off.
    /// </summary>
    private bool shouldLowerMainContainer;
    private void Awake()
    {
        // These are static events, so they stay attached while this object is inactive; this is
        // how ROOM_USERS can reactivate it.
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
        AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
        ModelsUpdateHandler.onActiveModelChanged += handleActiveModelChanged;
        TutorialGameModeHandler.onTutorialToggle += handleTutorialToggle;
        TutorialGameModeHandler.onHighlightTutorialObjectToggle += handleHighlightTutorialObjectToggle;
        TutorialGameModeHandler.onTutorialHintToggle += handleTutorialHintToggle;
        TutorialGameModeHandler.onTutorialIntroToggle += handleTutorialIntroToggle;
        TutorialGameModeHandler.onTutorialEndingToggle += handleTutorialEndingToggle;

        pendingLabels = new List<Transform>();
        users = new Dictionary<int, UserModel>();

        mainContainer = transform.Find("MainContainer");

        var rectTransform = GetComponent<RectTransform>();
        var mainContainerRectTransform = mainContainer.GetComponent<RectTransform>();

        // Vector2 is a struct, so all three fields start as independent copies of the same
        // position before two of them are adjusted.
        mainContainerInitialAnchoredPosition = mainContainerLoweredAnchoredPosition = mainContainerCenteredAnchoredPosition = mainContainerRectTransform.anchoredPosition;
        mainContainerLoweredAnchoredPosition.y -= 50f;
        // Example: a rect height of 800 gives a centered y of -200.
        mainContainerCenteredAnchoredPosition.y = rectTransform.rect.height / -4f;

        // Hidden until a ROOM_USERS command arrives.
        gameObject.SetActive(false);

        currentLabelTimestamp = float.MaxValue;
    }

    private void Update()
    {
        // One timestamp is read per frame and shared by the duration check below.
        var timestamp = Utils.getTimestamp();

        if (currentLabel != null)
        {
            var labelHandler = currentLabel.GetComponent<LabelHandler>();

            // When the next queued label has the same name as the one showing, the two are merged.
            // The current label's timer restarts and the queued clone is thrown away, even if its
            // formatted text differs. Only index 0 is checked, so one duplicate is absorbed per
            // frame.
            bool isRepeated = pendingLabels.Count > 0 && pendingLabels[0].name == currentLabel.name;
            if (isRepeated)
            {
                currentLabelTimestamp = timestamp;
                Transform newLabel = pendingLabels[0];
                pendingLabels.RemoveAt(0);
                Destroy(newLabel.gameObject);
            }

            // Current label duration.
            if (labelHandler.duration == 0f && pendingLabels.Count > 0 ||
                labelHandler.duration > 0f && timestamp - labelHandler.duration >= currentLabelTimestamp)
            {
                // Reached when a zero-duration label has a label waiting behind it, or when a
                // positive duration has passed. Example: duration 3 shown at timestamp 10 ends
                // once the timestamp reaches 13. A negative duration matches neither test.
                Transform previousLabel = currentLabel;
                // A local copy is captured because currentLabel is cleared before the fade-out
                // finishes; the object is destroyed only after the tween completes.
                tweenLabel(previousLabel, false).OnComplete(() => Destroy(previousLabel.gameObject));
                currentLabel = null;
                currentLabelTimestamp = float.MaxValue;

                // A lone player who is alive outside tutorial mode, with the room neither ended
                // nor in overtime and nothing else queued, gets the waiting label again, so it
                // keeps repeating.
                if (roomUsersModel != null && roomUsersModel.users.Count == 1 &&
                    roomStateModel.gameMode != Constants.GameMode.TUTORIAL &&
                    !roomStateModel.ended && !roomStateModel.overtime &&
                    roomStateModel.currentPlayerModel != null && !roomStateModel.currentPlayerModel.destroyed &&
                    pendingLabels.Count == 0)
                    addPendingLabel(waitingLabelOrigin);
            }
        }

        // Start new label if previous one finished and we have any pending labels.
        if (currentLabel == null && pendingLabels.Count > 0)
        {
            // The next label can start in the same frame that the previous one starts fading out.
            Transform label = pendingLabels[0];
            pendingLabels.RemoveAt(0);
            createLabel(label);
        }
    }

    /// <summary>
    /// 1 means lowered and 2 means centered; 0 and any other value mean the initial position. A
    /// request to lower is ignored while shouldLowerMainContainer is false.
    /// </summary>
    private void moveMainContainer(int position)
    {
        if (!shouldLowerMainContainer && position == 1)
            return;

        Vector2 mainContainerAnchoredPosition;

        switch (position)
        {
            default:
                mainContainerAnchoredPosition = mainContainerInitialAnchoredPosition;
                break;
            case 1:
                mainContainerAnchoredPosition = mainContainerLoweredAnchoredPosition;
                break;
            case 2:
                mainContainerAnchoredPosition = mainContainerCenteredAnchoredPosition;
                break;
        }

        RectTransform mainContainerRectTransform = mainContainer.GetComponent<RectTransform>();

        // Stops any container tween still running so the new one starts from the current position
        // without competing.
        mainContainerRectTransform.DOKill();
        mainContainerRectTransform.DOAnchorPos(mainContainerAnchoredPosition, tweenDuration).SetEase(Ease.InOutBack);
    }

    /// <summary>
    /// Drops the label when its tutorial flag does not match whether the room is in tutorial mode.
    /// Before ROOM_STATE, and after dispose, roomStateModel is null and every label is accepted.
    /// </summary>
    private void addPendingLabel(Transform labelOrigin, params string[] parameters)
    {
        if (roomStateModel != null && (roomStateModel.gameMode == Constants.GameMode.TUTORIAL) != labelOrigin.GetComponent<LabelHandler>().tutorial)
            return;

        var label = Instantiate(labelOrigin, mainContainer);
        // Copies the template's name onto the clone, since Instantiate adds a "(Clone)" suffix and
        // name matching would otherwise fail.
        label.name = labelOrigin.name;
        var labelTextComponent = label.Find("Label").GetComponent<TextMeshProUGUI>();
        // The template text is used as a composite format string, with parameters filling {0}, {1}
        // and so on. Example: "{0} fell" with "player1" gives "player1 fell". A placeholder index
        // beyond the parameters given makes string.Format throw FormatException.
        var labelString = string.Format(labelTextComponent.text, parameters);
        labelTextComponent.text = labelString;
        // Kept inactive until createLabel shows it.
        label.gameObject.SetActive(false);
        pendingLabels.Add(label);
    }

    /// <summary>
    /// Makes the label current, starts its timer from now and plays the fade-in.
    /// </summary>
    private void createLabel(Transform label)
    {
        currentLabel = label;
        currentLabelTimestamp = Utils.getTimestamp();
        currentLabel.gameObject.SetActive(true);
        tweenLabel(currentLabel, true);
    }

    /**
	 * Label tween used when created and destroyed.
	 */
    private Sequence tweenLabel(Transform label, bool fadeIn)
    {
        Sequence sequence = DOTween.Sequence();

        RectTransform labelRectTransform = label.GetComponent<RectTransform>();
        Vector2 labelAnchoredPosition = labelRectTransform.anchoredPosition;
        Vector2 labelScale = labelRectTransform.localScale;

        // Fade-in first snaps the label to transparent, 40 units lower and 85% scale, then
        // animates it up to its original position and scale. Fade-out starts from where the label
        // is and moves it 40 units higher while shrinking it to 85%.
        if (fadeIn)
        {
            var labelTextComponent = label.Find("Label").GetComponent<TextMeshProUGUI>();
            Color labelColor = labelTextComponent.color;
            labelColor.a = 0f;
            labelTextComponent.color = labelColor;
            labelAnchoredPosition.y -= 40f;
            labelRectTransform.anchoredPosition = labelAnchoredPosition;
            labelRectTransform.localScale = labelScale * 0.85f;
        }
        else
            labelScale *= 0.85f;

        labelAnchoredPosition.y += 40f;
        // Insert returns the sequence, so SetEase sets the ease of the whole sequence, not of the
        // single tween.
        sequence.Insert(0, labelRectTransform.DOAnchorPos(labelAnchoredPosition, tweenDuration)).SetEase(Ease.InOutCirc);
        sequence.Insert(0, labelRectTransform.DOScale(labelScale, tweenDuration)).SetEase(Ease.InOutCirc);
        // The fade targets the first child's text; fade-in reset the alpha on the child named
        // "Label".
        sequence.Insert(0, label.GetChild(0).GetComponent<TextMeshProUGUI>().DOFade(fadeIn ? 1 : 0, tweenDuration));
        // Plays this object's AudioSource when the sequence finishes.
        sequence.OnComplete(() =>
        {
            AudioSource labelAudioSource = GetComponent<AudioSource>();
            labelAudioSource.Play();
        });

        // Returned so callers can chain callbacks; Update uses this to destroy a label after its
        // fade-out.
        return sequence;
    }

    /// <summary>
    /// Destroys the showing label at once, with no tween, then empties the queue, forgets the users
    /// and models, and moves the container back to its initial position.
    /// </summary>
    private void dispose()
    {
        if (currentLabel != null)
        {
            Destroy(currentLabel.gameObject);
            currentLabel = null;
            currentLabelTimestamp = float.MaxValue;
        }

        // Queued clones are destroyed along with the list.
        foreach (Transform label in pendingLabels)
            Destroy(label.gameObject);
        pendingLabels.Clear();
        users.Clear();
        // With the models cleared, addPendingLabel no longer filters labels by tutorial mode.
        roomUsersModel = null;
        roomStateModel = null;

        moveMainContainer(0);
    }

    /// <summary>
    /// Clears everything and hides the container until the next ROOM_USERS.
    /// </summary>
    private void handleConnectionDropped(Constants.DisconnectReason reason)
    {
        dispose();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Lowers the container while the active model is the local player and the room has not ended;
    /// otherwise returns it to the initial position. Lowering still depends on
    /// shouldLowerMainContainer.
    /// </summary>
    private void handleActiveModelChanged(BaseModel baseModel)
    {
        bool shouldLower = !roomStateModel.ended && roomStateModel.currentPlayerModel == baseModel;
        moveMainContainer(shouldLower ? 1 : 0);
    }

    /// <summary>
    /// When shown, queues the hint for the tutorial step, using the mobile or desktop version where
    /// there is one. BOMB, FOE and GHOST allow lowering, and BOMB also lowers at once. When hidden,
    /// the matching label is ended early if it is showing.
    /// </summary>
    private void handleTutorialToggle(Constants.TutorialType tutorialType, bool visible)
    {
        if (visible)
        {
            switch (tutorialType)
            {
                case Constants.TutorialType.MOVE:
                    addPendingLabel(Utils.isRunningOnMobile() ? moveMobileTutorialLabelOrigin : moveDesktopTutorialLabelOrigin);
                    break;
                case Constants.TutorialType.BOMB:
                    addPendingLabel(Utils.isRunningOnMobile() ? bombMobileTutorialLabelOrigin : bombDesktopTutorialLabelOrigin);
                    shouldLowerMainContainer = true;
                    moveMainContainer(1);
                    break;
                case Constants.TutorialType.FOE:
                    shouldLowerMainContainer = true;
                    break;
                case Constants.TutorialType.GHOST:
                    addPendingLabel(ghostTutorialLabelOrigin);
                    shouldLowerMainContainer = true;
                    break;
            }
        }
        else
        {
            // The flags and the container are reset even when no label is shown.
            bool hasCurrentLabel = false;

            switch (tutorialType)
            {
                case Constants.TutorialType.MOVE:
                    hasCurrentLabel = currentLabel != null && ((currentLabel.name == moveMobileTutorialLabelOrigin.name) || (currentLabel.name == moveDesktopTutorialLabelOrigin.name));
                    break;
                case Constants.TutorialType.BOMB:
                    hasCurrentLabel = currentLabel != null && ((currentLabel.name == bombMobileTutorialLabelOrigin.name) || (currentLabel.name == bombDesktopTutorialLabelOrigin.name));
                    shouldLowerMainContainer = false;
                    moveMainContainer(0);
                    break;
                case Constants.TutorialType.FOE:
                    shouldLowerMainContainer = false;
                    break;
                case Constants.TutorialType.GHOST:
                    hasCurrentLabel = currentLabel != null && (currentLabel.name == ghostTutorialLabelOrigin.name);
                    shouldLowerMainContainer = false;
                    break;
            }

            // Setting duration to the time already shown makes Update remove the label next frame.
            // Example: shown at 20 and hidden at 23.5 gives duration 3.5, and 23.5 - 3.5 >= 20
            // holds. A queued copy that is not yet showing stays in the queue.
            if (hasCurrentLabel)
                currentLabel.GetComponent<LabelHandler>().duration = Utils.getTimestamp() - currentLabelTimestamp;
        }
    }

    /// <summary>
    /// FOE has a label when shown but none to end when hidden, so that label runs out its own
    /// duration.
    /// </summary>
    private void handleHighlightTutorialObjectToggle(Constants.TutorialType tutorialType, BaseModel baseModel, bool visible)
    {
        if (visible)
        {
            switch (tutorialType)
            {
                case Constants.TutorialType.MOVE:
                    addPendingLabel(followGreenLineTutorialLabelOrigin);
                    break;
                case Constants.TutorialType.BOMB:
                    addPendingLabel(goToGreenTileTutorialLabelOrigin);
                    break;
                case Constants.TutorialType.FOE:
                    addPendingLabel(bombTheOtherPlayerTutorialLabelOrigin);
                    break;
            }
        }
        else if (currentLabel != null)
        {
            // Stays false for tutorial types with no matching case, so nothing is cut short.
            bool hasCurrentLabel = false;

            switch (tutorialType)
            {
                case Constants.TutorialType.MOVE:
                    hasCurrentLabel = currentLabel.name == followGreenLineTutorialLabelOrigin.name;
                    break;
                case Constants.TutorialType.BOMB:
                    hasCurrentLabel = currentLabel.name == goToGreenTileTutorialLabelOrigin.name;
                    break;
            }

            if (hasCurrentLabel)
                currentLabel.GetComponent<LabelHandler>().duration = Utils.getTimestamp() - currentLabelTimestamp;
        }
    }

    /// <summary>
    /// NONE stands for the death hint, which shows the youDied label.
    /// </summary>
    private void handleTutorialHintToggle(Constants.TutorialType tutorialType, bool visible)
    {
        if (visible)
        {
            switch (tutorialType)
            {
                case Constants.TutorialType.NONE:
                    addPendingLabel(youDiedTutorialLabelOrigin);
                    break;
                case Constants.TutorialType.MOVE:
                    addPendingLabel(continueForwardTutorialLabelOrigin);
                    break;
                case Constants.TutorialType.BOMB:
                    addPendingLabel(runAwayFromBombTutorialOrigin);
                    break;
                case Constants.TutorialType.GHOST:
                    addPendingLabel(ghostCatchBackTutorialLabelOrigin);
                    break;
            }
        }
        else if (currentLabel != null)
        {
            // Each tutorial type maps to the hint label queued for it above.
            bool hasCurrentLabel = false;

            switch (tutorialType)
            {
                case Constants.TutorialType.NONE:
                    hasCurrentLabel = currentLabel.name == youDiedTutorialLabelOrigin.name;
                    break;
                case Constants.TutorialType.MOVE:
                    hasCurrentLabel = currentLabel.name == continueForwardTutorialLabelOrigin.name;
                    break;
                case Constants.TutorialType.BOMB:
                    hasCurrentLabel = currentLabel.name == runAwayFromBombTutorialOrigin.name;
                    break;
                case Constants.TutorialType.GHOST:
                    hasCurrentLabel = currentLabel.name == ghostCatchBackTutorialLabelOrigin.name;
                    break;
            }

            if (hasCurrentLabel)
                currentLabel.GetComponent<LabelHandler>().duration = Utils.getTimestamp() - currentLabelTimestamp;
        }
    }

    /// <summary>
    /// Queues the welcome label, with the local player's username as {0}, then the intro and move
    /// labels, and centers the container. It needs roomStateModel and its currentPlayerModel to be
    /// set.
    /// </summary>
    private void handleTutorialIntroToggle(bool visible)
    {
        if (visible)
        {
            addPendingLabel(welcomeTutorialOrigin, roomStateModel.currentPlayerModel.username);
            addPendingLabel(introTutorialOrigin);
            addPendingLabel(Utils.isRunningOnMobile() ? moveMobileTutorialLabelOrigin : moveDesktopTutorialLabelOrigin);
            moveMainContainer(2);
        }
        else
        {
            moveMainContainer(0);
        }
    }

    /// <summary>
    /// Queues the congratulations label, with the local username as {0}, then the ending label, and
    /// centers the container. Hiding returns it to the initial position.
    /// </summary>
    private void handleTutorialEndingToggle(bool visible)
    {
        if (visible)
        {
            addPendingLabel(congratulationsTutorialLabelOrigin, roomStateModel.currentPlayerModel.username);
            addPendingLabel(endingTutorialLabelOrigin);
            moveMainContainer(2);
        }
        else
        {
            moveMainContainer(0);
        }
    }

    /// <summary>
    /// The data argument is cast according to the command type; a payload of another runtime type
    /// throws InvalidCastException.
    /// </summary>
    private void handleServerCommand(Constants.ServerCommandType type, object data)
    {
        switch (type)
        {
            case Constants.ServerCommandType.METADATA:
                var metadataModel = (MetadataModel)data;
                // The spawn delay is written to the template's child component, so spawning labels
                // cloned afterwards copy it and count down from it.
                spawningLabelOrigin.GetChild(0).GetComponent<LabelSpawningTextHandler>().time = metadataModel.spawnDelaySeconds;
                break;

            case Constants.ServerCommandType.USER_JOIN:
                var userModel = (UserModel)data;
                // Ids must be new, since Dictionary.Add throws on a duplicate key. No join label
                // is shown before ROOM_STATE or after the room ends.
                users.Add(userModel.id, userModel);
                if (roomStateModel != null && !roomStateModel.ended)
                    addPendingLabel(userJoinLabelOrigin, userModel.username);
                break;

            case Constants.ServerCommandType.USER_QUIT:
                int userId = (int)data;
                // Ignored before ROOM_USERS. After that, indexing with an unknown id throws
                // KeyNotFoundException.
                if (roomUsersModel == null) break;

                UserModel userQuitModel = users[userId];

                users.Remove(userId);

                // If the local user is the one who quit, all labels and state are cleared.
                if (userId == roomUsersModel.currentUserModel.id)
                    dispose();
                break;

            case Constants.ServerCommandType.ROOM_USERS:
                roomUsersModel = (RoomUsersModel)data;
                // Merges into the existing users; a duplicate id throws here as well.
                foreach (var user in roomUsersModel.users)
                    users.Add(user.Key, user.Value);
                moveMainContainer(0);
                gameObject.SetActive(true);
                break;

            case Constants.ServerCommandType.ROOM_STATE:
                roomStateModel = (RoomStateModel)data;
                // Allows lowering outside tutorial mode and drops unimportant labels. A spawning
                // countdown is queued only when the room already has players.
                shouldLowerMainContainer = roomStateModel.gameMode != Constants.GameMode.TUTORIAL;
                destroyUnimportantLabels();

                if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL && roomStateModel.playerModels.Count > 0)
                    addPendingLabel(spawningLabelOrigin);
                break;

            case Constants.ServerCommandType.ROOM_OVERTIME:
                // With several users it urges them to hurry up. A lone user instead has the
                // waiting label ended early, if it is showing.
                if (roomUsersModel.users.Count > 1)
                    addPendingLabel(hurryUpLabelOrigin);
                else if (currentLabel != null && currentLabel.name == waitingLabelOrigin.name)
                    currentLabel.GetComponent<LabelHandler>().duration = Utils.getTimestamp() - currentLabelTimestamp;
                break;

            case Constants.ServerCommandType.ROOM_END:
                var roomEndModel = (RoomEndModel)data;
                // Shows the win label only when the local player is the winner, then resets the
                // container and drops unimportant labels.
                if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == roomEndModel.winnerPlayerId)
                    addPendingLabel(winLabelOrigin, roomStateModel.currentPlayerModel.username);
                moveMainContainer(0);
                destroyUnimportantLabels();
                break;

            case Constants.ServerCommandType.OBJECT_SPAWN:
                var baseModel = (BaseModel)data;
                // Only the local player's own spawn outside tutorial mode is announced. Waiting is
                // shown when they are the only player, and otherwise the prompt to destroy the
                // others.
                if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL && baseModel.type == Constants.ModelType.PLAYER && roomStateModel.currentPlayerModel == baseModel)
                {
                    if (roomStateModel.playerModels.Count == 1)
                        addPendingLabel(waitingLabelOrigin);
                    else
                        addPendingLabel(destroyOtherPlayersLabelOrigin);
                }
                break;

            case Constants.ServerCommandType.OBJECT_ACTIVATE:
                int modelId = (int)data;
                // Announces a health spawn when the activated id is the room's health model and
                // the room has not ended.
                if (!roomStateModel.ended && roomStateModel.healthModel != null && roomStateModel.healthModel.id == modelId)
                    addPendingLabel(healthSpawnedLabelOrigin);
                break;

            case Constants.ServerCommandType.OBJECT_DESTROY:
                var objectDestroyModel = (ObjectDestroyModel)data;
                var objectModel = objectDestroyModel.objectModel;
                switch (objectModel.type)
                {
                    case Constants.ModelType.POWERUP:
                        // Power-up labels go only to the local player who picked the power-up up;
                        // addPendingLabel then filters them by tutorial mode.
                        if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == objectDestroyModel.interactorPlayerId)
                        {
                            PowerupModel powerupModel = (PowerupModel)objectModel;
                            switch (powerupModel.powerupType)
                            {
                                case Constants.PowerupType.BOMB:
                                    addPendingLabel(bombPowerupTutorialLabelOrigin);
                                    break;
                                case Constants.PowerupType.FLAME:
                                    addPendingLabel(flamePowerupTutorialLabelOrigin);
                                    break;
                                case Constants.PowerupType.SPEED:
                                    addPendingLabel(speedPowerupTutorialLabelOrigin);
                                    break;
                            }
                        }
                        break;

                    case Constants.ModelType.PLAYER:
                        var playerModel = (PlayerModel)objectModel;
                        // A destroyed ghost gets the failed-ghost label. Otherwise FELL gives the
                        // fell label, and DESTROYED gives suicide when there is no interactor (-1)
                        // or the player destroyed themselves. Other destroy types give no label.
                        if (playerModel.ghost)
                            addPendingLabel(failedGhostLabelOrigin, playerModel.username);
                        else
                        {
                            switch (objectDestroyModel.destroyType)
                            {
                                case Constants.ObjectDestroyType.FELL:
                                    addPendingLabel(fellLabelOrigin, playerModel.username);
                                    break;

                                case Constants.ObjectDestroyType.DESTROYED:
                                    if (objectDestroyModel.interactorPlayerId == -1 || objectDestroyModel.interactorPlayerId == playerModel.id)
                                        addPendingLabel(suicideLabelOrigin, playerModel.username);
                                    else if (roomStateModel.models.ContainsKey(objectDestroyModel.interactorPlayerId))
                                    {
                                        var interactorPlayerModel = (PlayerModel)roomStateModel.models[objectDestroyModel.interactorPlayerId];
                                        addPendingLabel(terminatedLabelOrigin, playerModel.username, interactorPlayerModel.username);
                                    }
                                    break;
                            }
                        }

                        // When the local player is destroyed, the container returns to its initial
                        // position and unimportant labels are dropped.
                        if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerModel.id)
                        {
                            moveMainContainer(0);
                            destroyUnimportantLabels();
                        }
                        break;

                    case Constants.ModelType.HEALTH:
                        // Only a PICKED health shows a label; it is indexed directly, so the
                        // interactor must be in the room's models.
                        if (objectDestroyModel.destroyType == Constants.ObjectDestroyType.PICKED)
                        {
                            var interactorPlayerModel = (PlayerModel)roomStateModel.models[objectDestroyModel.interactorPlayerId];
                            addPendingLabel(healthTakenLabelOrigin, interactorPlayerModel.username);
                        }
                        break;
                }
                break;

            case Constants.ServerCommandType.PLAYER_TURNED_GHOST:
                var playerTurnedGhostModel = (PlayerTurnedGhostModel)data;
                // A self-inflicted turn gets its own label. Otherwise blownUp chooses between
                // turnedInto and cameToLife, with the interactor as {0} and the turned player as
                // {1}.
                var playerModelTurned = (PlayerModel)roomStateModel.models[playerTurnedGhostModel.playerId];
                if (playerTurnedGhostModel.playerId == playerTurnedGhostModel.interactorPlayerId)
                    addPendingLabel(turnedHimselfIntoGhostLabelOrigin, playerModelTurned.username);
                else
                {
                    var interactorPlayerModel = (PlayerModel)roomStateModel.models[playerTurnedGhostModel.interactorPlayerId];
                    if (playerTurnedGhostModel.blownUp)
                        addPendingLabel(turnedIntoGhostLabelOrigin, interactorPlayerModel.username, playerModelTurned.username);
                    else
                        addPendingLabel(cameToLifeLabelOrigin, interactorPlayerModel.username, playerModelTurned.username);
                }

                // The local player, once turned into a ghost, also gets the prompt to catch a
                // living player.
                if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerTurnedGhostModel.playerId)
                    addPendingLabel(catchAlivePlayerLabelOrigin);
                break;
        }
    }

    private void destroyUnimportantLabels()
    {
        // Walks backwards so RemoveAt does not shift indices that have not been visited yet.
        for (int i = pendingLabels.Count - 1; i >= 0; i--)
        {
            Transform label = pendingLabels[i];
            LabelHandler labelHandler = label.GetComponent<LabelHandler>();
            if (labelHandler.unimportant)
            {
                pendingLabels.RemoveAt(i);
                Destroy(label.gameObject);
            }
        }

        // An unimportant label that is showing is not destroyed here. Its duration is set to the
        // time already shown, so Update tweens it out on the next frame.
        if (currentLabel != null)
        {
            LabelHandler labelHandler = currentLabel.GetComponent<LabelHandler>();
            if (labelHandler.unimportant)
                labelHandler.duration = Utils.getTimestamp() - currentLabelTimestamp;
        }
    }
}
