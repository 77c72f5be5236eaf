/*
 * Shows a floating panel for another player, with a name, a hitpoints bar while alive, and a ghost
 * bar with a countdown while a ghost, switched by server commands. putAnchorInsideScreen keeps the
 * panel on the HUD by shrinking its side offsets to between an eighth and a half of its width and
 * clamping the anchor. handlePositionInsideScreen fades it to 0.65 alpha when its target leaves
 * the screen. The panel is turned off when it belongs to the local player.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Assertions;

public class PlayerBillboardHandler : GenericBillboardHandler
{
    public MetadataModel metadataModel;
    public RoomStateModel roomStateModel;

    private TextMeshProUGUI nameText;
    private Transform hitpointsBar;
    private Transform ghostBar;

    /// <summary>
    /// Side offsets are clamped between these two, set in Awake to half and an eighth of the panel
    /// width.
    /// </summary>
    private float maximumOffset;
    private float minimalOffset;
    /// <summary>
    /// Starts true, so the first report of the target being outside triggers a fade.
    /// </summary>
    private bool previouslyInside;

    protected override void Awake()
    {
        base.Awake();

        ModelsUpdateHandler.onActiveModelChanged += handleActiveModelChanged;

        PlayerModel playerModel = (PlayerModel)model;

        nameText = transform.Find("Name").GetComponent<TextMeshProUGUI>();
        nameText.text = playerModel.username;

        hitpointsBar = transform.Find("HitpointsBar");
        HitpointsBarHandler hpBarHandler = hitpointsBar.GetComponent<HitpointsBarHandler>();
        hpBarHandler.metadataModel = metadataModel;
        hpBarHandler.playerModel = playerModel;

        ghostBar = transform.Find("GhostBar");

        // The starting bar follows the player's state when the panel is created.
        if(playerModel.ghost)
        {
            initializeGhostMode();
        }
        else
        {
            initializePlayerMode();
        }

        maximumOffset = targetRectTransform.rect.width / 2;
        minimalOffset = targetRectTransform.rect.width / 8;
        previouslyInside = true;

        // The panel floats 3 world units above the target.
        targetOffset = new Vector3(0, 3, 0);
    }

    protected override void OnDestroy()
    {
        ModelsUpdateHandler.onActiveModelChanged -= handleActiveModelChanged;

        metadataModel = null;
        roomStateModel = null;

        base.OnDestroy();
    }

    protected override Transform assignTargetTransform()
    {
        // Follows the first child of the player's transform rather than the root.
        return modelTransform.GetChild(0);
    }

    /// <summary>
    /// Example: panel width 200 (offsets 25 to 100), HUD width 1000, anchor x 0.03 gives 30 pixels:
    /// the left offset is 30 and the right offset 100, and the anchor stays at 0.03. At x 0.01 (10
    /// pixels) the left offset rises to the 25 minimum and the anchor is pushed to 25, which
    /// returns 0.025.
    /// </summary>
    protected override Vector2 putAnchorInsideScreen(Vector2 anchor)
    {
        Vector2 realAnchor = anchor;
        realAnchor.x *= hudRect.width;
        realAnchor.y *= hudRect.height;

        float leftOffset = realAnchor.x;
        float rightOffset = hudRect.width - leftOffset;

        float newLeftOffset = Mathf.Min(leftOffset, maximumOffset);
        newLeftOffset = Mathf.Max(newLeftOffset, minimalOffset);
        Vector2 currentMinOffset = targetRectTransform.offsetMin;
        currentMinOffset.x = newLeftOffset * -1;
        targetRectTransform.offsetMin = currentMinOffset;

        float newRightOffset = Mathf.Min(rightOffset, maximumOffset);
        newRightOffset = Mathf.Max(newRightOffset, minimalOffset);
        Vector2 currentMaxOffset = targetRectTransform.offsetMax;
        currentMaxOffset.x = newRightOffset;
        targetRectTransform.offsetMax = currentMaxOffset;

        // A shrunk side means the panel is narrow, so the ghost timer drops its minutes.
        bool offsetZoomedOut = newRightOffset < maximumOffset || newLeftOffset < maximumOffset;

        ghostBar.Find("Timer").GetComponent<TimerHandler>().setShowMinutes(!offsetZoomedOut);

        realAnchor.x = Mathf.Max(realAnchor.x, newLeftOffset);
        realAnchor.x = Mathf.Min(realAnchor.x, hudRect.width - newRightOffset);
        // Vertically, half the panel height is kept clear of the top and bottom edges.
        realAnchor.y = Mathf.Max(realAnchor.y, targetRectTransform.rect.height / 2);
        realAnchor.y = Mathf.Min(realAnchor.y, hudRect.height - targetRectTransform.rect.height / 2);

        Vector2 boundAnchor = realAnchor;
        boundAnchor.x /= hudRect.width;
        boundAnchor.y /= hudRect.height;

        return boundAnchor;
    }

    protected override void handlePositionInsideScreen(bool inside)
    {
        // Fades run only when the inside/outside state changes, not on every call.
        if (inside != previouslyInside)
        {
            fadeChildren(transform, inside);
            previouslyInside = inside;
        }
    }

    protected override void handleServerCommand(Constants.ServerCommandType type, System.Object data)
    {
        base.handleServerCommand(type, data);

        switch (type)
        {
            case Constants.ServerCommandType.PLAYER_TURNED_GHOST:
            {
                PlayerTurnedGhostModel playerTurnedGhostModel = (PlayerTurnedGhostModel)data;

                // Commands about other players are ignored.
                if (playerTurnedGhostModel.playerId == model.id)
                {
                    initializeGhostMode();
                }
                break;
            }
            case Constants.ServerCommandType.PLAYER_CAME_TO_LIFE:
            {
                PlayerInteractionModel playerInteractionModel = (PlayerInteractionModel)data;

                if (playerInteractionModel.playerId == model.id)
                {
                    initializePlayerMode();
                }

                break;
            }
        }
    }

    private void initializePlayerMode()
    {
        hitpointsBar.gameObject.SetActive(true);
        ghostBar.gameObject.SetActive(false);
    }

    private void initializeGhostMode()
    {
        hitpointsBar.gameObject.SetActive(false);
        ghostBar.gameObject.SetActive(true);

        Transform timerTransform = ghostBar.Find("Timer");
        TimerHandler timerHandler = timerTransform.GetComponent<TimerHandler>();
        // The countdown starts from the model's remainingTime each time the player turns ghost.
        timerHandler.setRemainingTime(((PlayerModel)model).remainingTime);
        timerHandler.enabled = true;
        timerTransform.gameObject.SetActive(true);
    }

    private void handleActiveModelChanged(BaseModel activeModel)
    {
        // The panel's model is compared with the room's current player rather than with the
        // argument, and the whole GameObject is turned off for the local player.
        bool isOtherPlayer = model != roomStateModel.currentPlayerModel;

        gameObject.SetActive(isOtherPlayer);
        enabled = isOtherPlayer;
    }

    /// <summary>
    /// Recursively fades every Image and TextMeshProUGUI under parent over one second; killing each
    /// one's running tween first stops an earlier fade from overriding this one.
    /// </summary>
    private void fadeChildren(Transform parent, bool inside)
    {
        foreach (Transform child in parent)
        {
            Image image = child.GetComponent<Image>();

            if (image != null)
            {
                image.DOKill();
                image.DOFade(inside ? 1 : 0.65f, 1);
            }

            TextMeshProUGUI text = child.GetComponent<TextMeshProUGUI>();

            if (text != null)
            {
                text.DOKill();
                text.DOFade(inside ? 1 : 0.65f, 1);
            }

            fadeChildren(child, inside);
        }
    }
}
