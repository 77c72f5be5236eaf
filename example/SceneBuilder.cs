// The example's scene: what the engine would load from the game's scene file. It builds the
// objects the scripts find, puts every handler on them, fills the serialized fields with prefabs
// (kept inactive under a hidden holder) and wires the buttons to the handlers' public methods.
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class SceneBuilder
{
    /// <summary>
    /// The hidden Prefabs root, set at the start of build before any prefab() call; build never
    /// activates it, so prefabs kept under it don't run.
    /// </summary>
    private static Transform prefabs;

    /// <summary>A clean scene: engine and script statics cleared, then every object built and woken.</summary>
    public static void build(string host)
    {
        // Engine state and script statics are cleared before the first object is made, so events
        // raised in this scene don't reach handlers from an earlier one.
        PlayerLoop.reset();
        resetScriptStatics();
        // Four quality levels, with the lightweight one last, at index 3.
        QualitySettings.names = new string[] { "High", "Medium", "Low", Constants.LIGHTWEIGHT_QUALITY_LEVEL_NAME };
        // Made first, because every prefab() call below reads prefabs.
        prefabs = root("Prefabs").transform;

        // Every root is made inactive, so nothing wakes while the scene is only half wired.
        GameObject world = root("World");
        GameObject network = root("Network");
        GameObject game = root("Game");
        GameObject canvas = root("Canvas");
        buildWorld(world.transform);
        DefaultCommunicationHandler tcp = network.AddComponent<DefaultCommunicationHandler>();
        BrowserCommunicationHandler browser = network.AddComponent<BrowserCommunicationHandler>();
        // Both communication handlers get the same host from --host.
        tcp.host = browser.host = host;
        network.AddComponent<ServerCommandDecodeHandler>();
        network.AddComponent<ClientCommandEncodeHandler>();
        game.AddComponent<ModelsUpdateHandler>();
        game.AddComponent<StateUpdateHandler>();
        game.AddComponent<DesktopInputHandler>();
        game.AddComponent<TutorialGameModeHandler>();
        game.AddComponent<QualityAdjustHandler>();
        game.AddComponent<AnalyticsHandler>();
        game.AddComponent<AdvertisementHandler>();
        buildCanvas(canvas.transform);
        GameObject social = root("Social");
        social.AddComponent<SocialNetworksHandler>();
        // Runs after every handler is added and before any root is activated; inactive children
        // are included, so prefab handlers get clips as well.
        foreach (GameObject o in Scene.roots.ToArray())
        {
            foreach (MonoBehaviour handler in o.GetComponentsInChildren<MonoBehaviour>(true)) { sounds(handler); }
        }

        // Roots are activated in this list's order; the Prefabs root is left out and stays
        // inactive.
        foreach (GameObject o in new GameObject[] { world, network, game, canvas, social }) { o.SetActive(true); }
    }

    /// <summary>Clears the scripts' static events and restores changed settings, for a second scene in one process.</summary>
    private static void resetScriptStatics()
    {
        // Covers every type in the scripts' assembly, the one that holds Constants.
        foreach (Type type in typeof(Constants).Assembly.GetTypes())
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only static delegate fields are touched, the fields behind static events among
                // them; setting them to null drops every subscriber.
                if (typeof(Delegate).IsAssignableFrom(field.FieldType)) { field.SetValue(null, null); }
            }
        }
        // This is the only other value restored; any other static keeps what an earlier scene left
        // in it.
        Constants.AD_TRIGGER_PLAY_TIME_SECONDS = 90.0f;
    }

    private static void buildWorld(Transform world)
    {
        GameObject rig = child(world, "CameraRig");
        // The rig starts unrotated; the main camera sits 12 up and 9 back from it, pitched 55
        // degrees down, with an orthographic size of 7.
        rig.transform.localRotation = Quaternion.Euler(0, 0, 0);
        GameObject mainCamera = child(rig.transform, "MainCamera");
        mainCamera.transform.localPosition = new Vector3(0, 12, -9);
        mainCamera.transform.localRotation = Quaternion.Euler(55, 0, 0);
        mainCamera.AddComponent<Camera>().orthographicSize = 7;
        // Added once the camera child is in place.
        rig.AddComponent<CameraMovementHandler>();

        GameObject themeCamera = child(world, "ThemeCamera");
        Camera themeCameraComponent = themeCamera.AddComponent<Camera>();
        themeCamera.AddComponent<ThemeMainCameraHandler>();
        GameObject theme = child(world, "Theme");
        child(theme.transform, "Decorations");
        // The theme handler is handed the theme camera's component directly.
        theme.AddComponent<ThemeHandler>().themeCamera = themeCameraComponent;

        // Every board prefab is active and carries its handler, as boardPrefab describes.
        GameObjectsHandler board = child(world, "Board").AddComponent<GameObjectsHandler>();
        board.tileOrigin = boardPrefab<TileHandler>("Tile");
        board.brick1Origin = boardPrefab<BrickHandler>("Brick1");
        board.brick2Origin = boardPrefab<BrickHandler>("Brick2");
        board.brick3Origin = boardPrefab<BrickHandler>("Brick3");
        board.brick4Origin = boardPrefab<BrickHandler>("Brick4");
        board.bombOrigin = boardPrefab<BombHandler>("Bomb");
        board.flameOrigin = boardPrefab<FlameHandler>("Flame");
        board.healthOrigin = boardPrefab<HealthHandler>("Health");
        board.bombPowerupOrigin = boardPrefab<PowerupHandler>("BombPowerup");
        board.flamePowerupOrigin = boardPrefab<PowerupHandler>("FlamePowerup");
        board.speedPowerupOrigin = boardPrefab<PowerupHandler>("SpeedPowerup");
        board.playerOrigin = boardPrefab<PlayerHandler>("Player");
        // The line prefab is active and gets a LineRenderer but no handler.
        board.lineOrigin = prefab("Line", true);
        board.lineOrigin.gameObject.AddComponent<LineRenderer>();

        FlameSoundHandler flameSounds = child(world, "FlameSounds").AddComponent<FlameSoundHandler>();
        flameSounds.flameBurstSoundOrigin = prefab("FlameBurstSound", true);
        // The flame burst sound prefab is active too and carries its own handler.
        flameSounds.flameBurstSoundOrigin.gameObject.AddComponent<FlameBurstSoundHandler>();
    }

    private static void buildCanvas(Transform canvas)
    {
        // The EventSystem sits on the Canvas root, and every clickable object is built under it.
        canvas.gameObject.AddComponent<Canvas>();
        canvas.gameObject.AddComponent<UnityEngine.EventSystems.EventSystem>();

        GameObject hud = panel(canvas, "HUD");
        HUDHandler hudHandler = hud.AddComponent<HUDHandler>();
        // The hitpoints bar prefab is inactive; the ghost bar prefab is active, with its timer
        // hidden.
        hudHandler.hitpointsBarOrigin = hitpointsBar(prefab("HitpointsBar", false));
        hudHandler.ghostBarOrigin = prefab("GhostBar", true);
        timer(hudHandler.ghostBarOrigin, "Timer").SetActive(false);

        GameObject emotes = panel(canvas, "Emotes");
        Transform[] emoteOrigins = new Transform[14];
        // For ids 0 to 13 this sets up the prefab Emote<id> and the button EmoteButton<id>, whose
        // child Emote gets the same kind of emote handler and the same id.
        for (int id = 0; id < emoteOrigins.Length; id++)
        {
            emoteOrigins[id] = emote(prefab("Emote" + id, false), id);
            GameObject emoteButton = child(emotes.transform, "EmoteButton" + id);
            emoteButton.AddComponent<EmoteContainerHandler>();
            emote(emoteButton.transform.Find("Emote"), id);
        }

        GameObject billboards = panel(canvas, "Billboards");
        BillboardsContainerHandler billboardsHandler = billboards.AddComponent<BillboardsContainerHandler>();
        // The billboards share the same fourteen emote prefabs.
        billboardsHandler.emoteOrigins = emoteOrigins;
        billboardsHandler.playerBillboardOrigin = prefab("PlayerBillboard", false);
        billboardsHandler.playerBillboardOrigin.gameObject.AddComponent<PlayerBillboardHandler>();
        // In the player billboard both bars start hidden, while the ghost bar's timer stays active
        // under its hidden bar.
        hitpointsBar(billboardsHandler.playerBillboardOrigin.Find("HitpointsBar")).gameObject.SetActive(false);
        billboardsHandler.playerBillboardOrigin.Find("GhostBar").gameObject.SetActive(false);
        timer(billboardsHandler.playerBillboardOrigin.Find("GhostBar"), "Timer");
        billboardsHandler.healthBillboardOrigin = prefab("HealthBillboard", false);
        billboardsHandler.healthBillboardOrigin.gameObject.AddComponent<HealthBillboardHandler>();
        // The health billboard's timer starts hidden.
        timer(billboardsHandler.healthBillboardOrigin, "Timer").SetActive(false);
        billboardsHandler.emoteBillboardOrigin = prefab("EmoteBillboard", false);
        billboardsHandler.emoteBillboardOrigin.gameObject.AddComponent<EmoteBillboardHandler>();
        billboardsHandler.pointerBillboardOrigin = prefab("PointerBillboard", false);
        billboardsHandler.pointerBillboardOrigin.gameObject.AddComponent<PointerBillboardHandler>();

        GameObject bombDanger = panel(canvas, "BombDanger");
        Transform bombDangerBillboard = prefab("BombDangerBillboard", false);
        bombDangerBillboard.gameObject.AddComponent<BombDangerBillboardHandler>();
        // The bomb danger billboard prefab is inactive and is handed to the HUD handler on the
        // BombDanger panel.
        bombDanger.AddComponent<BombDangerHUDHandler>().bombDangerBillboardOrigin = bombDangerBillboard;

        GameObject labels = panel(canvas, "Labels");
        LabelsContainerHandler labelsHandler = labels.AddComponent<LabelsContainerHandler>();
        // Filled by reflection: each public Transform field whose name ends in Origin gets the
        // label prefab named after it, and any other field is left alone.
        foreach (FieldInfo field in typeof(LabelsContainerHandler).GetFields())
        {
            if (field.FieldType == typeof(Transform) && field.Name.EndsWith("Origin")) { field.SetValue(labelsHandler, label(field.Name)); }
        }

        GameObject powerups = panel(canvas, "Powerups");
        // Each PowerupType name must be a child of Powerups with a Label child; every count starts
        // as "x0".
        foreach (string powerupType in Enum.GetNames(typeof(Constants.PowerupType))) { text(powerups.transform.Find(powerupType), "Label", "x0"); }
        powerups.AddComponent<PowerupsContainerHandler>();

        GameObject mobileInput = panel(canvas, "MobileInput");
        MobileInputContainer mobileInputContainer = mobileInput.AddComponent<MobileInputContainer>();
        wire(mobileInput.transform.Find("BombPlaceButton"), mobileInputContainer.handleBombPlace);
        // Both hints get their handlers and start hidden.
        mobileInput.transform.Find("BombPlaceButton/TapHint").gameObject.AddComponent<TapHintHandler>();
        mobileInput.transform.Find("BombPlaceButton/TapHint").gameObject.SetActive(false);
        mobileInput.transform.Find("Joystick/MoveHint").gameObject.AddComponent<MoveHintHandler>();
        mobileInput.transform.Find("Joystick/MoveHint").gameObject.SetActive(false);
        ((RectTransform) mobileInput.transform.Find("Joystick")).anchorMin = ((RectTransform) mobileInput.transform.Find("Joystick")).anchorMax = Vector2.zero;
        // The joystick is pinned to the bottom-left corner, and the direction marker starts
        // hidden.
        mobileInput.transform.Find("Direction").gameObject.SetActive(false);

        GameObject quit = child(canvas, "QuitButton");
        // The quit button carries its own UIHandler, which its click calls.
        wire(quit.transform, quit.AddComponent<UIHandler>().handleQuit);

        // Must come before the purchase overlay, whose buttons are looked up under
        // MainMenu/MobileContainer further down.
        buildMainMenu(canvas);

        GameObject gameMenu = panel(canvas, "GameMenu");
        GameMenuHandler gameMenuHandler = gameMenu.AddComponent<GameMenuHandler>();
        overlay(gameMenu.transform, "Label", "next round...");
        wire(gameMenu.transform.Find("MainContainer/CancelButton"), gameMenuHandler.handleCancel);

        GameObject tutorialMenu = panel(canvas, "TutorialMenu");
        TutorialMenuHandler tutorialMenuHandler = tutorialMenu.AddComponent<TutorialMenuHandler>();
        overlay(tutorialMenu.transform, "Label", "tutorial completed, skip it next time?");
        wire(tutorialMenu.transform.Find("MainContainer/YesButton"), tutorialMenuHandler.handleYes);
        wire(tutorialMenu.transform.Find("MainContainer/NoButton"), tutorialMenuHandler.handleNo);
        // Yes and No are wired but start hidden.
        tutorialMenu.transform.Find("MainContainer/YesButton").gameObject.SetActive(false);
        tutorialMenu.transform.Find("MainContainer/NoButton").gameObject.SetActive(false);

        GameObject purchase = panel(canvas, "PurchaseOverlay");
        overlay(purchase.transform, "StateLabel", "");
        // The Loading, Success and Failure views all start hidden.
        foreach (string state in new string[] { "Loading", "Success", "Failure" }) { purchase.transform.Find("MainContainer/" + state).gameObject.SetActive(false); }
        InAppPurchaseHandler purchaseHandler = purchase.AddComponent<InAppPurchaseHandler>();
        Transform mobile = canvas.Find("MainMenu/MobileContainer");
        // RemoveAdsButton got only its toggle sprites in buildMainMenu; its click listener is
        // added here.
        wire(mobile.Find("RemoveAdsButton"), purchaseHandler.purchaseRemoveAds);
        wire(mobile.Find("SettingsContainer/RestorePurchasesButton"), purchaseHandler.restoreIOSPurchases);
    }

    private static void buildMainMenu(Transform canvas)
    {
        GameObject menu = panel(canvas, "MainMenu");
        Transform container = menu.transform.Find("MainContainer");
        Transform field = container.Find("UsernameField");
        // The text and placeholder components come from under the field's first child, whatever
        // that child is named.
        TMP_InputField inputField = field.gameObject.AddComponent<TMP_InputField>();
        inputField.textComponent = text(field.GetChild(0), "Text", "");
        inputField.placeholder = text(field.GetChild(0), "Placeholder", "enter your name");
        field.gameObject.AddComponent<InputFieldHandler>().mainContainer = container;
        Transform login = container.Find("LoginButton");
        // The login button gets a Button here, but no listener.
        login.gameObject.AddComponent<Button>();
        login.Find("Login").gameObject.AddComponent<Image>();
        GameObject loading = login.Find("Loading").gameObject;
        loading.AddComponent<LoadingAnimationHandler>();
        // The loading animation under the login button starts hidden.
        loading.SetActive(false);
        text(menu.transform, "StateLabel", "");
        MainMenuHandler menuHandler = menu.AddComponent<MainMenuHandler>();
        // Every edit of the username reaches the menu handler.
        inputField.onValueChanged.AddListener(menuHandler.handleUsernameChange);

        GameObject desktop = child(menu.transform, "DesktopContainer");
        MainMenuDesktopContainerHandler desktopHandler = desktop.AddComponent<MainMenuDesktopContainerHandler>();
        wire(toggle(desktop.transform.Find("SoundDisableButton")), desktopHandler.handleSoundDisabled);

        GameObject mobile = child(menu.transform, "MobileContainer");
        MainMenuMobileContainerHandler mobileHandler = mobile.AddComponent<MainMenuMobileContainerHandler>();
        // Only the toggle sprites are set here; buildCanvas wires its click to the purchase
        // handler.
        toggle(mobile.transform.Find("RemoveAdsButton"));
        // One handler opens and closes the settings, and its argument tells it which.
        wire(mobile.transform.Find("SettingsButton"), () => mobileHandler.handleSettingsToggled(true));
        wire(mobile.transform.Find("SettingsCloseButton"), () => mobileHandler.handleSettingsToggled(false));
        Transform settings = mobile.transform.Find("SettingsContainer");
        wire(settings.Find("FacebookButton"), mobileHandler.handleFacebookPage);
        wire(toggle(settings.Find("SoundDisableButton")), mobileHandler.handleSoundDisabled);
        wire(toggle(settings.Find("OrientationReverseButton")), mobileHandler.handleOrientationReversed);
        wire(toggle(settings.Find("BatterySavingButton")), mobileHandler.handleBatterySaving);
        // The panel's rows from the top, 80 units apart; without the restore button the three below it move up.
        string[] rows = { "FacebookButton", "RestorePurchasesButton", "OrientationReverseButton", "SoundDisableButton", "BatterySavingButton" };
        // Row 0 gets y 80, row 1 gets y 0 and row 4 gets y -240, the anchored positions that dump
        // prints.
        for (int row = 0; row < rows.Length; row++) { ((RectTransform) settings.Find(rows[row])).anchoredPosition = new Vector2(0, 80 - 80 * row); }
    }

    /// <summary>
    /// Every root starts inactive, and build activates only the ones it lists.
    /// </summary>
    private static GameObject root(string name)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.SetActive(false);
        return gameObject;
    }

    private static GameObject child(Transform parent, string name)
    {
        // The object must already exist under parent; nothing is created here.
        return parent.Find(name).gameObject;
    }

    /// <summary>A full-screen panel under the canvas.</summary>
    private static GameObject panel(Transform parent, string name)
    {
        GameObject gameObject = child(parent, name);
        RectTransform rectTransform = (RectTransform) gameObject.transform;
        // Anchors at the parent's corners with a zero size difference stretch the panel over the
        // whole parent.
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.sizeDelta = Vector2.zero;
        return gameObject;
    }

    /// <summary>A menu overlay: a background and a bar container with a label, both hidden until shown.</summary>
    private static void overlay(Transform menu, string labelName, string labelText)
    {
        menu.Find("Background").gameObject.AddComponent<Image>();
        menu.Find("Background").gameObject.SetActive(false);
        // The bar container is anchored across the full width at mid height, then hidden along
        // with its label.
        Transform container = menu.Find("MainContainer");
        ((RectTransform) container).anchorMin = new Vector2(0, 0.5f);
        ((RectTransform) container).anchorMax = new Vector2(1, 0.5f);
        container.gameObject.SetActive(false);
        text(container, labelName, labelText).gameObject.SetActive(false);
    }

    private static TextMeshProUGUI text(Transform parent, string name, string value)
    {
        // Adds the text to an existing child and returns it, so callers can hide it or hand it to
        // an input field.
        TextMeshProUGUI textComponent = parent.Find(name).gameObject.AddComponent<TextMeshProUGUI>();
        textComponent.text = value;
        return textComponent;
    }

    private static Transform prefab(string name, bool active)
    {
        GameObject gameObject = child(prefabs, name);
        // Sets the prefab's own active flag, which Instantiate copies, so clones start active or
        // inactive to match, while the hidden root keeps the prefab itself from running.
        gameObject.SetActive(active);
        return gameObject.transform;
    }

    /// <summary>Board prefabs are active: the board initializes them right after Instantiate.</summary>
    private static Transform boardPrefab<T>(string name) where T : GameObjectHandler
    {
        Transform origin = prefab(name, true);
        origin.gameObject.AddComponent<T>();
        return origin;
    }

    /// <summary>Blank sounds in a handler's clip fields (two in each clip list), as the scene's assets would fill them.</summary>
    private static void sounds(Component handler)
    {
        // GetFields returns public fields only, static ones included; each clip field gets a fresh
        // clip, and other field types, such as clip arrays, are left alone.
        foreach (FieldInfo field in handler.GetType().GetFields())
        {
            if (field.FieldType == typeof(AudioClip)) { field.SetValue(handler, new AudioClip()); }
            if (field.FieldType == typeof(List<AudioClip>)) { field.SetValue(handler, new List<AudioClip> { new AudioClip(), new AudioClip() }); }
        }
    }

    private static Transform hitpointsBar(Transform bar)
    {
        HitpointsBarHandler handler = bar.gameObject.AddComponent<HitpointsBarHandler>();
        // The foreground prefab is active and carries an Image.
        handler.foregroundOrigin = prefab("HitpointsForeground", true);
        handler.foregroundOrigin.gameObject.AddComponent<Image>();
        return bar;
    }

    private static GameObject timer(Transform parent, string name)
    {
        GameObject timerObject = child(parent, name);
        // The Time text starts empty, and the timer object is returned so callers can hide it.
        text(timerObject.transform, "Time", "");
        timerObject.AddComponent<TimerHandler>();
        return timerObject;
    }

    private static Transform emote(Transform emoteTransform, int id)
    {
        // Even ids get an ImageEmoteHandler and odd ids a BaseEmoteHandler: id 4 gives an image
        // emote, id 5 a plain one.
        BaseEmoteHandler handler = id % 2 == 0 ? emoteTransform.gameObject.AddComponent<ImageEmoteHandler>() : emoteTransform.gameObject.AddComponent<BaseEmoteHandler>();
        handler.id = id;
        return emoteTransform;
    }

    /// <summary>A label prefab shows its own name and the placeholders its callers fill.</summary>
    private static Transform label(string fieldName)
    {
        // Drops the Origin suffix and capitalizes: "userJoinLabelOrigin" (19 letters) keeps the 12
        // letters "serJoinLabel" after its first, which together with "U" gives "UserJoinLabel".
        string name = char.ToUpper(fieldName[0]) + fieldName.Substring(1, fieldName.Length - "Origin".Length - 1);
        Transform origin = prefab(name, false);
        LabelHandler labelHandler = origin.gameObject.AddComponent<LabelHandler>();
        // Every label shows for 2.5 seconds.
        labelHandler.duration = 2.5f;
        // The powerup labels tell of a picked powerup in any room, so they are not tutorial-only.
        labelHandler.tutorial = name.Contains("Tutorial") && !name.Contains("Powerup");
        // Only these two labels are marked unimportant.
        labelHandler.unimportant = name == "WaitingLabel" || name == "DestroyOtherPlayersLabel";
        string placeholders = "";
        // A label with placeholders shows its own name followed by them, as in "TerminatedLabel
        // {0} {1}" or "WinLabel {0}"; the two lists share no names.
        foreach (string twoNames in new string[] { "TerminatedLabel", "TurnedIntoGhostLabel", "CameToLifeLabel" }) { if (name == twoNames) { placeholders = " {0} {1}"; } }
        foreach (string oneName in new string[] { "WelcomeTutorial", "CongratulationsTutorialLabel", "UserJoinLabel", "WinLabel", "FailedGhostLabel", "FellLabel", "SuicideLabel", "HealthTakenLabel", "TurnedHimselfIntoGhostLabel" }) { if (name == oneName) { placeholders = " {0}"; } }
        TextMeshProUGUI textComponent = text(origin, "Label", name + placeholders);
        // The animated texts go on the Label child, not on the prefab root.
        if (name == "SpawningLabel") { textComponent.gameObject.AddComponent<LabelSpawningTextHandler>(); }
        if (name == "WaitingLabel") { textComponent.gameObject.AddComponent<LabelLoadingTextHandler>(); }
        if (name == "ContinueForwardTutorialLabel") { textComponent.gameObject.AddComponent<LabelContinueForwardTextHandler>(); }
        return origin;
    }

    private static Transform toggle(Transform button)
    {
        button.GetComponent<Button>();
        ToggleButton toggleButton = button.gameObject.AddComponent<ToggleButton>();
        // Both sprites are named after the button, such as SoundDisableButtonOn and
        // SoundDisableButtonOff, so the two states can be told apart by name.
        toggleButton.enabledSprite = new Sprite { name = button.name + "On" };
        toggleButton.disabledSprite = new Sprite { name = button.name + "Off" };
        return button;
    }

    private static void wire(Transform button, UnityAction action)
    {
        // The button must already have a Button component; the action is added to its listeners,
        // not put in place of them.
        button.GetComponent<Button>().onClick.AddListener(action);
    }
}
