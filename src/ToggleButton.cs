/*
 * Shows one of two sprites on the sibling Button's image. setEnabled changes only the sprite, not
 * interactivity, and needs Awake to have run.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ToggleButton : MonoBehaviour {

	public Sprite disabledSprite;
	public Sprite enabledSprite;

	private Button button;

	private void Awake () {
		button = GetComponent<Button>();
	}

	public void setEnabled (bool enabled) {
		button.image.sprite = enabled ? enabledSprite : disabledSprite;
	}
}
