/*
 * Turns input gathered by a subclass into static events for the rest of the game, and gates each
 * event with flags that server commands and tutorial toggles set. The handler starts as an
 * observer with Update disabled. A ROOM_STATE command enables it, and from then on evaluateInput
 * runs every frame. ROOM_END, a dropped connection or the quit of the current user disable it
 * again. Direction events are sent only when the direction changes, bomb events are throttled by
 * time, and requests to leave observer mode need shouldExitObserverMode. Every subscription made
 * in Awake is undone in OnDestroy.
 */
using UnityEngine;

public abstract class AbstractInputHandler : MonoBehaviour {
    /* event handler declarations */
    // internal
    public delegate void                    activePlayerChanged();
    public delegate void                    bombPlaced();
    public delegate void                    nextDirectionChanged(Constants.Direction nextDirection);
    /* constants */
    private static float                    bombPlaceTimeout = 0.075f;
    /* variables */
    protected RoomUsersModel                roomUsersModel;
    protected RoomStateModel                roomStateModel;
    // flags
    protected bool                          isObserving;
    /// <summary>
    /// In tutorial mode ROOM_STATE sets all three of these flags to false, and only
    /// handleTutorialToggle turns movement and bomb placing back on. In any other mode all three
    /// start true.
    /// </summary>
    protected bool                          shouldMove;
    protected bool                          shouldPlaceBombs;
    protected bool                          shouldExitObserverMode;
    // source for nextDirectionsChanged
    private Constants.Direction    currentDirection;
    /// <summary>
    /// This is set when the component is constructed, so a bomb request made within
    /// bombPlaceTimeout of creation is dropped.
    /// </summary>
    private float                           lastBombPlaceTime = Utils.getTimestamp();
    
    // events
    public static event activePlayerChanged onActivePlayerChanged;
    /// <summary>
    /// These events are static, so every subscriber hears every handler instance, and a handler
    /// that raises one must not be destroyed while still subscribed.
    /// </summary>
    public static event bombPlaced onBombPlaced;
    public static event nextDirectionChanged onNextDirectionChanged;

    protected virtual void Awake() {
        /* event handler registrations */
        // overrides
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
        // services
        AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
        // internal
        ModelsUpdateHandler.onActiveModelChanged += handleActiveModelChanged;
        TutorialGameModeHandler.onTutorialToggle += handleTutorialToggle;
        
        // The handler begins in observer mode with Update off, so evaluateInput cannot run until a
        // ROOM_STATE command sets enabled.
        isObserving = true;
        enabled = false;
    }
    
    /// <summary>
    /// Unsubscribing here keeps the static events from calling into a destroyed handler.
    /// </summary>
    protected virtual void OnDestroy() {
        ServerCommandDecodeHandler.onCommandReceived -= handleServerCommand;
        AbstractCommunicationHandler.onConnectionDropped -= handleConnectionDropped;
        ModelsUpdateHandler.onActiveModelChanged -= handleActiveModelChanged;
        TutorialGameModeHandler.onTutorialToggle -= handleTutorialToggle;
    }
    
    // use Update for input evaluation (FixedUpdate is called once per physics cycle)
    protected void Update() {
        evaluateInput();
    }
    
    protected void fireNextDirectionChanged(Constants.Direction nextDirection) {
        // currentDirection holds the last direction that was sent, so a held key raises the event
        // once. For example, holding UP for ten frames sends UP once, and releasing it sends NONE
        // once.
        if (shouldMove && nextDirection != currentDirection) {
            // wait for confirmation
            onNextDirectionChanged(nextDirection);
            // The stored direction changes only after the event is raised, and only when the
            // shouldMove gate passed.
            currentDirection = nextDirection;
        }
    }
    
    protected void fireBombPlaced() {
        float currentTime = Utils.getTimestamp();
        // bombPlaceTimeout (0.075) is measured in Utils.getTimestamp units. With the last bomb at
        // 10.00, a request at 10.05 gives a gap of 0.05 and is dropped. A request at 10.08 gives
        // 0.08 and passes, and 10.08 becomes the new reference.
        if (shouldPlaceBombs && currentTime - lastBombPlaceTime >= AbstractInputHandler.bombPlaceTimeout) {
            onBombPlaced();
            lastBombPlaceTime = currentTime;
        }
    }
    
