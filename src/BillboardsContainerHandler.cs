/*
 * Keeps the HUD's billboards in step with server commands by caching metadata, room users and room
 * state as they arrive. On ROOM_STATE it spawns a billboard for each player and one for the health
 * pickup, then shows the container. Later, OBJECT_SPAWN, EMOTE_SEND and tutorial pointer toggles
 * add more billboards. Each billboard is a clone of an inspector template, parented here, and
 * follows the transform found in roomStateModel.objects under its model id, so these paths rely on
 * room state having been received. A dropped connection, or the local user quitting, destroys
 * every child and hides the container.
 */
using System.Collections.Generic;
using UnityEngine;

public class BillboardsContainerHandler : MonoBehaviour {

	public Transform playerBillboardOrigin;
	public Transform healthBillboardOrigin;
	public Transform emoteBillboardOrigin;
	/// <summary>
	/// Indexed directly by the emote id carried in EMOTE_SEND, so an id outside the array's bounds
	/// throws IndexOutOfRangeException.
	/// </summary>
	public Transform[] emoteOrigins = new Transform[14];
	public Transform pointerBillboardOrigin;

	private MetadataModel metadataModel;
	private RoomUsersModel roomUsersModel;
	private RoomStateModel roomStateModel;

	private void Awake() {
		// The static events are subscribed before the object is deactivated below, so this
		// component still receives commands while hidden. A later ROOM_STATE is what shows it.
		AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
		TutorialGameModeHandler.onPointTutorialObjectToggle += handlePointTutorialObjectToggle;
		this.gameObject.SetActive(false); // hide HUD by default until the game starts
	}

	/// <summary>
	/// Destroys every billboard child, forgets users and room state, and hides the container.
	/// metadataModel is kept across games.
	/// </summary>
	private void dispose() {
		foreach (Transform transform in this.transform) {
			Destroy(transform.gameObject);
		}
		roomUsersModel = null;
		roomStateModel = null;
		this.gameObject.SetActive(false);
	}

	private void handleConnectionDropped(Constants.DisconnectReason reason) {
		dispose();
	}

	private void handleServerCommand(Constants.ServerCommandType type, object data) {
		switch (type) {
			case Constants.ServerCommandType.METADATA:
				metadataModel = (MetadataModel) data;
				break;
			case Constants.ServerCommandType.USER_QUIT:
				int leftUserId = (int) data;
				// A quit that arrives before ROOM_USERS cannot be matched to the local user, so it
				// is ignored. Only the local user's own quit clears the HUD.
				if (roomUsersModel == null) break;
				if (leftUserId == roomUsersModel.currentUserModel.id) {
					dispose();
				}
				break;
			case Constants.ServerCommandType.ROOM_USERS:
				roomUsersModel = (RoomUsersModel) data;
				break;
			case Constants.ServerCommandType.ROOM_STATE:
				roomStateModel = (RoomStateModel) data;
				// A room that has already ended gets no billboards, and the container stays
				// hidden.
				if (roomStateModel.ended) {
					return;
				}
				foreach (PlayerModel playerModel in roomStateModel.playerModels) {
					createPlayerBillboard(playerModel);
				}
				if (roomStateModel.healthModel != null) {
					createHealthBillboard(roomStateModel.healthModel);
				}
				this.gameObject.SetActive(true);
				break;
			case Constants.ServerCommandType.OBJECT_SPAWN:
				BaseModel spawnedObjectBaseModel = (BaseModel) data;
				// Only HEALTH and PLAYER spawns get a billboard; every other type is ignored.
				switch (spawnedObjectBaseModel.type) {
					case Constants.ModelType.HEALTH:
						createHealthBillboard((BasePowerupModel) spawnedObjectBaseModel);
						break;
					case Constants.ModelType.PLAYER:
						createPlayerBillboard((PlayerModel) spawnedObjectBaseModel);
						break;
					default:
						break;
				}
				break;
			case Constants.ServerCommandType.EMOTE_SEND:
				if (roomStateModel == null) {
					return;
				}
				EmoteSendModel emoteSendModel = (EmoteSendModel) data;
				foreach (PlayerModel playerModel in roomStateModel.playerModels) {
					if (playerModel.userId == emoteSendModel.userId) {
						// A destroyed player's model is skipped, but the scan goes on, so a later
						// live model with the same user id can still get the emote.
						if (playerModel.destroyed) {
							continue;
						}
						createEmoteBillboard(playerModel, emoteSendModel.emoteId);
						break; // only one billboard per user allowed
					}
				}
				break;
			default:
				break;
		}
	}

