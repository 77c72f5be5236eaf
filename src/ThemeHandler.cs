/*
 * Drives a theme's visuals and background audio from a persisted setting, dropped connections and
 * server commands. Battery saving deactivates the direct children and restores the camera's
 * starting background color, while turning it off reactivates them and applies a fixed color.
 * Audio fades to full volume on ROOM_STATE, to silence with zero duration on a dropped connection,
 * and to 0.35 when the current user quits. The room users model from ROOM_USERS is kept only until
 * a drop or that quit clears it.
 */
using DG.Tweening;
using UnityEngine;

public class ThemeHandler : MonoBehaviour {

    public Camera themeCamera;

    private RoomUsersModel roomUsersModel;

    private Color initialThemeCameraColor;
    private static readonly Color themeCameraColor = new Color(0.4745f, 0.5216f, 0.5176f);

    private void Awake() {
        PersistenceHandler.onPropertyChanged += handlePropertyChanged;
        AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;

        // Captured before the startup call below, which may overwrite the background color.
        initialThemeCameraColor = themeCamera.backgroundColor;

        // Applies the stored setting at startup, defaulting to false, so the children stay visible
        // unless saving was saved as enabled.
        handlePropertyChanged(PersistenceHandler.KEY_BATTERY_SAVING_ENABLED,
                    PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_BATTERY_SAVING_ENABLED, false));
    }

    private void dispose() {
        roomUsersModel = null;
    }

    private void handleConnectionDropped(Constants.DisconnectReason reason) {
        fadeAudio(0, 0);
        dispose();
    }

    private void handleServerCommand(Constants.ServerCommandType type, object data) {
        switch (type) {
            case Constants.ServerCommandType.USER_QUIT:
                int userId = (int) data;
                if (roomUsersModel == null) break;
                // After dispose, roomUsersModel is null until the next ROOM_USERS.
                if (userId == roomUsersModel.currentUserModel.id) {
                    fadeAudio(0.35f, 1);
                    dispose();
                }
                break;
            case Constants.ServerCommandType.ROOM_USERS:
                roomUsersModel = (RoomUsersModel) data;
                break;
            case Constants.ServerCommandType.ROOM_STATE:
                fadeAudio(1, 1);
                break;
            default: break;
        }
    }

    private void handlePropertyChanged(string name, object value) {
        if (name == PersistenceHandler.KEY_BATTERY_SAVING_ENABLED) {
            bool batterySavingEnabled = (bool) value;
            if (batterySavingEnabled) {
                toggleChildren(false);
                themeCamera.backgroundColor = initialThemeCameraColor;
            } else {
                toggleChildren(true);
                themeCamera.backgroundColor = themeCameraColor;
            }
        }
    }

    private void fadeAudio(float targetVolume, float duration = 1f) {
        AudioSource myAudio = GetComponent<AudioSource>();
        // Stops any running fade on this source first, so a drop during a one-second fade-in is
        // not overridden by it.
        myAudio.DOKill();
        myAudio.DOFade(targetVolume, duration);
    }

    private void toggleChildren(bool visible) {
        // Enumerating a Transform yields only direct children.
        foreach (Transform child in transform) {
            child.gameObject.SetActive(visible);
        }
    }

}
