/*
 * Runs the overlay shown between classic rounds. It hides when a classic room starts and reappears
 * after the local player wins or is destroyed. It then quits the room and joins a new classic one
 * on a timer, and its cancel button leads to a disconnect. Server commands, ad events and a
 * dropped connection only set float deadlines, where float.MaxValue means unset. Update compares
 * the deadlines with the current timestamp and runs at most one branch per frame. Other code
 * reacts through the static onDisconnect, onRoomJoin and onRoomQuit events.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using DG.Tweening;

public class GameMenuHandler : MonoBehaviour {

	public delegate void disconnect (Constants.DisconnectReason reason);
	public static event disconnect onDisconnect;

	public delegate void roomJoin (RoomJoinModel roomJoinModel);
	public static event roomJoin onRoomJoin;

	public delegate void roomQuit ();
	public static event roomQuit onRoomQuit;

	private Transform background;
	private Transform mainContainer;
	private Transform label;
	private Transform cancelButton;

	private Sequence sequence;

	private RoomUsersModel roomUsersModel;
	private RoomStateModel roomStateModel;

	private float roomStartTimestamp;
	private float roomEndTimestamp;
	private float roomQuitTimestamp;
	private float roomJoinTimestamp;

	/// <summary>
	/// Deadline after which Update raises onDisconnect with USER_QUIT. It is set by handleCancel
	/// outside a room, or by the server's USER_QUIT after a cancel.
	/// </summary>
	private float triggerredQuitTimestamp;

	/// <summary>
	/// Marks that the room quit came from the cancel button, so the matching USER_QUIT becomes a
	/// disconnect instead of just dropping the models.
	/// </summary>
	private bool triggerredQuit;

	private bool adActive;

    void Awake() {
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
		AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
		AdvertisementHandler.onAdOpened += handleAdOpened;
		AdvertisementHandler.onAdClosed += handleAdClosed;

		background = transform.Find("Background");
		mainContainer = transform.Find("MainContainer");
		label = mainContainer.Find("Label");
		cancelButton = mainContainer.Find("CancelButton");

		// All deadlines start unset, so nothing fires until a server command schedules it.
		roomStartTimestamp = float.MaxValue;
		roomEndTimestamp = float.MaxValue;
		roomQuitTimestamp = float.MaxValue;
		roomJoinTimestamp = float.MaxValue;

		triggerredQuitTimestamp = float.MaxValue;

		// Duration 0 hides the overlay at once at startup.
		toggle(false, 0);
    }

    /// <summary>
    /// Inside a room, the quit is requested now and the disconnect waits for the server's
    /// USER_QUIT. With no room users known, the disconnect is scheduled directly for the next
    /// Update.
    /// </summary>
    public void handleCancel() {
	    if (roomUsersModel != null) {
		    onRoomQuit();

		    triggerredQuit = true;
	    } else {
		    triggerredQuitTimestamp = Utils.getTimestamp();
	    }
    }

    private void handleAdOpened() {
	    adActive = true;
    }

    private void handleAdClosed() {
	    adActive = false;
    }

    void Update() {
	    var timestamp = Utils.getTimestamp();

	    // Adding each frame's delta to the join deadline keeps it the same distance ahead while an
	    // ad is open, so joining waits out the ad. The quit deadline is not delayed.
	    if (adActive && roomJoinTimestamp != float.MaxValue)
		    roomJoinTimestamp += Time.deltaTime;

		// Branches are checked in order and only the first due one runs, so a pending cancel takes
		// precedence over every scheduled room step.
		if (timestamp >= triggerredQuitTimestamp) {
			onDisconnect(Constants.DisconnectReason.USER_QUIT);
		} else if (timestamp >= roomStartTimestamp) {
		    toggle(false);

			roomStartTimestamp = float.MaxValue;
	    } else if (timestamp - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS >= roomEndTimestamp) {
			toggle(true);

			roomQuitTimestamp = timestamp;
			roomJoinTimestamp = timestamp;
			roomEndTimestamp = float.MaxValue;
	    } else if (timestamp - Constants.ROOM_CHANGE_DELAY_SECONDS / 3f * 2f >= roomQuitTimestamp) {
			onRoomQuit();

			roomQuitTimestamp = float.MaxValue;
	    } else if (timestamp - Constants.ROOM_CHANGE_DELAY_SECONDS >= roomJoinTimestamp) {
			// The stored username, or an empty string if none is stored, goes into a classic-mode
			// join request.
			var username = PersistenceHandler.getStringProperty(PersistenceHandler.KEY_USERNAME, string.Empty);
		    var roomJoinModel = new RoomJoinModel(Constants.GameMode.CLASSIC, username);
	    	onRoomJoin(roomJoinModel);

			roomJoinTimestamp = float.MaxValue;
	    }
    }

	/// <summary>
	/// Showing activates the panels before animating, so the tween is visible, and reveals the
	/// label and cancel button only once it finishes. Hiding removes those two at once and
	/// deactivates the panels only at the end.
	/// </summary>
	private void toggle(bool visible, float duration = 0.5f) {
		if (visible) {
		    background.gameObject.SetActive(true);
		    mainContainer.gameObject.SetActive(true);
	    } else {
		    cancelButton.gameObject.SetActive(false);
		    label.gameObject.SetActive(false);
	    }

		// Killing the previous sequence stops its tween and its completion callback, so a quick
		// show after a hide is not undone by the older hide finishing.
		if (sequence != null)
			sequence.Kill();

	    var mainContainerTransform = mainContainer.GetComponent<RectTransform>();
	    // The container's vertical offsets move from 0 to -70 and 70, opening a 140-unit band
	    // around its anchors, and collapse back to 0 when hiding. The background fades to half
	    // alpha or to clear.
	    var mainContainerTargetOffsetMin = new Vector2(mainContainerTransform.offsetMin.x, visible ? -70 : 0);
	    var mainContainerTargetOffsetMax = new Vector2(mainContainerTransform.offsetMax.x, visible ? 70 : 0);

	    sequence = DOTween.Sequence();
	    sequence.Insert(0, DOTween.To(() => mainContainerTransform.offsetMin, x => mainContainerTransform.offsetMin = x, mainContainerTargetOffsetMin, duration).SetEase(Ease.InOutCirc));
	    sequence.Insert(0, DOTween.To(() => mainContainerTransform.offsetMax, x => mainContainerTransform.offsetMax = x, mainContainerTargetOffsetMax, duration).SetEase(Ease.InOutCirc));
	    sequence.Insert(0, background.GetComponent<Image>().DOFade(visible ? 0.5f : 0, duration));
	    sequence.OnComplete(() => {
		    if (visible) {
			    label.gameObject.SetActive(true);
			    cancelButton.gameObject.SetActive(true);
		    } else {
			    background.gameObject.SetActive(false);
			    mainContainer.gameObject.SetActive(false);
		    }
	    });
    }

	/// <summary>
	/// With roomUsersModel cleared, a later cancel takes the no-room path and USER_QUIT is ignored.
	/// </summary>
	private void dispose() {
	    roomUsersModel = null;
	    roomStateModel = null;
    }

	/// <summary>
	/// Returns every deadline and flag to the startup state, so no scheduled step fires after the
	/// drop.
	/// </summary>
	private void handleConnectionDropped(Constants.DisconnectReason reason) {
	    toggle(false, 0);

	    dispose();

		roomStartTimestamp = float.MaxValue;
		roomEndTimestamp = float.MaxValue;
		roomQuitTimestamp = float.MaxValue;
		roomJoinTimestamp = float.MaxValue;

		triggerredQuitTimestamp = float.MaxValue;

		triggerredQuit = false;
    }

	private void handleServerCommand(Constants.ServerCommandType type, object data){
	    switch (type) {
	        case Constants.ServerCommandType.USER_QUIT:
		        var userId = (int) data;
		        if (roomUsersModel == null) break;
				
		        // A quit the user asked for ends in a disconnect, any other just drops the room
		        // models.
		        if (userId == roomUsersModel.currentUserModel.id) {
					if (triggerredQuit) {
						triggerredQuitTimestamp = Utils.getTimestamp();
					} else {
						dispose();
					}
				}

		        break;
			case Constants.ServerCommandType.ROOM_USERS:
				roomUsersModel = (RoomUsersModel)data;

                break;
			case Constants.ServerCommandType.ROOM_STATE:
				roomStateModel = (RoomStateModel)data;

				// Only classic rooms hide the overlay; the hide happens on the next Update.
				if (roomStateModel.gameMode == Constants.GameMode.CLASSIC)
					roomStartTimestamp = Utils.getTimestamp();

                break;
			case Constants.ServerCommandType.ROOM_END:
				var roomEndModel = (RoomEndModel)data;

				// ROOM_END and OBJECT_DESTROY read roomStateModel, so a ROOM_STATE must have
				// arrived first. Only the local player's own win or destruction schedules the
				// overlay.
				if (roomStateModel.gameMode == Constants.GameMode.CLASSIC && roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == roomEndModel.winnerPlayerId)
					roomEndTimestamp = Utils.getTimestamp() + Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS * 2;

                break;
			case Constants.ServerCommandType.OBJECT_DESTROY:
				var objectDestroyModel = (ObjectDestroyModel)data;

				if (roomStateModel.gameMode == Constants.GameMode.CLASSIC && roomStateModel.currentPlayerModel != null &&	roomStateModel.currentPlayerModel.id == objectDestroyModel.objectId)
					roomEndTimestamp = Utils.getTimestamp();

                break;
        }
        
    }
}
