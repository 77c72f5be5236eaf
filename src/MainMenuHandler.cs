/*
 * Drives the login screen. Each frame, the username field and login button ease their rect offsets
 * and a shared alpha toward target values. Mouse clicks and first touches are raycast to detect
 * presses on the button. A press locks the inputs, sends both controls toward one collapsed, faded
 * shape and starts the coroutine returned by an onConnect subscriber. Static connection and
 * server-command events then finish the flow: authorization raises onRoomJoin, a room user list
 * restores the form and deactivates the menu, and a dropped connection shows a reason in the state
 * label and restores the form.
 */
using System.Collections.Generic;
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class MainMenuHandler : MonoBehaviour {

	/// <summary>
	/// handleLogin passes the returned enumerator to StartCoroutine, so a subscriber supplies the
	/// whole connection routine; with several subscribers only the last one's enumerator is used.
	/// </summary>
	public delegate IEnumerator connect();

	public static event connect onConnect;

	public delegate void roomJoin(RoomJoinModel roomJoinModel);

	/// <summary>
	/// Raised from handleServerCommand on USER_AUTHORIZE, and only while a login is pending.
	/// </summary>
	public static event roomJoin onRoomJoin;

	/// <summary>
	/// Proportional easing rate used in Update: each frame closes diff * 9 * deltaTime of the
	/// remaining gap, so at 60 fps a value covers about 15% of what is left per frame.
	/// </summary>
	private static float loginAnimationKpps = 9f;

	private Transform usernameField;
	private Image usernameFieldImage;
	private TextMeshProUGUI usernameFieldText;
	private TextMeshProUGUI usernameFieldPlaceholderText;
	/// <summary>
	/// Initial offsets keep the layout captured in Awake so handleLoginComplete can restore it.
	/// Target offsets are what Update eases toward, and handleLogin and handleLoginComplete rewrite
	/// them.
	/// </summary>
	private Vector2 usernameFieldInitialOffsetMin;
	private Vector2 usernameFieldInitialOffsetMax;
	private Vector2 usernameFieldTargetOffsetMin;
	private Vector2 usernameFieldTargetOffsetMax;

	private Transform loginButton;
	private Image loginButtonImage;
	private Vector2 loginButtonInitialOffsetMin;
	private Vector2 loginButtonInitialOffsetMax;
	private Vector2 loginButtonTargetOffsetMin;
	private Vector2 loginButtonTargetOffsetMax;

	/// <summary>
	/// Shared alpha goal for the field image, the button image and both texts: 1 shows the form and
	/// 0 fades it out during a login.
	/// </summary>
	private float targetAlpha;

	private TextMeshProUGUI stateLabel;
	private Vector2 stateLabelInitialAnchoredPosition;
	private Vector2 stateLabelTargetAnchoredPosition;

	/// <summary>
	/// True from handleLogin until handleLoginComplete. It blocks repeated presses and decides
	/// whether USER_AUTHORIZE leads to a room join.
	/// </summary>
	private bool loginPending;

	/// <summary>
	/// Reused buffer for raycastLoginButton, cleared after every use.
	/// </summary>
	private List<RaycastResult> raycastResults;

	/// <summary>
	/// Cleared when a connection starts with no login pending and set again when a connection
	/// drops; handleLogin refuses while it is false.
	/// </summary>
	private bool canProceed;

	private void Awake () {
		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
		AbstractCommunicationHandler.onConnectionInitiated += handleConnectionInitiated;
		AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
		PersistenceHandler.onPropertyChanged += handlePropertyChanged;

		raycastResults = new List<RaycastResult>();

		Transform mainContainer = transform.Find("MainContainer");

		usernameField = mainContainer.Find("UsernameField");
		// Prefills the field with the persisted username, or empty when none is stored.
		usernameField.GetComponent<TMP_InputField>().text = PersistenceHandler.getStringProperty(PersistenceHandler.KEY_USERNAME, string.Empty);
		RectTransform usernameFieldRectTransform = usernameField.GetComponent<RectTransform>();
		// Target and initial start equal, so Update leaves the layout unchanged until handleLogin
		// moves the targets.
		usernameFieldTargetOffsetMin = usernameFieldRectTransform.offsetMin;
		usernameFieldInitialOffsetMin = usernameFieldTargetOffsetMin;
		usernameFieldTargetOffsetMax = usernameFieldRectTransform.offsetMax;
		usernameFieldInitialOffsetMax = usernameFieldTargetOffsetMax;
		usernameFieldImage = usernameField.GetComponent<Image>();
		usernameFieldText = usernameField.GetChild(0).Find("Text").GetComponent<TextMeshProUGUI>();
		usernameFieldPlaceholderText = usernameField.GetChild(0).Find("Placeholder").GetComponent<TextMeshProUGUI>();

		loginButton = mainContainer.Find("LoginButton");
		RectTransform loginButtonRectTransform = loginButton.GetComponent<RectTransform>();
		loginButtonTargetOffsetMin = loginButtonRectTransform.offsetMin;
		loginButtonInitialOffsetMin = loginButtonTargetOffsetMin;
		loginButtonTargetOffsetMax = loginButtonRectTransform.offsetMax;
		loginButtonInitialOffsetMax = loginButtonTargetOffsetMax;
		loginButtonImage = loginButton.GetComponent<Image>();

		targetAlpha = 1f;

		stateLabel = transform.Find("StateLabel").GetComponent<TextMeshProUGUI>();
		RectTransform stateLabelRectTransform = stateLabel.GetComponent<RectTransform>();
		stateLabelInitialAnchoredPosition = stateLabelRectTransform.anchoredPosition;
		stateLabelTargetAnchoredPosition = stateLabelRectTransform.anchoredPosition;
		// The hidden label position is 100 units below the laid-out one.
		stateLabelTargetAnchoredPosition.y -= 100f;

		// A zero duration snaps the label to its hidden position at startup.
		hideStateLabel(0f);

		canProceed = true;
	}

	private void Update () {
		RectTransform usernameFieldRectTransform = usernameField.GetComponent<RectTransform>();

		// Exponential approach: with a gap of 100 and deltaTime 1/60, the step is 100 * 9 / 60 =
		// 15, leaving 85 for the next frame.
		Vector2 usernameFieldOffsetMinDiff = usernameFieldTargetOffsetMin - usernameFieldRectTransform.offsetMin;
		usernameFieldRectTransform.offsetMin += usernameFieldOffsetMinDiff * loginAnimationKpps * Time.deltaTime;

		Vector2 usernameFieldOffsetMaxDiff = usernameFieldTargetOffsetMax - usernameFieldRectTransform.offsetMax;
		usernameFieldRectTransform.offsetMax += usernameFieldOffsetMaxDiff * loginAnimationKpps * Time.deltaTime;

		RectTransform loginButtonRectTransform = loginButton.GetComponent<RectTransform>();

		Vector2 loginButtonOffsetMinDiff = loginButtonTargetOffsetMin - loginButtonRectTransform.offsetMin;
		loginButtonRectTransform.offsetMin += loginButtonOffsetMinDiff * loginAnimationKpps * Time.deltaTime;

		Vector2 loginButtonOffsetMaxDiff = loginButtonTargetOffsetMax - loginButtonRectTransform.offsetMax;
		loginButtonRectTransform.offsetMax += loginButtonOffsetMaxDiff * loginAnimationKpps * Time.deltaTime;

		// The field image's alpha is the reference. The button image receives the field image's
		// full color, not just its alpha, and both texts get the same alpha step, so they move
		// together.
		float alphaDiff = (targetAlpha - usernameFieldImage.color.a) * loginAnimationKpps * Time.deltaTime;

		Color usernameFieldImageColor = usernameFieldImage.color;
		usernameFieldImageColor.a += alphaDiff;
		usernameFieldImage.color = usernameFieldImageColor;
		loginButtonImage.color = usernameFieldImageColor;

		usernameFieldText.alpha += alphaDiff;
		usernameFieldPlaceholderText.alpha += alphaDiff;

		// Input is polled here instead of using the button's click event. A mouse press wins;
		// otherwise only a first touch in its Began phase counts.
		if (Input.GetMouseButtonDown(0)) {
			raycastLoginButton(Input.mousePosition);

		} else if (Input.touches.Length > 0 && Input.touches[0].phase == TouchPhase.Began) {
			raycastLoginButton(Input.touches[0].position);
		}
	}

	/// <summary>
	/// Stores the username so handleServerCommand can read it back when building the room join
	/// model.
	/// </summary>
	public void handleUsernameChange (string username) {
		PersistenceHandler.setStringProperty(PersistenceHandler.KEY_USERNAME, username);
	}

	private void hideStateLabel (float transitionTime) {
		RectTransform stateLabelRectTransform = stateLabel.GetComponent<RectTransform>();

		// InOutBack overshoots slightly at both ends of the slide.
		stateLabelRectTransform.DOAnchorPos(stateLabelTargetAnchoredPosition, transitionTime).SetEase(Ease.InOutBack);
	}

	private void showStateLabel (float transitionTime) {
		RectTransform stateLabelRectTransform = stateLabel.GetComponent<RectTransform>();

		stateLabelRectTransform.DOAnchorPos(stateLabelInitialAnchoredPosition, transitionTime).SetEase(Ease.InOutBack);
	}

	private void handleLogin () {
		// Ignores presses while a login is in flight, or while a connection started outside a
		// login is still open.
		if (loginPending || !canProceed) {
			Debug.Log("login pending or cannot proceed, skipping click");
			return;
		}

		hideStateLabel(0.5f);

		// Locks editing and the button and swaps the login icon for the loading indicator;
		// handleLoginComplete undoes each of these steps.
		usernameField.GetComponent<TMP_InputField>().enabled = false;

		loginButton.GetComponent<Button>().enabled = false;
		loginButton.Find("Login").GetComponent<Image>().enabled = false;
		loginButton.Find("Loading").gameObject.SetActive(true);

		RectTransform loginButtonRectTransform = loginButton.GetComponent<RectTransform>();

		// For a 200x50 button, the x offsets become -140 and 140 and each y offset moves 10
		// outward. The field gets the same targets, so both controls morph into one shape while
		// fading.
		loginButtonTargetOffsetMin = new Vector2(loginButtonRectTransform.rect.width * -0.7f, loginButtonInitialOffsetMin.y - loginButtonRectTransform.rect.height * 0.2f);
		loginButtonTargetOffsetMax = new Vector2(loginButtonRectTransform.rect.width * 0.7f, loginButtonInitialOffsetMax.y + loginButtonRectTransform.rect.height * 0.2f);

		usernameFieldTargetOffsetMin = loginButtonTargetOffsetMin;
		usernameFieldTargetOffsetMax = loginButtonTargetOffsetMax;

		targetAlpha = 0f;

		// Set before StartCoroutine, because the coroutine runs synchronously up to its first
		// yield and events raised in that span must see the pending state.
		loginPending = true;

        StartCoroutine(onConnect());
    }

	private void handleLoginComplete () {
		// The early return makes repeat calls harmless, since both a drop and ROOM_USERS call this
		// method.
		if (!loginPending) {
			return;
		}

		loginPending = false;

		usernameField.GetComponent<TMP_InputField>().enabled = true;

		loginButton.GetComponent<Button>().enabled = true;
		loginButton.Find("Login").GetComponent<Image>().enabled = true;
		loginButton.Find("Loading").gameObject.SetActive(false);

		// Restoring the targets lets Update animate both controls back to their captured layout
		// and full opacity.
		usernameFieldTargetOffsetMin = usernameFieldInitialOffsetMin;
		usernameFieldTargetOffsetMax = usernameFieldInitialOffsetMax;

		loginButtonTargetOffsetMin = loginButtonInitialOffsetMin;
		loginButtonTargetOffsetMax = loginButtonInitialOffsetMax;

		targetAlpha = 1f;
	}

	private void handleConnectionInitiated () {
		// A connection that starts without a pending login blocks new logins until it drops.
		canProceed = loginPending;
		Debug.Log("connection initiated; canProceed=" + canProceed);
	}

	private void handleConnectionDropped (Constants.DisconnectReason reason) {
		// Each listed reason shows the label with a message and restores the form. Any other
		// reason only resets canProceed and reactivates the menu.
		switch (reason) {
			case Constants.DisconnectReason.DROPPED:
				showStateLabel(0.5f);
				stateLabel.text = "connection lost, please check your internet service.";
				handleLoginComplete();
				break;
			
			case Constants.DisconnectReason.OLDER_VERSION:
				showStateLabel(0.5f);

				// On mobile the user is asked to update the app; elsewhere the message asks for
				// the browser cache to be cleared.
				if (Utils.isRunningOnMobile()) {
					stateLabel.text = "please update to the newest version in order to play!";
				} else {
					stateLabel.text = "game is updated, please delete your browser cache in order to play!";
				}

				handleLoginComplete();
				break;

			case Constants.DisconnectReason.SERVER_UNAVAILABLE:
				showStateLabel(0.5f);
				stateLabel.text = "could not connect to the server, please check your internet service.";
				handleLoginComplete();
				break;
		}

		canProceed = true;
		// Reactivates the menu, which ROOM_USERS deactivates.
		gameObject.SetActive(true);
	}

	private void handleServerCommand (Constants.ServerCommandType type, object data) {
		switch (type) {
			case Constants.ServerCommandType.USER_AUTHORIZE:
				if (loginPending) {
					// New users get the tutorial mode until the persisted tutorial-completed flag
					// is true.
					bool isTutorialCompleted = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_TUTORIAL_COMPLETED, false);
					Constants.GameMode mode = isTutorialCompleted ? Constants.GameMode.CLASSIC : Constants.GameMode.TUTORIAL;
					// The username comes from persistence, not from the field's current text.
					string username = PersistenceHandler.getStringProperty(PersistenceHandler.KEY_USERNAME, string.Empty);
					RoomJoinModel model = new RoomJoinModel(mode, username);

					onRoomJoin(model);
				}
				break;

			case Constants.ServerCommandType.ROOM_USERS:
				// A room user list means the join succeeded: the form is restored and the menu
				// deactivates.
				handleLoginComplete();
				gameObject.SetActive(false);
				break;
		}
	}

	private void handlePropertyChanged (string name, object value) {
		if (name == PersistenceHandler.KEY_USERNAME) {
			// Keeps the field in sync when the username property changes elsewhere.
			usernameField.GetComponent<TMP_InputField>().text = (string)value;
		}
	}

	private void raycastLoginButton (Vector2 position) {
		PointerEventData data = new PointerEventData(EventSystem.current);
		data.position = position;
		EventSystem.current.RaycastAll(data, raycastResults);

		// Only the topmost hit counts, compared by exact object, so a hit on an overlay or on one
		// of the button's child graphics does not trigger a login.
		if (raycastResults.Count > 0) {
			if (raycastResults[0].gameObject == loginButton.gameObject) {
				handleLogin();
			}
		}

		raycastResults.Clear();
	}
}
