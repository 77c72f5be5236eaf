/*
 * Drives the in-game HUD: a main container holding the local player's hitpoints bar or ghost
 * timer, plus top and bottom letterbox bars. The bars slide in when the active model is not the
 * local player of a running room. Server commands cache metadata, room users and room state. The
 * active-model event picks between the container and the letterbox, and ghost or revive commands
 * rebuild the container's contents. Room end, the player's destruction, the user's own quit and a
 * dropped connection slide everything away. shouldShowPlayerMode blocks showing the container in
 * tutorial rooms until a tutorial step allows it.
 */
using UnityEngine;
using TMPro;

using UnityEngine.UI;

using DG.Tweening;

public class HUDHandler : MonoBehaviour {

	public Transform hitpointsBarOrigin;
	public Transform ghostBarOrigin;

	public AudioClip overtimeSoundOrigin;

	private Transform mainContainer;
	/// <summary>
	/// Shown position of the container, recorded at layout. The matching Target field is the hidden
	/// position, 100 units higher.
	/// </summary>
	private Vector2 mainContainerInitialAnchoredPosition;
	private Vector2 mainContainerTargetAnchoredPosition;

	private Transform topLetterbox;
	/// <summary>
	/// Letterbox bars are shown at their Initial position and hidden at Target, 100 units further
	/// out: up for the top bar, down for the bottom one.
	/// </summary>
	private Vector2 topLetterboxInitialAnchoredPosition;
	private Vector2 topLetterboxTargetAnchoredPosition;

	private Transform bottomLetterbox;
	private Vector2 bottomLetterboxInitialAnchoredPosition;
	private Vector2 bottomLetterboxTargetAnchoredPosition;

	private MetadataModel metadataModel;
	private RoomUsersModel roomUsersModel;
	private RoomStateModel roomStateModel;

	/// <summary>
	/// Gate read by toggleMainContainer; false blocks only requests to show the container.
	/// </summary>
	private bool shouldShowPlayerMode;

