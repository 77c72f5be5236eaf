/*
 * Shows one player's emote over their character for a fixed time. On Awake it clones the chosen
 * emote template into itself and sizes itself to fit the emote. It then plays the emote's sound
 * through the sender's PlayerHandler. It is destroyed after ACTIVE_PLAYER_CHANGE_DELAY_SECONDS, or
 * sooner when the same user sends a newer emote. Its anchor is clamped so the whole emote stays on
 * screen.
 */
using UnityEngine;

public class EmoteBillboardHandler : GenericBillboardHandler {

	public Transform emoteOrigin;
	public UserModel userModel;

	private Transform background;
	private Transform foreground;

	private float createdTimestamp;

	protected override void Awake() {
		base.Awake();
		background = this.transform.Find("Background");
		foreground = this.transform.Find("Foreground");
		// emoteOrigin and userModel must already be set, as createEmoteBillboard does before it
		// activates the clone.
		Transform emote = Instantiate(emoteOrigin, this.transform);
		BaseEmoteHandler baseEmoteHandler = emote.GetComponent<BaseEmoteHandler>();
		if (baseEmoteHandler is ImageEmoteHandler) {
			((ImageEmoteHandler) baseEmoteHandler).setRoomUserId(userModel.roomUserId);
		}
		TMPro.TextMeshProUGUI textMeshProUGUI = emote.GetComponent<TMPro.TextMeshProUGUI>();
		if (textMeshProUGUI != null) {
			textMeshProUGUI.raycastTarget = false; // don't handle raycasts from text
		}
		RectTransform emoteRectTransform = emote.GetComponent<RectTransform>();
		RectTransform selfRect = this.GetComponent<RectTransform>();
		// Sizes this billboard to the emote's rect so that the clamp below keeps the whole emote
		// visible.
		selfRect.offsetMax = new Vector2(emoteRectTransform.rect.width, emoteRectTransform.rect.height);
		createdTimestamp = Utils.getTimestamp();
		targetOffset = new Vector3(0f, 2.5f, 0f);

		emote.gameObject.SetActive(true);

		PlayerHandler playerHandler = targetTransform.parent.GetComponent<PlayerHandler>();
		playerHandler.playVoiceSound(baseEmoteHandler.emoteSound);
	}

	protected override void Update() {
		base.Update();
		// A billboard created at t = 10.0 is destroyed on the first frame at or after 10.0 +
		// ACTIVE_PLAYER_CHANGE_DELAY_SECONDS.
		if (Utils.getTimestamp() - Constants.ACTIVE_PLAYER_CHANGE_DELAY_SECONDS >= createdTimestamp) {
			Destroy(this.gameObject);
		}
	}

	protected override Transform assignTargetTransform() {
		return modelTransform.GetChild(0); // model of emote's sender
	}

	protected override Vector2 putAnchorInsideScreen(Vector2 anchor) {
		// Converts the normalised anchor to HUD pixels, clamps it so targetRectTransform fits
		// inside, and converts back. With a HUD width of 1000, a rect width of 100 and x = 0.95:
		// 950 is clamped to 900, giving 0.9.
		Vector2 unclampedAnchor = anchor;

		unclampedAnchor.x *= hudRect.width;
		unclampedAnchor.y *= hudRect.height;

		unclampedAnchor.x = Mathf.Max(unclampedAnchor.x, 0);
		unclampedAnchor.x = Mathf.Min(unclampedAnchor.x, hudRect.width - targetRectTransform.rect.width);
		unclampedAnchor.y = Mathf.Max(unclampedAnchor.y, 0);
		unclampedAnchor.y = Mathf.Min(unclampedAnchor.y, hudRect.height - targetRectTransform.rect.height);

		Vector2 clampedAnchor = unclampedAnchor;
		clampedAnchor.x /= hudRect.width;
		clampedAnchor.y /= hudRect.height;

		return clampedAnchor;
	}

	protected override void handlePositionInsideScreen(bool inside) {
		// The background shows while the target is on screen, and the foreground while it is off.
		background.gameObject.SetActive(inside);
		foreground.gameObject.SetActive(!inside);
	}

	protected override void handleServerCommand(Constants.ServerCommandType type, object data) {
		base.handleServerCommand(type, data);
		if (type == Constants.ServerCommandType.EMOTE_SEND) {
			EmoteSendModel emoteSendModel = (EmoteSendModel) data;

			PlayerModel targetPlayerModel = (PlayerModel) model;
			if (emoteSendModel.userId == targetPlayerModel.userId) {
				Destroy(this.gameObject); // replaced by the sender's newer emote
			}
		}
	}
}
