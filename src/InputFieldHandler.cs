using TMPro;
using UnityEngine;

/// <summary>
/// Raises the bottom anchor of the container toward the keyboard's top edge while the field is
/// focused, easing back down to 0 when it is not.
/// </summary>
public class InputFieldHandler : MonoBehaviour
{
    public Transform mainContainer;

    /// <summary>
    /// Keyboard positioning speed for positioning input field container in order to have it visible when keyboard shows in a Android device.
    /// </summary>
    private static float keyboardPositioningKpps = 7;

    private TMP_InputField inputField;

    private RectTransform mainContainerRectTransform;

    private void Awake()
    {
        inputField = transform.GetComponent<TMP_InputField>();
        mainContainerRectTransform = mainContainer.GetComponent<RectTransform>();
    }

    private void LateUpdate()
    {
        float ratio;

        if (inputField.isFocused)
        {
            ratio = getKeyboardHeightRatio();
        }
        else
        {
            ratio = 0;
        }

        Vector2 leftBottomCornerAnchorMin = mainContainerRectTransform.anchorMin;
        float leftBottomCornerAnchorHeight = ratio - leftBottomCornerAnchorMin.y;
        // Moves a fraction of the remaining gap each frame, a smooth approach; at 60 fps about
        // 7/60 of the gap closes each frame.
        leftBottomCornerAnchorMin.y += leftBottomCornerAnchorHeight * keyboardPositioningKpps * Time.deltaTime;
        mainContainerRectTransform.anchorMin = leftBottomCornerAnchorMin;
    }

    /// <summary>
    /// Gets the height ratio of keyboard in relation to device screen height in order to have it correctly positioned.
    /// </summary>
    /// <returns><c>Ratio of keyboard height, between 0 and 1, or 0.5 when running in the editor.</c></returns>
    private float getKeyboardHeightRatio()
    {
        if (Application.isEditor)
        {
            return 0.5f;
        }

        // Asks the Android view for its visible frame; the part of the screen it does not cover is
        // taken as the keyboard height.
        using (AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
        {
            using (AndroidJavaObject activity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity"))
            using (AndroidJavaObject player = activity.Get<AndroidJavaObject>("mUnityPlayer"))
            using (AndroidJavaObject rootView = player.Call<AndroidJavaObject>("getView"))
            using (AndroidJavaObject visibleFrame = new AndroidJavaObject("android.graphics.Rect"))
            {
                rootView.Call("getWindowVisibleDisplayFrame", visibleFrame);
                // Uses float division: a 1920 screen with 1200 visible gives 0.375.
                return (float)(Screen.height - visibleFrame.Call<int>("height")) / Screen.height;
            }
        }
    }
}