    protected void fireActivePlayerChanged() {
        // In tutorial mode this flag stays false, because handleTutorialToggle never changes it,
        // so an observer there cannot take over a player.
        if (shouldExitObserverMode) {
            onActivePlayerChanged();
        }
    }
    
    /// <summary>
    /// Returns the handler to its startup state. Input stays off until ROOM_USERS and ROOM_STATE
    /// arrive again.
    /// </summary>
    protected virtual void dispose() {
        roomUsersModel = null;
        roomStateModel = null;
        isObserving = true;
        enabled = false;
    }
    
    protected virtual void handleActiveModelChanged(BaseModel activeModel) {
        // This compares references: any active model other than the current player's own model
        // means observing. On that switch NONE is sent, which raises the event only if a non-NONE
        // direction was pending.
        isObserving = activeModel != roomStateModel.currentPlayerModel;
        if (isObserving) {
            fireNextDirectionChanged(Constants.Direction.NONE);
        }
    }
    
    /* service event handlers */
    protected virtual void handleConnectionDropped(Constants.DisconnectReason reason) {
        dispose();
    }
    
    /* override handlers */
    protected virtual void handleServerCommand(Constants.ServerCommandType type, object data) {
        switch (type) {
            case Constants.ServerCommandType.USER_QUIT:
                // user == current user has left the room
                int userId = (int) data;
                // A quit command that arrives before ROOM_USERS is ignored. Otherwise data is
                // unboxed as an int, and only the current user's own quit disposes the handler.
                if (roomUsersModel == null) break;
                if (userId == roomUsersModel.currentUserModel.id) {
                    dispose();
                }
            break;
            case Constants.ServerCommandType.ROOM_USERS:
                roomUsersModel = (RoomUsersModel) data;
            break;
            case Constants.ServerCommandType.ROOM_STATE:
                roomStateModel = (RoomStateModel) data;
                // The stored direction is cleared, so the first direction after a new state is
                // always sent, even if it matches the one before.
                currentDirection = Constants.Direction.NONE;
                // All three flags get the same value. For a TUTORIAL room they become false, and
                // for any other mode they become true.
                shouldPlaceBombs = shouldExitObserverMode = shouldMove = roomStateModel.gameMode != Constants.GameMode.TUTORIAL;
                enabled = true;
            break;
            case Constants.ServerCommandType.ROOM_END:
                // Only Update is stopped here. The models and flags stay as they are until the
                // next ROOM_STATE or a dispose.
                enabled = false;
            break;
            case Constants.ServerCommandType.OBJECT_SPAWN:
                BaseModel objectModel = (BaseModel) data;
                // When the current player's own model is spawned again, the stored direction is
                // cleared, so the next pressed key is sent even if it equals the direction held
                // before the spawn.
                if (roomStateModel.currentPlayerModel == objectModel) {
                    // reset direction
                    currentDirection = Constants.Direction.NONE;
                }
            break;
        }
    }
    
    /// <summary>
    /// MOVE turns movement on whether the tutorial is shown or hidden. BOMB, FOE and GHOST make
    /// bomb placing follow the visibility, and any other tutorial type changes nothing.
    /// </summary>
    protected virtual void handleTutorialToggle(Constants.TutorialType tutorialType, bool visible) {
        switch (tutorialType) {
            case Constants.TutorialType.MOVE:
                shouldMove = true;
            break;
            case Constants.TutorialType.BOMB:
            case Constants.TutorialType.FOE:
            case Constants.TutorialType.GHOST:
                shouldPlaceBombs = visible;
            break;
        }
    }
    
    /// <summary>
    /// Subclasses read their devices here once per frame and report through the fire helpers, which
    /// apply the gating.
    /// </summary>
    protected abstract void evaluateInput();
}
