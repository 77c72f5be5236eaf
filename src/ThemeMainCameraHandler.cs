/*
 * Keeps the theme camera on only while in a room. It starts disabled and is enabled by ROOM_STATE.
 * It is disabled again when the connection drops or when USER_QUIT names the current user from the
 * latest ROOM_USERS model.
 */
using UnityEngine;

public class ThemeMainCameraHandler : MonoBehaviour {

	private Camera themeMainCamera;

	private RoomUsersModel roomUsersModel;

	private void Awake () {
		themeMainCamera = GetComponent<Camera>();
		themeMainCamera.enabled = false;

		AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
	}

	private void dispose () {
		themeMainCamera.enabled = false;
	}

	private void handleConnectionDropped (Constants.DisconnectReason reason) {
		dispose();
	}

	private void handleServerCommand (Constants.ServerCommandType type, object data) {
		switch (type) {
			case Constants.ServerCommandType.USER_QUIT:
				int userId = (int)data;
				// A quit that arrives before any ROOM_USERS is ignored.
				if (roomUsersModel == null) break;
				if (userId == roomUsersModel.currentUserModel.id) {
					dispose();
				}
				break;

			case Constants.ServerCommandType.ROOM_USERS:
				roomUsersModel = (RoomUsersModel)data;
				break;

			case Constants.ServerCommandType.ROOM_STATE:
				themeMainCamera.enabled = true;
				break;
		}
	}
}
