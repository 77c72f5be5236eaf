/*
 * Shows one emote over a user's HUD slot. Awake copies the emote prefab under itself and tints
 * image emotes with the colour for the sender's roomUserId. It then shrinks its own rect to the
 * emote's size and plays the emote sound. The billboard removes itself after
 * ACTIVE_PLAYER_CHANGE_DELAY_SECONDS, or when the same user sends another emote. emoteOrigin and
 * userModel must be set before Awake runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class HUDEmoteBillboardHandler : MonoBehaviour {
    public Transform emoteOrigin;
	public UserModel userModel;

	private float createdTimestamp;

    private void Awake() {
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;

		var emote = Instantiate(emoteOrigin, transform);
        var emoteHandler = emote.GetComponent<BaseEmoteHandler>();

        if (emoteHandler is ImageEmoteHandler)
            ((ImageEmoteHandler)emoteHandler).setRoomUserId(userModel.roomUserId);

		var emoteRectTransform = emote.GetComponent<RectTransform>();

        var rectTransform = GetComponent<RectTransform>();
		// Insets every edge by half the size difference. A 100×100 rect around a 60×40 emote gets
		// offset (20, 30) and ends up 60×40, centred where it was.
		var offset = new Vector2((rectTransform.rect.width - emoteRectTransform.rect.width) / 2, (rectTransform.rect.height - emoteRectTransform.rect.height) / 2);
	    rectTransform.offsetMin += offset;
	    rectTransform.offsetMax -= offset;

		emote.gameObject.SetActive(true);

		createdTimestamp = Utils.getTimestamp();

		var audioSource = GetComponent<AudioSource>();
        audioSource.clip = emoteHandler.emoteSound;
        audioSource.Play();
    }

	private void OnDestroy() {
        ServerCommandDecodeHandler.onCommandReceived -= handleServerCommand;
    }

	private void Update() {
        var timestamp = Utils.getTimestamp();

		if (timestamp - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS >= createdTimestamp)
			Destroy(gameObject);
    }

    private void handleServerCommand(Constants.ServerCommandType type, object data){
        switch (type) {
			case Constants.ServerCommandType.EMOTE_SEND:
		        var emoteSendModel = (EmoteSendModel)data;
				
		        // Only the same user's emotes remove this one; other users' emotes leave it in
		        // place.
		        if (emoteSendModel.userId == userModel.id)
			        Destroy(gameObject);

                break;
        }
    }
}
