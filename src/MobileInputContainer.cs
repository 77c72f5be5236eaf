/*
 * Turns on-screen touches into movement directions for the local player and slides the joystick
 * and bomb button in and out. Awake finds the child elements, sets the drag radius and dead zone
 * from screen DPI, and lays the controls out for the stored orientation; a later orientation
 * change runs that layout again. Each evaluateInput either switches the observed player on a tap
 * or passes one tracked finger to evaluateControlsTouch, which updates originPoint and diff and
 * then drives evaluateDirection, the joystick and the direction pointer. Tutorial timestamps make
 * the joystick or bomb button flicker until the tutorial ends or hideElements resets them.
 * Active-model changes and server commands decide when the controls are shown or hidden.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Assertions;

public class MobileInputContainer : AbstractInputHandler
{
    private Transform bombButton;
    private Vector2 bombButtonInitialAnchoredPosition;
    private Vector2 bombButtonTargetAnchoredPosition;
    private Transform joystick;
    private Vector2 joystickInitialAnchoredPosition;
    private Vector2 joystickCurrentAnchoredPosition;
    private Vector2 joystickTargetAnchoredPosition;
    private Transform direction;
    private Transform moveHint;
    private Transform tapHint;
    /// <summary>
    /// Local y of the direction pointer when the drag reaches the full radius; it is scaled by
    /// diff.magnitude / originPointMaxDistance.
    /// </summary>
    private static float magnitudePointerDistanceMultiplier = 80;
    /// <summary>
    /// Multiplied by Screen.dpi in Awake to get the drag radius in pixels; at 400 dpi this gives
    /// 80.
    /// </summary>
    private static float dpiToDistanceRatio = 0.2f;
    /// <summary>
    /// Multiplied by Screen.dpi to get both the dead-zone radius and the near-diagonal tolerance;
    /// at 400 dpi this gives 20 pixels.
    /// </summary>
    private static float dpiToSnappingMinXYRatio = 0.05f;
    /// <summary>
    /// Reused by isTouchOverUIObject, which clears it on each call, so no new list is made per
    /// touch.
    /// </summary>
    private List<RaycastResult> raycastResults;
    private Camera mainCamera;
    private Transform directionPlane;
    private Transform directionPointer;
    private Transform currentPlayerTransform;
    /// <summary>
    /// Screen point the drag is measured from; it is pulled along behind the finger so diff never
    /// exceeds originPointMaxDistance.
    /// </summary>
    private Vector2 originPoint;
    private Vector2 diff;
    private bool isMoving;
    private Constants.Direction previousDirection;
    /// <summary>
    /// True right after the direction changes to or from NONE, which lets a near-diagonal drag
    /// still fire its first direction.
    /// </summary>
    private bool firstTouch;
    private float originPointMaxDistance;
    private float snappingMinXYDiff;
    /// <summary>
    /// fingerId of the touch that drives the controls; -1 means no finger is tracked.
    /// </summary>
    private int controlsTouchId;
    /// <summary>
    /// float.MaxValue means no tutorial is running, because the timestamp check in evaluateInput
    /// never passes.
    /// </summary>
    private float moveTutorialStartTimestamp;
    private float bombTutorialStartTimestamp;

    /// <summary>
    /// Seconds per flicker step; the highlighted control switches alpha at each step.
    /// </summary>
    private const float flickerPeriod = 0.1f;

    public void handleBombPlace()
    {
        fireBombPlaced();
    }

    protected override void Awake()
    {
        base.Awake();

        PersistenceHandler.onPropertyChanged += handlePropertyChanged;

        bombButton = transform.Find("BombPlaceButton");
        tapHint = bombButton.Find("TapHint");

        direction = transform.Find("Direction");
        directionPlane = direction.Find("Plane");
        directionPointer = directionPlane.Find("Pointer");

        joystick = transform.Find("Joystick");
        moveHint = joystick.Find("MoveHint");

        // Both distances scale with physical screen density, so a drag covers about the same
        // finger distance on any device.
        originPointMaxDistance = Screen.dpi * dpiToDistanceRatio;
        snappingMinXYDiff = Screen.dpi * dpiToSnappingMinXYRatio;

        previousDirection = Constants.Direction.NONE;
        firstTouch = true;
        controlsTouchId = -1;

        // The main camera is found by GameObject name and the first match is used;
        // evaluateDirectionPointer projects the player through it.
        foreach (Camera camera in Camera.allCameras)
        {
            if (camera.name == "MainCamera")
            {
                mainCamera = camera;
                break;
            }
        }

        raycastResults = new List<RaycastResult>();

        // Both flicker branches stay off until a tutorial sets a real start time.
        moveTutorialStartTimestamp = float.MaxValue;
        bombTutorialStartTimestamp = float.MaxValue;

        // Lays out the controls for the stored orientation, which also hides them at once until an
        // active model or tutorial shows them.
        handleOrientationReversed(PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_ORIENTATION_REVERSED, false));
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // The handler is static, so it must be removed here or a destroyed instance would still
        // receive property changes.
        PersistenceHandler.onPropertyChanged -= handlePropertyChanged;
    }

    protected override void handleActiveModelChanged(BaseModel activeModel)
    {
        base.handleActiveModelChanged(activeModel);

        // Controls appear only while the room is running and the active model is the local player;
        // any other model or an ended room hides them.
        if (!roomStateModel.ended && roomStateModel.currentPlayerModel == activeModel)
        {
            // Looked up by player id; evaluateDirectionPointer later places the direction
            // indicator above this transform.
            currentPlayerTransform = roomStateModel.objects[roomStateModel.currentPlayerModel.id];

            // A ghost gets the joystick but no bomb button.
            if (!roomStateModel.currentPlayerModel.ghost)
            {
                toggleBombButton(true);
            }

            toggleJoystick(true);
        }
        else
        {
            hideElements();
        }
    }

    protected override void evaluateInput()
    {
        // While observing, a fresh first touch outside any UI element switches to another player
        // instead of moving.
        if (isObserving)
        {
            if (Input.touches.Length > 0 && Input.touches[0].phase == TouchPhase.Began && !isTouchOverUIObject(Input.touches[0].position))
            {
                fireActivePlayerChanged();
            }
        }
        else if (!roomStateModel.currentPlayerModel.destroyed)
        {
            evaluateTouchInput();
        }

        // The move tutorial flicker takes priority over the bomb one. Example: 0.25 s elapsed
        // gives period 2, which is even, so alpha is 1; at 0.35 s period 3 gives alpha 0.33.
        float timestamp = Utils.getTimestamp();

        if (timestamp >= moveTutorialStartTimestamp)
        {
            float elapsed = timestamp - moveTutorialStartTimestamp;
            uint period = (uint)(elapsed / flickerPeriod);
            bool visible = period % 2 == 0;

            Image joystickImage = joystick.GetComponent<Image>();

            Color color = joystickImage.color;
            color.a = visible ? 1 : 0.33f;
            joystickImage.color = color;
        }
        else if (timestamp >= bombTutorialStartTimestamp)
        {
            float elapsed = timestamp - bombTutorialStartTimestamp;
            uint period = (uint)(elapsed / flickerPeriod);
            bool visible = period % 2 == 0;

            Image bombImage = bombButton.GetComponent<Image>();

            Color color = bombImage.color;
            color.a = visible ? 1 : 0.33f;
            bombImage.color = color;
        }
    }

    protected override void handleTutorialToggle(Constants.TutorialType tutorialType, bool visible)
    {
        base.handleTutorialToggle(tutorialType, visible);

        // Showing a tutorial adds its hint and flicker only on mobile, but the matching control is
        // requested either way; the toggle methods themselves refuse to show controls off mobile.
        if (visible)
        {
            switch (tutorialType)
            {
                case Constants.TutorialType.MOVE:
                {
                    if (Utils.isRunningOnMobile())
                    {
                        moveHint.GetComponent<MoveHintHandler>().initialize();

                        moveHint.gameObject.SetActive(true);

                        moveTutorialStartTimestamp = Utils.getTimestamp();
                    }

                    toggleJoystick(true);

                    break;
                }
                case Constants.TutorialType.BOMB:
                {
                    if (Utils.isRunningOnMobile())
                    {
                        tapHint.GetComponent<TapHintHandler>().initialize();

                        tapHint.gameObject.SetActive(true);

                        bombTutorialStartTimestamp = Utils.getTimestamp();
                    }

                    toggleBombButton(true);

                    break;
                }
            }
        }
        else
        {
            // Ending the move tutorial leaves the joystick in place, while ending the bomb
            // tutorial also slides the bomb button away.
            switch (tutorialType)
            {
                case Constants.TutorialType.MOVE:
                {
                    if (Utils.isRunningOnMobile())
                    {
                        handleMoveTutorialEnded();
                    }

                    break;
                }
                case Constants.TutorialType.BOMB:
                {
                    if (Utils.isRunningOnMobile())
                    {
                        handleBombTutorialEnded();
                    }

                    toggleBombButton(false);

                    break;
                }
            }
        }
    }

    protected override void handleServerCommand(Constants.ServerCommandType type, System.Object data)
    {
        base.handleServerCommand(type, data);

        // Each case only affects the local player's controls; commands about other players are
        // ignored, and a room end hides everything.
        switch (type)
        {
            case Constants.ServerCommandType.PLAYER_TURNED_GHOST:
            {
                PlayerTurnedGhostModel playerTurnedGhostModel = (PlayerTurnedGhostModel)data;

                // A ghost cannot place bombs, so only the bomb button is hidden and the joystick
                // stays.
                if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerTurnedGhostModel.playerId)
                {
                    toggleBombButton(false);
                }

                break;
            }
            case Constants.ServerCommandType.PLAYER_CAME_TO_LIFE:
            {
                PlayerInteractionModel playerInteractionModel = (PlayerInteractionModel)data;

                if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerInteractionModel.playerId)
                {
                    toggleBombButton(true);
                }

                break;
            }
            case Constants.ServerCommandType.OBJECT_DESTROY:
            {
                ObjectDestroyModel objectDestroyModel = (ObjectDestroyModel)data;

                if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == objectDestroyModel.objectId)
                {
                    hideElements();
                }

                break;
            }
            case Constants.ServerCommandType.ROOM_END:
            {
                hideElements();

                break;
            }
        }
    }

    protected override void dispose()
    {
        base.dispose();

        // Passing 0 snaps the controls to their hidden positions instead of animating them.
        hideElements(0);
    }

    private void handlePropertyChanged(string name, System.Object value)
    {
        // Other persisted properties are ignored; the orientation value is expected to be a bool.
        if (name == PersistenceHandler.KEY_ORIENTATION_REVERSED)
        {
            handleOrientationReversed((bool)value);
        }
    }

    /// <summary>
    /// In reversed orientation the bomb button is pinned to the bottom-right corner (anchor and
    /// pivot at (1,0)) and the joystick to the bottom-left; otherwise the bomb button goes
    /// bottom-left and the joystick bottom-right. The offsets keep the button's current width and
    /// height in both layouts.
    /// </summary>
    private void handleOrientationReversed(bool orientationReversed)
    {
        RectTransform bombRectTransform = bombButton.GetComponent<RectTransform>();
        Rect bombRect = bombRectTransform.rect;

        bombRectTransform.anchorMin = bombRectTransform.anchorMax = bombRectTransform.pivot = orientationReversed ?
            new Vector2(1, 0) :
            Vector2.zero;

        bombRectTransform.offsetMin = orientationReversed ?
            new Vector2(bombRect.width * -1, 0) :
            Vector2.zero;

        bombRectTransform.offsetMax = orientationReversed ?
            new Vector2(0, bombRect.height) :
            new Vector2(bombRect.width, bombRect.height);

        // The hidden position is the shown one moved 200 units down, so hiding slides the control
        // off the bottom edge.
        bombButtonInitialAnchoredPosition = bombRectTransform.anchoredPosition;
        bombButtonTargetAnchoredPosition = bombButtonInitialAnchoredPosition;
        bombButtonTargetAnchoredPosition.y -= 200;

        RectTransform canvasRectTransform = GetComponent<RectTransform>();
        RectTransform joystickRectTransform = joystick.GetComponent<RectTransform>();

        float joystickRadius = joystickRectTransform.rect.width / 2;

        // The joystick sits 20 units in from the edges. Example: a 200-wide joystick (radius 100)
        // on a 1080-wide canvas goes to (960, 120) normally and to (120, 120) when reversed.
        joystickRectTransform.anchoredPosition = orientationReversed ?
            new Vector2(joystickRadius + 20, joystickRadius + 20) :
            new Vector2(canvasRectTransform.rect.width - joystickRadius - 20, joystickRadius + 20);

        // joystickCurrentAnchoredPosition is the resting spot evaluateControlsTouch returns the
        // joystick to when no drag is active.
        joystickInitialAnchoredPosition = joystickCurrentAnchoredPosition = joystickRectTransform.anchoredPosition;

        joystickTargetAnchoredPosition = joystickInitialAnchoredPosition;
        joystickTargetAnchoredPosition.y -= 200;

        // The new positions only apply after the next show, so the controls are snapped hidden
        // here.
        hideElements(0);
    }

    private void hideElements(float duration = 0.5f)
    {
        // Clearing the direction state makes the next drag count as a first touch again.
        previousDirection = Constants.Direction.NONE;
        firstTouch = true;

        toggleBombButton(false, duration);
        toggleJoystick(false, duration);

        direction.gameObject.SetActive(false);

        handleMoveTutorialEnded();
        handleBombTutorialEnded();
    }

    /// <summary>
    /// Only one finger drives the controls. If a finger is tracked, only that finger is evaluated;
    /// otherwise the first touch not over UI is adopted. When the tracked finger is gone from
    /// Input.touches, or no touch qualifies, the loop ends and tracking is cleared.
    /// </summary>
    private void evaluateTouchInput()
    {
        Touch[] touches = Input.touches;

        foreach (Touch touch in touches)
        {
            if (controlsTouchId > -1)
            {
                if (touch.fingerId == controlsTouchId)
                {
                    evaluateControlsTouch(touch.position, touch.phase);

                    return;
                }
            }
            else if (!isTouchOverUIObject(touch.position))
            {
                controlsTouchId = touch.fingerId;

                evaluateControlsTouch(touch.position, touch.phase);

                return;
            }
        }

        controlsTouchId = -1;
    }

    private void evaluateMouseInput()
    {
        TouchPhase phase;

        if (Input.GetMouseButtonDown(0))
        {
            phase = TouchPhase.Began;
        }
        else if (Input.GetMouseButton(0))
        {
            phase = TouchPhase.Moved;
        }
        else if (Input.GetMouseButtonUp(0))
        {
            phase = TouchPhase.Ended;
        }
        else
        {
            return;
        }

        Vector3 currentPoint = Input.mousePosition;
        evaluateControlsTouch(currentPoint, phase);
    }

    private void evaluateControlsTouch(Vector2 currentPoint, TouchPhase phase)
    {
        // A point over UI cancels the drag whatever its phase, so pressing a button never moves
        // the player.
        if (isTouchOverUIObject(currentPoint))
        {
            diff = Vector2.zero;
            isMoving = false;
        }
        else
        {
            // Stationary and other unlisted phases fall through and keep the previous diff and
            // isMoving.
            switch (phase)
            {
                case TouchPhase.Began:
                {
                    originPoint = currentPoint;

                    diff = Vector2.zero;
                    isMoving = true;
                    
                    break;
                }
                case TouchPhase.Moved:
                {
                    diff = currentPoint - originPoint;
                    isMoving = true;

                    // The origin is dragged so diff keeps its full clamped length. Example: radius
                    // 80, origin (0,0), finger at (100,0): diff becomes (80,0) and the origin
                    // moves to (20,0), so moving back left shortens diff at once.
                    if (diff.magnitude > originPointMaxDistance)
                    {
                        diff = Vector2.ClampMagnitude(diff, originPointMaxDistance);
                        originPoint = currentPoint - diff;
                    }

                    break;
                }
                case TouchPhase.Ended:
                case TouchPhase.Canceled:
                {
                    diff = Vector2.zero;
                    isMoving = false;

                    break;
                }
            }
        }

        // Direction is evaluated on every call, including releases, so a zero diff reports NONE.
        evaluateDirection();

        if (shouldMove && isMoving)
        {
            evaluateJoystick(currentPoint);
            evaluateDirectionPointer();
        }
        else
        {
            // Without an active drag the indicator is hidden and the joystick snaps back to its
            // resting spot, whether shown or hidden.
            direction.gameObject.SetActive(false);

            RectTransform joystickRectTransform = joystick.GetComponent<RectTransform>();
            joystickRectTransform.anchoredPosition = joystickCurrentAnchoredPosition;
        }
    }
    
    private void evaluateDirection()
    {
        // doesNotMakeSenseToTurn is true near a diagonal. Example with a 20-pixel tolerance: diff
        // (50,40) differs by 10 in absolute x and y, so the drag counts as diagonal.
        bool withinDeadZone = diff.magnitude < snappingMinXYDiff;
        bool doesNotMakeSenseToTurn = Mathf.Abs(Mathf.Abs(diff.x) - Mathf.Abs(diff.y)) < snappingMinXYDiff;

        Constants.Direction currentDirection;

        if (withinDeadZone)
        {
            currentDirection = Constants.Direction.NONE;
        }
        else
        {
            currentDirection = Utils.getDirection(diff);
        }

        if (previousDirection != currentDirection)
        {
            // Starting from or returning to NONE counts as a first touch; a change between two
            // real directions clears it.
            firstTouch = (previousDirection == Constants.Direction.NONE || currentDirection == Constants.Direction.NONE);
            previousDirection = currentDirection;
        }

        // A near-diagonal drag only fires when it is the first direction after NONE; otherwise the
        // last fired direction stays in effect. Outside that case the direction is fired on every
        // call, not only when it changes.
        if (withinDeadZone || firstTouch || !doesNotMakeSenseToTurn)
        {
            fireNextDirectionChanged(currentDirection);
        }

        direction.gameObject.SetActive(currentDirection != Constants.Direction.NONE);
    }

    private void evaluateJoystick(Vector2 currentPoint)
    {
        Canvas parentCanvas = GetComponentInParent<Canvas>();

        RectTransform joystickRectTransform = joystick.GetComponent<RectTransform>();
        // currentPoint minus diff is the origin point, so the joystick centres under the drag
        // origin. Screen pixels are divided by the canvas scale to get canvas units; for example
        // scale 0.5 turns (300,200) into (600,400).
        joystickRectTransform.anchoredPosition = new Vector2
        (
            (currentPoint.x - diff.x) / parentCanvas.transform.localScale.x,
            (currentPoint.y - diff.y) / parentCanvas.transform.localScale.y
        );
    }

    private void evaluateDirectionPointer()
    {
        // The indicator is anchored one world unit above the player; viewport coordinates run from
        // 0 to 1, so they can be used directly as anchors.
        Vector3 worldTargetPoint = currentPlayerTransform.transform.position;
        worldTargetPoint.y += 1;

        Vector3 viewportTargetPoint = mainCamera.WorldToViewportPoint(worldTargetPoint);
        Vector2 screenTargetPoint = new Vector2(viewportTargetPoint.x, viewportTargetPoint.y);

        RectTransform directionRectTransform = direction.GetComponent<RectTransform>();
        directionRectTransform.anchorMin = directionRectTransform.anchorMax = screenTargetPoint;

        Vector3 localPointerPosition = directionPointer.localPosition;
        // The pointer's distance grows linearly with the drag; half the radius gives 0.5 * 80 =
        // 40.
        localPointerPosition.y = (diff.magnitude / originPointMaxDistance) * magnitudePointerDistanceMultiplier;
        directionPointer.localPosition = localPointerPosition;

        Vector3 localPlaneRotation = directionPlane.localRotation.eulerAngles;

        // Atan2 measures from +x; subtracting 90 degrees makes an upward drag 0 and a rightward
        // drag -90, which the wrap turns into 270, keeping the angle in 0 to 360.
        float angle = Mathf.Atan2(diff.y, diff.x);
        angle -= Mathf.PI / 2;

        if (angle < 0)
        {
            angle += Mathf.PI * 2;
        }

        localPlaneRotation.z = Mathf.Rad2Deg * angle;
        directionPlane.localRotation = Quaternion.Euler(localPlaneRotation);
    }

    /// <summary>
    /// Puts the joystick back to its resting alpha of 0.33, stops the hint's tweens, hides the hint
    /// and turns off the flicker branch in evaluateInput.
    /// </summary>
    private void handleMoveTutorialEnded()
    {
        Image joystickImage = joystick.GetComponent<Image>();
        Color color = joystickImage.color;
        color.a = 0.33f;
        joystickImage.color = color;

        moveHint.GetComponent<MoveHintHandler>().dispose();

        moveHint.gameObject.SetActive(false);

        moveTutorialStartTimestamp = float.MaxValue;
    }

    /// <summary>
    /// Same cleanup as the move tutorial, for the bomb button and the tap hint.
    /// </summary>
    private void handleBombTutorialEnded()
    {
        Image bombImage = bombButton.GetComponent<Image>();
        Color color = bombImage.color;
        color.a = 0.33f;
        bombImage.color = color;

        tapHint.GetComponent<TapHintHandler>().dispose();

        tapHint.gameObject.SetActive(false);

        bombTutorialStartTimestamp = float.MaxValue;
    }

    private void toggleBombButton(bool visible, float duration = 0.5f)
    {
        // Showing is refused off mobile or when bombs may not be placed; hiding always goes ahead
        // so the button can still be cleared.
        if (!Utils.isRunningOnMobile() || !shouldPlaceBombs)
        {
            if (visible)
            {
                return;
            }
        }

        RectTransform bombRectTransform = bombButton.GetComponent<RectTransform>();
        // Killing the running tween stops an earlier show or hide from fighting this one.
        bombRectTransform.DOKill();

        bombRectTransform.DOAnchorPos(visible ? bombButtonInitialAnchoredPosition : bombButtonTargetAnchoredPosition, duration)
            .SetEase(Ease.InOutBack);
    }

    /// <summary>
    /// Works like toggleBombButton but gated on shouldMove, and it also records the target as the
    /// joystick's resting position.
    /// </summary>
    private void toggleJoystick(bool visible, float duration = 0.5f)
    {
        if (!Utils.isRunningOnMobile() || !shouldMove)
        {
            if (visible)
            {
                return;
            }
        }

        RectTransform joystickRectTransform = joystick.GetComponent<RectTransform>();
        joystickRectTransform.DOKill();

        joystickCurrentAnchoredPosition = visible ? joystickInitialAnchoredPosition : joystickTargetAnchoredPosition;

        joystickRectTransform.DOAnchorPos(joystickCurrentAnchoredPosition, duration)
            .SetEase(Ease.InOutBack);
    }

    /// <summary>
    /// Any hit from the EventSystem's raycasters counts, so any raycast-target graphic under the
    /// point blocks the controls. EventSystem.current must exist.
    /// </summary>
    private bool isTouchOverUIObject(Vector2 position)
    {
        raycastResults.Clear();

        PointerEventData data = new PointerEventData(EventSystem.current);
        data.position = position;

        EventSystem.current.RaycastAll(data, raycastResults);

        return raycastResults.Count > 0;
    }
}
