/*
 * Bobs a tutorial marker two units above its model: the first child moves 20 units up and back
 * every half second, and each finished move starts the next. The marker destroys itself when the
 * tutorial hides the pointer for its model, and handlePositionInsideScreen does nothing, so
 * off-screen targets cause no change.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Assertions;

public class PointerBillboardHandler : GenericBillboardHandler
{
    private Vector2 initialAnchoredPosition;
    private Vector2 targetAnchoredPosition;
    private Tweener tweener;

    protected override void Awake()
    {
        base.Awake();

        TutorialGameModeHandler.onPointTutorialObjectToggle += handlePointTutorialObjectToggle;

        targetOffset = new Vector3(0, 2, 0);

        // The resting position and a point 20 units higher are the two ends of the bob.
        initialAnchoredPosition = targetAnchoredPosition = transform.GetChild(0).GetComponent<RectTransform>().anchoredPosition;
        targetAnchoredPosition.y += 20;

        createTweener();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        TutorialGameModeHandler.onPointTutorialObjectToggle -= handlePointTutorialObjectToggle;

        // Killing the tween ends the OnComplete chain, so createTweener does not run again after
        // destruction.
        if (tweener != null)
        {
            tweener.Kill();
            tweener = null;
        }
    }

    protected override Transform assignTargetTransform()
    {
        return modelTransform;
    }

    protected override void handlePositionInsideScreen(bool inside)
    {
        return;
    }

    private void handlePointTutorialObjectToggle(BaseModel baseModel, bool visible)
    {
        // Only a hide for this marker's own model removes it.
        if (!visible && baseModel == model)
        {
            Destroy(gameObject);
        }
    }

    private void createTweener()
    {
        Transform child = transform.GetChild(0);
        RectTransform rectTransform = child.GetComponent<RectTransform>();

        // The next end is chosen by comparing the current position with the resting one. Unity's
        // Vector2 equality tolerates tiny float error, so after a move back to rest the next move
        // goes up.
        Vector3 targetPosition = rectTransform.anchoredPosition == initialAnchoredPosition ? targetAnchoredPosition : initialAnchoredPosition;

        rectTransform.DOKill();

        tweener = rectTransform.DOAnchorPos(targetPosition, 0.5f).OnComplete(createTweener);
    }
}
