/*
 * Draws a segmented hitpoints bar for one player. Awake creates one segment per hitpoint of the
 * limit for the player's type. Update polls the hitpoint count each frame and recolours the
 * segments only when it changes. metadataModel and playerModel are read in Awake, so they must be
 * assigned before it runs.
 */
using UnityEngine;
using UnityEngine.UI;

public class HitpointsBarHandler : MonoBehaviour {
    /// <summary>
    /// Hues for 1, 2 and 3 hitpoints: red, yellow and green in HSV.
    /// </summary>
    private static float[] colors = new[] { 0f, 0.167f, 0.333f };

	public Transform foregroundOrigin;

	public MetadataModel metadataModel;
	public PlayerModel playerModel;

    private Transform foregroundContainer;

	private int previousHitpoints;

    private void Awake() {
		foregroundContainer = transform.Find("ForegroundContainer");
		var hitpointsLimit = metadataModel.hitpointLimits[playerModel.type];
	    var hitpointsLengthFactor = 1f / hitpointsLimit;

		for (var i = 0; i < hitpointsLimit; i++) {
		    var foregroundTransform = Instantiate(foregroundOrigin, foregroundContainer);

			var foregroundRectTransform = foregroundTransform.GetComponent<RectTransform>();
			foregroundRectTransform.pivot = Vector2.zero;
			// Example with a limit of 4: segment 2 spans anchors 0.5 to 0.75 horizontally and the
			// full height.
			foregroundRectTransform.anchorMin = new Vector2(i * hitpointsLengthFactor, 0);
			foregroundRectTransform.anchorMax = new Vector2((i + 1) * hitpointsLengthFactor, 1);

			var foregroundImage = foregroundTransform.GetComponent<Image>();
			foregroundImage.raycastTarget = false;
		}

		updateHitpoints();
    }

	private void Update() {
		if (playerModel.hitpoints != previousHitpoints)
			updateHitpoints();
    }

	private void updateHitpoints() {
		var hitpointsLimit = metadataModel.hitpointLimits[playerModel.type];
		// The hitpoint count picks the hue, with 0 clamped to the first entry; for example, 2
		// hitpoints gives hue 0.167.
		var h = colors[Mathf.Max(playerModel.hitpoints - 1, 0)];
		var s = 0.6f;
		var v = 0.95f;

	    var rgb = Color.HSVToRGB(h, s, v);

	    var i = 0;

		foreach (Transform item in foregroundContainer) {
		    var image = item.GetComponent<Image>();

		    var reminderAlpha = image.color.a;

		    // The first playerModel.hitpoints segments take the colour and the rest turn white,
		    // each keeping its own alpha.
		    var currentRgb = i++ < playerModel.hitpoints ? rgb : Color.white;
		    currentRgb.a = reminderAlpha;

		    image.color = currentRgb;
		}

		previousHitpoints = playerModel.hitpoints;
	}
}
