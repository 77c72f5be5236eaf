/*
 * Blinks a pointer sprite in front of the label's text every 0.4 seconds, playing the attached
 * sound each time it appears.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LabelContinueForwardTextHandler : MonoBehaviour {
    private const float blinkDuration = 0.4f;

    private string originalTextValue;

    private bool visible;
    private float visibleTimestamp;

    private void Awake() {
        originalTextValue = GetComponent<TextMeshProUGUI>().text;

        // Backdating the timestamp makes the first Update switch the sprite on at once.
        visibleTimestamp = Utils.getTimestamp() - blinkDuration;
    }

    private void Update() {
        var timestamp = Utils.getTimestamp();

        if (timestamp - blinkDuration >= visibleTimestamp) {
            visible = !visible;

            if (visible)
                GetComponent<AudioSource>().Play();

            // The sprite stays in the string at alpha FF or 00 rather than being removed, so the
            // text does not shift between phases.
            var alphaHex = (visible ? byte.MaxValue : byte.MinValue).ToString("X2");

            GetComponent<TextMeshProUGUI>().text = "<sprite name=\"sprite_pointer\" color=#ffffff" + alphaHex + ">" + originalTextValue;

            visibleTimestamp = timestamp;
        }
    }
}
