/*
 * Animates the move-tutorial hint. initialize resets the hint to anchored zero, mirrors it
 * horizontally for reversed orientation and fades it in, then starts a chain of one-second moves
 * through a fixed loop of points in which each finished move starts the next. dispose kills the
 * image and position tweens, which ends the chain.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class MoveHintHandler : MonoBehaviour
{
    /// <summary>
    /// Anchored positions visited in order; the index wraps from the last back to the first.
    /// </summary>
    private static Vector2[] points =
    {
        new Vector2(0, 30), new Vector2(-30, -10), new Vector2(40, -10), new Vector2(0, -55)
    };

    private const float tweenDuration = 1;

    /// <summary>
    /// This index is not reset in initialize, so a restarted hint resumes the loop where it
    /// stopped.
    /// </summary>
    private int currentPointIndex;

    public void initialize()
    {
        bool orientationReversed = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_ORIENTATION_REVERSED, false);

        RectTransform rectTransform = transform.GetComponent<RectTransform>();
        rectTransform.anchoredPosition = Vector2.zero;

        Vector3 scale = rectTransform.localScale;
        scale.x = orientationReversed ? -1 : 1;
        rectTransform.localScale = scale;

        Image image = GetComponent<Image>();

        image.DOFade(1, tweenDuration);

        tween();
    }

    public void dispose()
    {
        Image image = GetComponent<Image>();
        image.DOKill();

        RectTransform rectTransform = transform.GetComponent<RectTransform>();
        rectTransform.DOKill();
    }

    private void tween()
    {
        currentPointIndex = currentPointIndex == points.Length - 1 ? 0 : currentPointIndex + 1;

        RectTransform rectTransform = transform.GetComponent<RectTransform>();
        Vector2 point = points[currentPointIndex];

        // OnComplete calls tween again, so the motion repeats until dispose kills the tween.
        rectTransform.DOAnchorPos(point, tweenDuration)
            .OnComplete(tween);
    }
}
