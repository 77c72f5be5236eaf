/*
 * Animates a loading sprite before the label's original text, stepping through eight frames at
 * twelve frames a second.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LabelLoadingTextHandler : MonoBehaviour {
	private string originalTextValue;
    protected TextMeshProUGUI text;

	protected virtual void Awake() {
	    text = GetComponent<TextMeshProUGUI>();

		originalTextValue = text.text;
	}

	protected virtual void Update () {
		// At Time.time 1.5, 18 % 8 gives frame 2.
		var frameIndex = (int) (Time.time * 12 % 8);
		
		text.text = "<sprite name=\"sprite_loading_" + frameIndex  + "\">" + originalTextValue;
	}
}
