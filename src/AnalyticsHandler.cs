/*
 * Turns game, tutorial and purchase activity into custom analytics events. Unhandled exceptions
 * and connection exceptions become error reports sent over the server connection. Room state comes
 * from server commands: ROOM_USERS and ROOM_STATE store the models and start the room clock, and
 * the local user's USER_QUIT logs the room's duration and clears them, as does any dropped
 * connection. Every event name is prefixed with the platform, and in the editor events are logged
 * to the console rather than sent. An error report pauses the editor or quits the application.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Analytics;

public class AnalyticsHandler : MonoBehaviour
{
    /// <summary>
    /// Both models are null outside a room; the spawn and emote handlers read them and expect
    /// ROOM_USERS and ROOM_STATE to have arrived first.
    /// </summary>
    private RoomUsersModel roomUsersModel;
    private RoomStateModel roomStateModel;
    /// <summary>
    /// Set when ROOM_STATE arrives; float.MaxValue while no room is open.
    /// </summary>
    private float roomStartTimestamp;
    private bool isEditor;

    public delegate void errorReport(string version, string platform, string device, string title, string content);
    public static event errorReport onErrorReport;

    private void Awake()
    {
        Application.logMessageReceived += handleLogMessageReceived;
        AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
        AbstractCommunicationHandler.onConnectionException += handleConnectionException;
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
        TutorialGameModeHandler.onTutorialComplete += handleTutorialComplete;
        TutorialGameModeHandler.onTutorialEndingToggle += handleTutorialEndingToggle;
        TutorialMenuHandler.onRoomJoin += handleTutorialMenuRoomJoin;
        InAppPurchaseHandler.onPurchaseInitiated += handlePurchaseInitiated;
        InAppPurchaseHandler.onPurchaseFailed += handlePurchaseFailed;
        InAppPurchaseHandler.onPurchaseInitiationFailed += handlePurchaseInitiationFailed;
        InAppPurchaseHandler.onPurchaseRestoreFailed += handlePurchaseRestoreFailed;
        InAppPurchaseHandler.onStoreInitializationFailed += handleStoreInitializationFailed;
        // Cached once here; createGameEvent and handleErrorReport read it on every call.
        isEditor = Application.isEditor;
        roomStartTimestamp = float.MaxValue;
        // Sent once per launch, after the editor flag is cached so the event goes to the right
        // output.
        createGameEvent("launched");
    }

    private void handleLogMessageReceived(string title, string content, LogType type)
    {
        // Only exceptions become error reports; errors, warnings and ordinary logs are ignored.
        if (type == LogType.Exception)
        {
            handleErrorReport(title, content);
        }
    }

    private void dispose()
    {
        roomUsersModel = null;
        roomStateModel = null;
        roomStartTimestamp = float.MaxValue;
    }

    private void handleConnectionDropped(Constants.DisconnectReason reason)
    {
        dispose();
    }

    private void handleErrorReport(string title, string content)
    {
        string version = Application.version;
        string platform = Application.platform.ToString();
        string device = SystemInfo.deviceModel;
        // Listeners get the report first, so the encoder can write it as a client command before
        // the application stops.
        onErrorReport(version, platform, device, title, content);
        // In the editor, Debug.Break pauses play so the exception can be inspected; builds quit.
        if (isEditor) {
            Debug.Break();
        } else {
            Application.Quit();
        }
    }

    private void handleConnectionException(string message, string stackTrace)
    {
        handleErrorReport(message, stackTrace);
    }

    private void handleTutorialComplete(Constants.TutorialType tutorialType, int attempts, float averageTime)
    {
        // The lowercased tutorial type is part of the event name, so each tutorial type is counted
        // as a separate event.
        string title = "tutorialCompleted " + tutorialType.ToString().ToLower();
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters.Add("attempts", attempts);
        parameters.Add("averageTime", averageTime);
        createGameEvent(title, parameters);
    }

    private void handleTutorialEndingToggle(bool visible)
    {
        // Only hiding the tutorial ending counts as opening the tutorial menu.
        if (!visible)
        {
            createGameEvent("tutorialMenuOpened");
        }
    }

    private void handleTutorialMenuRoomJoin(RoomJoinModel roomJoinModel)
    {
        string title = "tutorialMenuClosed";
        Dictionary<string, object> parameters = new Dictionary<string, object>();
        parameters.Add("mode", roomJoinModel.gameMode.ToString().ToLower());
        createGameEvent(title, parameters);
    }

    private void handleServerCommand(Constants.ServerCommandType type, object data)
    {
        switch (type)
        {
            case Constants.ServerCommandType.USER_OLDER_VERSION:
                string versionTitle = "olderVersion";
                Dictionary<string, object> versionParameters = new Dictionary<string, object>();
                versionParameters.Add("version", Application.version);
                createGameEvent(versionTitle, versionParameters);
                break;
            case Constants.ServerCommandType.USER_QUIT:
                int userId = (int) data;
                // A quit that comes after the local user's own quit cleared the room users finds no
                // room to close.
                if (roomUsersModel == null) break;
                // Only the local user's own quit closes the room here; other users leaving change
                // nothing in this handler.
                if (userId == roomUsersModel.currentUserModel.id)
                {
                    // Duration in the units of Utils.getTimestamp, from ROOM_STATE until this
                    // quit.
                    float roomDuration = Utils.getTimestamp() - roomStartTimestamp;
                    // Tutorial rooms log tutorialEnded and every other mode logs roomEnded, both
                    // with the same time parameter.
                    switch (roomStateModel.gameMode)
                    {
                        case Constants.GameMode.TUTORIAL:
                            string tutorialWonTitle = "tutorialEnded";
                            Dictionary<string, object> tutorialWonParameters = new Dictionary<string, object>();
                            tutorialWonParameters.Add("time", roomDuration);
                            createGameEvent(tutorialWonTitle, tutorialWonParameters);
                            break;
                        default:
                            string roomEndedTitle = "roomEnded";
                            Dictionary<string, object> roomEndedParameters = new Dictionary<string, object>();
                            roomEndedParameters.Add("time", roomDuration);
                            createGameEvent(roomEndedTitle, roomEndedParameters);
                            break;
                    }
                    dispose();
                }
                break;
            case Constants.ServerCommandType.ROOM_USERS:
                roomUsersModel = (RoomUsersModel) data;
                break;
            case Constants.ServerCommandType.ROOM_STATE:
                roomStateModel = (RoomStateModel) data;
                // Joining a tutorial and joining a regular room are counted as separate events.
                switch (roomStateModel.gameMode)
                {
                    case Constants.GameMode.TUTORIAL:
                        createGameEvent("tutorialStarted");
                        break;
                    default:
                        createGameEvent("roomJoined");
                        break;
                }
                // The room clock starts at ROOM_STATE, not at the player's spawn.
                roomStartTimestamp = Utils.getTimestamp();
                break;
            case Constants.ServerCommandType.OBJECT_SPAWN:
                BaseModel baseModel = (BaseModel) data;
                // roomStarted fires when the local player's model spawns in a non-tutorial room,
                // with the saved rooms-started count and the number of users in the room.
                if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL && roomStateModel.currentPlayerModel == baseModel)
                {
                    string newRoomStartedTitle = "roomStarted";
                    Dictionary<string, object> newRoomStartedParameters = new Dictionary<string, object>();
                    newRoomStartedParameters.Add("count", PersistenceHandler.getIntProperty(PersistenceHandler.KEY_ROOMS_STARTED));
                    newRoomStartedParameters.Add("usersCount", roomUsersModel.users.Count);
                    createGameEvent(newRoomStartedTitle, newRoomStartedParameters);
                }
                break;
            case Constants.ServerCommandType.EMOTE_SEND:
                EmoteSendModel emoteSendModel = (EmoteSendModel) data;
                // Emotes from other users arrive as the same command, so only those the local user
                // sent are logged.
                if (roomUsersModel.currentUserModel.id == emoteSendModel.userId)
                {
                    string emoteSendTitle = "emoteSent";
                    Dictionary<string, object> emoteSendParameters = new Dictionary<string, object>();
                    emoteSendParameters.Add("id", emoteSendModel.emoteId);
                    createGameEvent(emoteSendTitle, emoteSendParameters);
                }
                break;
        }
    }

    private void handlePurchaseInitiated(Product product)
    {
        createGameEvent("purchaseInitiated " + product.definition.id);
    }

    private void handlePurchaseFailed(Product product, PurchaseFailureReason reason)
    {
        string title = "purchaseFailed " + product.definition.id;
        Dictionary<String, object> parameters = new Dictionary<string, object>();
        parameters.Add("reason", reason.ToString());
        createGameEvent(title, parameters);
    }

    private void handlePurchaseInitiationFailed(Product product)
    {
        string title = "purchaseInitiationFailed";
        // The product can be null, and then the event carries no product id or availability.
        if (product != null)
        {
            // For example, a product id X that the store reports as unavailable gives
            // "purchaseInitiationFailed X not available".
            createGameEvent(title + " " + product.definition.id + " " + (product.availableToPurchase ? "available" : "not available"));
        } else {
            createGameEvent(title);
        }
    }

    private void handlePurchaseRestoreFailed()
    {
        createGameEvent("purchaseRestoreFailed");
    }

    private void handleStoreInitializationFailed(InitializationFailureReason error)
    {
        createGameEvent("storeInitializationFailed " + error.ToString());
    }

    private void createGameEvent(string title, Dictionary<string, object> parameters = null)
    {
        // For example, "roomJoined" on Android becomes "Android roomJoined".
        string platformTitle = Application.platform.ToString() + " " + title;
        if (!isEditor)
        {
            // parameters is null for events that have none.
            Analytics.CustomEvent(platformTitle, parameters);
        } else {
            string message = "EVENT: " + platformTitle;
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> entry in parameters)
                {
                    // The editor line lists each parameter as "; key=value" after the title.
                    message += "; " + entry.Key + "=" + entry.Value;
                }
            }
            Debug.Log(message);
        }
    }
}
