/*
 * Turns a click on an emote button into the static onEmoteSent event, carrying the id of the
 * pressed object's Emote child. Whenever the server sends ROOM_USERS, it tints this button's own
 * Emote child with the local user's room colour. The server-command subscription is added in Awake
 * and removed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;

public class EmoteContainerHandler : MonoBehaviour, IPointerClickHandler {

	public delegate void emoteSent (int emoteId);
	public static event emoteSent onEmoteSent;

	private void Awake() {
		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
    }

	/// <summary>
	/// Unsubscribing here keeps the static event from calling into a destroyed button.
	/// </summary>
	private void OnDestroy() {
		ServerCommandDecodeHandler.onCommandReceived -= handleServerCommand;
	}

	public void OnPointerClick(PointerEventData eventData){
		var go = eventData.pointerPress; 
		var emoteHandler = go.transform.Find("Emote").GetComponent<BaseEmoteHandler>();
        onEmoteSent(emoteHandler.id);
    }

	private void handleServerCommand(Constants.ServerCommandType type, object data){
        switch (type) {
			case Constants.ServerCommandType.ROOM_USERS:
				var roomUsersModel = (RoomUsersModel)data;
                // GetComponent yields null when the Emote child is not an image emote, so only
                // image emotes are tinted.
                var emoteHandler = transform.Find("Emote").GetComponent<ImageEmoteHandler>();

                if (emoteHandler != null){
                    emoteHandler.setRoomUserId(roomUsersModel.currentUserModel.roomUserId);                
                }

                break;
        }
    }
}
