using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps a UI element pinned over a world object while clamping it fully inside the parent HUD
/// rect.
/// </summary>
public abstract class AbstractBillboardHandler : MonoBehaviour
{
	public Transform modelTransform;

	protected RectTransform targetRectTransform;

	protected Rect hudRect;

	protected Vector3 targetOffset;

	protected Transform targetTransform;

	private Camera mainCamera;

	protected virtual void Awake()
	{
		targetTransform = assignTargetTransform();
		Camera[] allCameras = Camera.allCameras;
		foreach (Camera camera in allCameras)
		{
			if (((Object)camera).name == "MainCamera")
			{
				mainCamera = camera;
				break;
			}
		}
		targetRectTransform = ((Component)base.transform).GetComponent<RectTransform>();
		// The HUD size is read only once here, so resizing it later is not picked up.
		hudRect = ((Component)base.transform.parent).GetComponent<RectTransform>().rect;
	}

	protected abstract Transform assignTargetTransform();

	protected virtual void Update()
	{
		Vector3 vector = ((Component)targetTransform).transform.position;
		vector += targetOffset;
		Vector3 vector2 = mainCamera.WorldToViewportPoint(vector);
		Vector2 vector3 = new Vector2(vector2.x, vector2.y);
		Vector2 vector4 = putAnchorInsideScreen(vector3);
		// Subclasses are told whether the clamping had to move the anchor.
		handlePositionInsideScreen(vector4 == vector3);
		targetRectTransform.anchorMin = (targetRectTransform.anchorMax = vector4);
	}

	protected virtual void handlePositionInsideScreen(bool inside)
	{
	}

	/// <summary>
	/// The viewport point is converted to HUD pixels, clamped by half the element's size, and
	/// converted back. For example, on an 800-wide HUD with a 100-wide label, x ends up in [50,
	/// 750], which is [0.0625, 0.9375].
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
