using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pulses an image between 0.9 and 1.1 scale while fading it in; the negative x mirrors it
/// horizontally.
/// </summary>
public class TapHintHandler : MonoBehaviour
{
	/// <summary>
	/// Duration, in seconds, of each tweening operation.
	/// </summary>
	private const float tweenDuration = 0.5f;

	/// <summary>
	/// Reference for the initial local scale of the game object.
	/// </summary>
	private Vector3 initialLocalScale = new Vector3(-.9f, .9f, .9f);

	/// <summary>
	/// Reference for the target local scale of the game object.
	/// </summary>
	private Vector3 targetLocalScale = new Vector3(-1.1f, 1.1f, 1.1f);

	public void initialize()
    {
        RectTransform rectTransform = transform.GetComponent<RectTransform>();
		rectTransform.localScale = initialLocalScale;

		Image image = GetComponent<Image>();
		image.color = new Color(1f, 1f, 1f, 0f);
		// Fades from fully transparent up to opaque over the same half second as one pulse step.
		image.DOFade(1f, tweenDuration);

		tween();
    }

	public void dispose()
    {
        RectTransform rectTransform = transform.GetComponent<RectTransform>();
        // Stops the scale tween, which ends the pulse loop since the next step is only started
        // from OnComplete.
        rectTransform.DOKill();

		Image image = GetComponent<Image>();
		image.DOKill();
	}

	/// <summary>
	/// Performs the temporal pulse scaling operation with tweening, recursively.
	/// </summary>
	private void tween()
    {
		RectTransform rectTransform = transform.GetComponent<RectTransform>();
        // Picks whichever end the object is not at; the exact vector match works because DOScale
        // finishes exactly on its target.
        Vector3 targetLocalScale = rectTransform.localScale == initialLocalScale ? this.targetLocalScale : initialLocalScale;
        rectTransform.DOScale(targetLocalScale, tweenDuration).OnComplete(tween);
    }
}