    private void Awake() {
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
		AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
		ModelsUpdateHandler.onActiveModelChanged += handleActiveModelChanged;
		TutorialGameModeHandler.onTutorialToggle += handleTutorialToggle;
        PersistenceHandler.onPropertyChanged += handlePropertyChanged;

        mainContainer = transform.Find("Main");
        topLetterbox = transform.Find("TopLetterbox");
        bottomLetterbox = transform.Find("BottomLetterbox");

        // Lays out and hides the container and bars at startup from the stored orientation flag.
        handleOrientationReversed(PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_ORIENTATION_REVERSED, false));
    }

	private void handleActiveModelChanged(BaseModel activeModel) {
		// Needs a ROOM_STATE first. The room's player model is compared by reference with the
		// newly active model.
		if (!roomStateModel.ended && roomStateModel.currentPlayerModel == activeModel) {
		    toggleMainContainer(true);

		    // The container's contents are rebuilt to match the player's state before it slides
		    // in.
		    if (roomStateModel.currentPlayerModel.ghost)
		        initializeGhostMode();
		    else
		        initializePlayerMode();

		    toggleLetterbox(false);
		} else {
		    toggleMainContainer(false);
		    toggleLetterbox(true);
		}
    }

    private void dispose() {
	    roomUsersModel = null;
	    roomStateModel = null;

		// Duration 0 snaps the container and bars to their hidden positions with no animation.
		toggleMainContainer(false, 0);
		toggleLetterbox(false, 0);
    }

	private void handleConnectionDropped(Constants.DisconnectReason reason) {
	    dispose();
    }

	private void handleServerCommand(Constants.ServerCommandType type, object data) {
		switch (type) {
			case Constants.ServerCommandType.METADATA:
				metadataModel = (MetadataModel)data;

                break;
	        case Constants.ServerCommandType.USER_QUIT:
		        var userId = (int) data;
		        if (roomUsersModel == null) break;

		        // Only the local user's own quit clears the HUD; other users leaving change
		        // nothing.
		        if (userId == roomUsersModel.currentUserModel.id)
					dispose();

		        break;
			case Constants.ServerCommandType.ROOM_USERS:
				roomUsersModel = (RoomUsersModel)data;

                break;
			case Constants.ServerCommandType.ROOM_STATE:
				roomStateModel = (RoomStateModel)data;
			    // Tutorial rooms start with the container blocked, and handleTutorialToggle opens
			    // it per step.
			    shouldShowPlayerMode = roomStateModel.gameMode != Constants.GameMode.TUTORIAL;

                break;
			case Constants.ServerCommandType.ROOM_OVERTIME:
			    var audioSource = GetComponent<AudioSource>();
			    // Stopping first makes the overtime clip start from the beginning, even if it is
			    // already playing.
			    audioSource.Stop();
			    audioSource.clip = overtimeSoundOrigin;
			    audioSource.Play();

                break;
			case Constants.ServerCommandType.PLAYER_TURNED_GHOST:
				var playerTurnedGhostModel = (PlayerTurnedGhostModel)data;

				// Ghost and revive commands rebuild the container's contents for the local player
				// without changing whether it is shown.
				if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerTurnedGhostModel.playerId)
				    initializeGhostMode();

                break;
			case Constants.ServerCommandType.PLAYER_CAME_TO_LIFE:
				var playerCameToLifeModel = (PlayerInteractionModel)data;

				if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerCameToLifeModel.playerId)
				    initializePlayerMode();

                break;
			case Constants.ServerCommandType.OBJECT_DESTROY:
				var objectDestroyModel = (ObjectDestroyModel)data;

		        // Losing the local player's object hides both the container and the letterbox.
		        if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == objectDestroyModel.objectId) {
				    toggleMainContainer(false);
				    toggleLetterbox(false);
		        }

                break;
			case Constants.ServerCommandType.ROOM_END:
			    toggleMainContainer(false);
			    toggleLetterbox(false);

                break;
        }
    }

	private void handleTutorialToggle(Constants.TutorialType tutorialType, bool visible) {
	    if (visible) {
	        switch (tutorialType) {
	            case Constants.TutorialType.BOMB:
	                // The gate is opened before toggleMainContainer(true), which would otherwise
	                // return without moving anything.
	                shouldShowPlayerMode = true;
	                
					initializePlayerMode();
					toggleMainContainer(true);

	                break;
	            // FOE and GHOST steps only open or close the gate. The container moves on a later
	            // toggle, such as an active-model change.
	            case Constants.TutorialType.FOE:
	            case Constants.TutorialType.GHOST:
	                shouldShowPlayerMode = true;

	                break;
	        }
	    } else {
	        switch (tutorialType) {
	            case Constants.TutorialType.BOMB:
					shouldShowPlayerMode = false;
					
					// Hiding is not blocked by the gate, so this runs even though the gate was
					// just closed.
					toggleMainContainer(false);

	                break;
	            case Constants.TutorialType.FOE:
	            case Constants.TutorialType.GHOST:
	                shouldShowPlayerMode = false;

	                break;
	        }
	    }
	}

    private void handlePropertyChanged(string name, object value) {
        if (name == PersistenceHandler.KEY_ORIENTATION_REVERSED) {
            var orientationReversed = (bool) value;
            
            handleOrientationReversed(orientationReversed);
        }
    }

    private void handleOrientationReversed(bool orientationReversed) {
        var mainContainerRectTransform = mainContainer.GetComponent<RectTransform>();

        var screenRect = mainContainerRectTransform.rect;

        // Example: an 800×200 container gets offsetMin (-400, -210) and offsetMax (400, -10). It
        // keeps its size, with its top edge 10 units below the anchor. The resulting anchored
        // position becomes the shown position, and 100 units above it the hidden one; everything
        // is then hidden instantly.
        mainContainerRectTransform.offsetMin = new Vector2(screenRect.width / -2, screenRect.height * -1 - 10);
        mainContainerRectTransform.offsetMax = new Vector2(screenRect.width / 2, -10);

        mainContainerInitialAnchoredPosition = mainContainerTargetAnchoredPosition = mainContainerRectTransform.anchoredPosition;
        mainContainerTargetAnchoredPosition.y += 100;

        // The bars are measured once, at the first layout (still equal, unset positions): a later
        // layout finds them moved to their hidden positions.
        var topLetterboxRectTransform = topLetterbox.GetComponent<RectTransform>();
        if (topLetterboxInitialAnchoredPosition == topLetterboxTargetAnchoredPosition) {
            topLetterboxInitialAnchoredPosition = topLetterboxTargetAnchoredPosition = topLetterboxRectTransform.anchoredPosition;
            topLetterboxTargetAnchoredPosition.y += 100;
        }

        var bottomLetterboxRectTransform = bottomLetterbox.GetComponent<RectTransform>();
        if (bottomLetterboxInitialAnchoredPosition == bottomLetterboxTargetAnchoredPosition) {
            bottomLetterboxInitialAnchoredPosition = bottomLetterboxTargetAnchoredPosition = bottomLetterboxRectTransform.anchoredPosition;
            bottomLetterboxTargetAnchoredPosition.y -= 100;
        }

        toggleMainContainer(false, 0);
        toggleLetterbox(false, 0);
    }

	private void initializePlayerMode(){
		// clear main container
		foreach (Transform item in mainContainer.transform) {
		    // Destroy takes effect at the end of the frame, so the old children still exist while
		    // the new content is added.
		    Destroy(item.gameObject);
		}

		// instantiate hitpoints
		var hitpointsTransform = Instantiate(hitpointsBarOrigin, mainContainer.transform);

		var hitpointsRectTransform = hitpointsTransform.GetComponent<RectTransform>();
		// Pivot and both anchors sit at the top centre, so the offsets give an 80-wide, 40-tall
		// bar hanging down from the container's top edge.
		hitpointsRectTransform.pivot = hitpointsRectTransform.anchorMax = hitpointsRectTransform.anchorMin = new Vector2(0.5f, 1f);
		hitpointsRectTransform.offsetMin = new Vector2(-40, -40);
		hitpointsRectTransform.offsetMax = new Vector2(40, 0);

		var backgroundImage = hitpointsTransform.Find("Background").GetComponent<Image>();
		backgroundImage.raycastTarget = false;

		var hitpointsBarHandler = hitpointsTransform.GetComponent<HitpointsBarHandler>();
		// HitpointsBarHandler's Awake reads these two models, so they are set before the bar is
		// activated.
		hitpointsBarHandler.metadataModel = metadataModel;
		hitpointsBarHandler.playerModel = roomStateModel.currentPlayerModel;

		hitpointsTransform.gameObject.SetActive(true);
	}

	private void initializeGhostMode() {
		// clear main container
		foreach (Transform item in mainContainer.transform) {
		    Destroy(item.gameObject);
		}

		// instantiate ghost timer
		var ghostBarTransform = Instantiate(ghostBarOrigin, mainContainer.transform);
		var timerTransform = ghostBarTransform.Find("Timer");

		var timerHandler = timerTransform.GetComponent<TimerHandler>();
		// The timer starts from the player model's remainingTime at the moment of the rebuild.
		timerHandler.setRemainingTime(roomStateModel.currentPlayerModel.remainingTime);

		timerTransform.gameObject.SetActive(true);
	}

    private void toggleMainContainer(bool visible, float duration = 0.5f) {
	    // Only showing is blocked by the gate; hiding always goes through.
	    if (!shouldShowPlayerMode && visible)
	        return;

        var mainContainerRectTransform = mainContainer.GetComponent<RectTransform>();
        // DOKill stops any running move, so the latest call decides the end position.
        mainContainerRectTransform.DOKill();
        mainContainerRectTransform.DOAnchorPos(visible ? mainContainerInitialAnchoredPosition : mainContainerTargetAnchoredPosition, duration, false).SetEase(Ease.InOutBack);
    }

	private void toggleLetterbox(bool visible, float duration = 0.5f) {
		var topLetterboxRectTransform = topLetterbox.GetComponent<RectTransform>();
		topLetterboxRectTransform.DOKill();
		// Visible puts each bar at its recorded on-screen position, hidden at the position 100
		// units out.
		topLetterboxRectTransform.DOAnchorPos(visible ? topLetterboxInitialAnchoredPosition : topLetterboxTargetAnchoredPosition, duration, false).SetEase(Ease.InOutBack);

		var bottomLetterboxRectTransform = bottomLetterbox.GetComponent<RectTransform>();
		bottomLetterboxRectTransform.DOKill();
		bottomLetterboxRectTransform.DOAnchorPos(visible ? bottomLetterboxInitialAnchoredPosition : bottomLetterboxTargetAnchoredPosition, duration, false).SetEase(Ease.InOutBack);
	}
}