	private void handlePointTutorialObjectToggle(BaseModel baseModel, bool visible) {
		// Only a true toggle acts here, and each one spawns another pointer billboard.
		if (visible) {
			createPointerBillboard(baseModel);
		}
	}

	private void createPlayerBillboard(PlayerModel playerModel) {
		// The clone is parented to this container so that dispose() destroys it.
		Transform playerBillboardTransform = Instantiate(playerBillboardOrigin, this.transform);

		PlayerBillboardHandler playerBillboardHandler = playerBillboardTransform.GetComponent<PlayerBillboardHandler>();
		playerBillboardHandler.modelTransform = roomStateModel.objects[playerModel.id];
		playerBillboardHandler.model = playerModel;
		playerBillboardHandler.metadataModel = metadataModel;
		playerBillboardHandler.roomStateModel = roomStateModel;

		RectTransform playerBillboardRectTransform = playerBillboardTransform.GetComponent<RectTransform>();
		// Anchor 1 is the parent's far edge, so anchors of 1.5 start the new billboard outside the
		// parent rect.
		playerBillboardRectTransform.anchorMin = playerBillboardRectTransform.anchorMax = new Vector2(1.5f, 1.5f);

		playerBillboardTransform.gameObject.SetActive(true);
	}

	private void createHealthBillboard(BasePowerupModel healthModel) {
		Transform healthBillboardTransform = Instantiate(healthBillboardOrigin, this.transform);

		HealthBillboardHandler healthBillboardHandler = healthBillboardTransform.GetComponent<HealthBillboardHandler>();
		healthBillboardHandler.modelTransform = roomStateModel.objects[healthModel.id];
		healthBillboardHandler.model = healthModel;

		RectTransform healthBillboardRectTransform = healthBillboardTransform.GetComponent<RectTransform>();
		healthBillboardRectTransform.anchorMin = healthBillboardRectTransform.anchorMax = new Vector2(1.5f, 1.5f);

		healthBillboardTransform.gameObject.SetActive(true);
	}

	private void createEmoteBillboard(PlayerModel emoteSendingPlayerModel, int emoteId) {
		// All fields are set before the final SetActive(true) because EmoteBillboardHandler.Awake
		// reads emoteOrigin and userModel to build the emote, so keep this order.
		Transform emoteBillboardTransform = Instantiate(emoteBillboardOrigin, this.transform);

		EmoteBillboardHandler emoteBillboardHandler = emoteBillboardTransform.GetComponent<EmoteBillboardHandler>();
		emoteBillboardHandler.modelTransform = roomStateModel.objects[emoteSendingPlayerModel.id];
		emoteBillboardHandler.model = emoteSendingPlayerModel;

		RectTransform emoteBillboardRectTransform = emoteBillboardTransform.GetComponent<RectTransform>();
		emoteBillboardRectTransform.anchorMin = emoteBillboardRectTransform.anchorMax = new Vector2(1.5f, 1.5f);

		Transform emoteTransform = emoteOrigins[emoteId];
		emoteBillboardHandler.emoteOrigin = emoteTransform;

		// Finds the sender's UserModel by user id, and this needs ROOM_USERS to have arrived. If
		// nothing matches, userModel stays null.
		foreach (KeyValuePair<int, UserModel> entry in roomUsersModel.users) {
			if (emoteSendingPlayerModel.userId == entry.Value.id) {
				emoteBillboardHandler.userModel = entry.Value;
				break;
			}
		}

		emoteBillboardTransform.gameObject.SetActive(true);
	}

	private void createPointerBillboard(BaseModel baseModel) {
		Transform pointerBillboardTransform = Instantiate(pointerBillboardOrigin, this.transform);

		PointerBillboardHandler pointerBillboardHandler = pointerBillboardTransform.GetComponent<PointerBillboardHandler>();
		pointerBillboardHandler.modelTransform = roomStateModel.objects[baseModel.id];
		pointerBillboardHandler.model = baseModel;

		RectTransform pointerBillboardRectTransform = pointerBillboardTransform.GetComponent<RectTransform>();
		pointerBillboardRectTransform.anchorMin = pointerBillboardRectTransform.anchorMax = new Vector2(1.5f, 1.5f);

		pointerBillboardTransform.gameObject.SetActive(true);
	}
}
