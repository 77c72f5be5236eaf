/*
 * Keeps a UI element over a world-space target. Each frame it projects the target's position plus
 * an offset into viewport coordinates, using the camera named MainCamera. It then clamps that
 * point so the element stays fully inside its parent rectangle and uses it as the anchor.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public abstract class AbstractBillboardHandler : MonoBehaviour
{
	public Transform modelTransform;

	protected RectTransform targetRectTransform;

	protected Rect hudRect;

	protected Vector3 targetOffset;

	protected Transform targetTransform;

	/// <summary>
	/// Update needs a camera named MainCamera; if none is found in Awake, this stays null.
	/// </summary>
	private Camera mainCamera;

	protected virtual void Awake()
	{
		targetTransform = assignTargetTransform();
		foreach (Camera camera in Camera.allCameras)
		{
			if (camera.name == "MainCamera")
			{
				mainCamera = camera;
				break;
			}
		}
		targetRectTransform = transform.GetComponent<RectTransform>();
		hudRect = transform.parent.GetComponent<RectTransform>().rect;
	}

	/// <summary>
	/// Subclasses return the transform to follow; called once, at the start of Awake.
	/// </summary>
	protected abstract Transform assignTargetTransform();

	protected virtual void Update()
	{
		Vector3 position = targetTransform.position;
		position += targetOffset;
		Vector3 viewportPoint = mainCamera.WorldToViewportPoint(position);
		Vector2 anchor = new Vector2(viewportPoint.x, viewportPoint.y);
		Vector2 anchorInside = putAnchorInsideScreen(anchor);
		handlePositionInsideScreen(anchorInside == anchor);
		targetRectTransform.anchorMin = targetRectTransform.anchorMax = anchorInside;
	}

	protected virtual void handlePositionInsideScreen(bool inside)
	{
	}

	/// <summary>
	/// Works in parent-rectangle pixels. For example, parent width 1000, element width 100 and
	/// viewport x 1.2 give 1200, clamped to 950 and returned as 0.95. Any clamping makes the result
	/// differ from the input, which Update reports as outside.
	/// </summary>
	protected virtual Vector2 putAnchorInsideScreen(Vector2 anchor)
	{
		Vector2 result = anchor;
		result.x *= hudRect.width;
		result.y *= hudRect.height;
		result.x = Mathf.Max(result.x, targetRectTransform.rect.width / 2f);
		result.x = Mathf.Min(result.x, hudRect.width - targetRectTransform.rect.width / 2f);
		result.y = Mathf.Max(result.y, targetRectTransform.rect.height / 2f);
		result.y = Mathf.Min(result.y, hudRect.height - targetRectTransform.rect.height / 2f);
		result.x /= hudRect.width;
		result.y /= hudRect.height;
		return result;
	}
}
