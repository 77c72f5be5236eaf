using DG.Tweening;
using UnityEngine;

public class BombDangerBillboardHandler : AbstractBillboardHandler {

	/// <summary>
	/// The warning shows only once the clamped anchor reaches the outer 15% band on any edge. For
	/// example, with 0.85, x &lt;= 0.15 or x &gt;= 0.85 triggers it.
	/// </summary>
	private static float inactiveMaximumAnchor = 0.85f;
	private static float inactiveMinimumAnchor = 1f - inactiveMaximumAnchor;

	private Transform circle;
	private Transform exclamationMark;

	/// <summary>
	/// This latches after the first trigger, so the sound and the looping tweens start at most once
	/// for each billboard.
	/// </summary>
	private bool previouslyActive;

	protected override void Awake() {
		base.Awake();

		circle = this.transform.Find("Circle");
		exclamationMark = this.transform.Find("ExclamationMark");
		targetOffset = new Vector3(0f, 0.75f, 0f);
	}

	private void OnDestroy() {
		// The infinite tweens must be killed before destruction, or DOTween keeps driving the
		// destroyed RectTransforms.
		circle.GetComponent<RectTransform>().DOKill();
		exclamationMark.GetComponent<RectTransform>().DOKill();
	}

	protected override Transform assignTargetTransform() {
		return modelTransform; // model of the entity with detection radius
	}

	protected override Vector2 putAnchorInsideScreen(Vector2 anchor) {
		Vector2 anchorInside = base.putAnchorInsideScreen(anchor);
		// True when the anchor lies in the border band, not in the central region.
		bool nearScreenEdge = (anchorInside.x <= inactiveMinimumAnchor || anchorInside.x >= inactiveMaximumAnchor || anchorInside.y <= inactiveMinimumAnchor || anchorInside.y >= inactiveMaximumAnchor);
		if (nearScreenEdge && !previouslyActive) { // came inside borders, run billboard immediately
			// The sound plays from the parent's AudioSource, which the HUD container provides.
			this.transform.parent.GetComponent<AudioSource>().Play();

			circle.gameObject.SetActive(true);
			exclamationMark.gameObject.SetActive(true);
			tween();
			previouslyActive = true;
		}
		return anchorInside;
	}

	private void tween() {
		RectTransform circleRectTransform = circle.GetComponent<RectTransform>();
		Vector3 newCircleRotation = circleRectTransform.localRotation.eulerAngles;
		newCircleRotation.z += 180f;
		// Incremental loops add 180° on each loop from the current angle, so the circle spins
		// continuously instead of snapping back.
		circleRectTransform.DOLocalRotate(newCircleRotation, 0.85f, RotateMode.LocalAxisAdd).SetLoops(-1, LoopType.Incremental);
		circleRectTransform.DOPunchScale(Vector3.one * 0.15f, 0.5f, 1, 1f).SetLoops(-1);

		RectTransform exclamationMarkRectTransform = exclamationMark.GetComponent<RectTransform>();
		Vector3 newExclamationMarkRotation = exclamationMarkRectTransform.localRotation.eulerAngles;
		newExclamationMarkRotation.z += 15f;
		exclamationMarkRectTransform.DOPunchRotation(newExclamationMarkRotation, 0.85f, 10, 1f).SetLoops(-1).SetDelay(0.15f);
	}
}
