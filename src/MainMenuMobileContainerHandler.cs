/*
 * Runs the mobile-only menu panel. It reads persisted settings and purchases into ToggleButton
 * sprites and slides the remove-ads button, close button and settings container together between
 * two positions using one DOTween sequence. The public handlers flip persisted booleans, and
 * handlePropertyChanged repaints the matching toggle when persistence reports a change. A
 * ROOM_STATE command snaps the panel closed.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class MainMenuMobileContainerHandler : MonoBehaviour {

	private Transform removeAdsButton;
	/// <summary>
	/// Initial is the laid-out position used while settings are open; target is 90 units to the
	/// right, used while settings are closed.
	/// </summary>
	private Vector2 removeAdsButtonInitialAnchoredPosition;
	private Vector2 removeAdsButtonTargetAnchoredPosition;

	private Transform settingsButton;

	private Transform settingsContainer;
	private Vector2 settingsContainerInitialAnchoredPosition;
	private Vector2 settingsContainerTargetAnchoredPosition;

	private Transform settingsCloseButton;
	private Vector2 settingsCloseButtonInitialAnchoredPosition;
	private Vector2 settingsCloseButtonTargetAnchoredPosition;

	private Transform orientationReverseButton;

	private Transform soundDisableButton;

	private Transform batterySavingButton;

	/// <summary>
	/// The running slide, kept so the next toggle can kill it before starting another.
	/// </summary>
	private Sequence settingsSequence;

	/// <summary>
	/// Public entry point that opens or closes the panel with a 0.5-second slide.
	/// </summary>
	public void handleSettingsToggled (bool visible) {
		toggleSettings(visible, 0.5f);
	}

	public void handleFacebookPage () {
		Application.OpenURL("http://facebook.com/examplegamepage");
	}

	/// <summary>
	/// Reads the stored value, defaulting to false when unset, and writes its negation. The two
	/// handlers below follow the same pattern.
	/// </summary>
	public void handleSoundDisabled () {
		bool soundDisabled = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_SOUND_DISABLED, false);

		PersistenceHandler.setBooleanProperty(PersistenceHandler.KEY_SOUND_DISABLED, !soundDisabled);
	}

	public void handleOrientationReversed () {
		bool isOrientationReversed = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_ORIENTATION_REVERSED, false);
		
		PersistenceHandler.setBooleanProperty(PersistenceHandler.KEY_ORIENTATION_REVERSED, !isOrientationReversed);
	}

	public void handleBatterySaving () {
		bool isBatterySavingEnabled = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_BATTERY_SAVING_ENABLED, false);
		
		PersistenceHandler.setBooleanProperty(PersistenceHandler.KEY_BATTERY_SAVING_ENABLED, !isBatterySavingEnabled);
	}

	private void Awake () {
		// On other platforms the object is deactivated here, so Start, and with it every event
		// subscription, does not run until it is activated.
		gameObject.SetActive(Utils.isRunningOnMobile());
	}

	private void Start () {
		PersistenceHandler.onPropertyChanged += handlePropertyChanged;
		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;

		removeAdsButton = transform.Find("RemoveAdsButton");
		RectTransform removeAdsButtonRectTransform = removeAdsButton.GetComponent<RectTransform>();
		removeAdsButtonTargetAnchoredPosition = removeAdsButtonRectTransform.anchoredPosition;
		removeAdsButtonInitialAnchoredPosition = removeAdsButtonTargetAnchoredPosition;
		// Shifts the closed position 90 units right of the laid-out one; the next two blocks use
		// the same offset.
		removeAdsButtonTargetAnchoredPosition.x += 90f;

		List<PurchaseModel> purchases = PersistenceHandler.getPurchases();
		// handlePurchasesChanged only needs removeAdsButton, which is assigned just above.
		handlePurchasesChanged(purchases);

		settingsButton = transform.Find("SettingsButton");

		settingsCloseButton = transform.Find("SettingsCloseButton");
		RectTransform settingsCloseButtonRectTransform = settingsCloseButton.GetComponent<RectTransform>();
		settingsCloseButtonTargetAnchoredPosition = settingsCloseButtonRectTransform.anchoredPosition;
		settingsCloseButtonInitialAnchoredPosition = settingsCloseButtonTargetAnchoredPosition;
		settingsCloseButtonTargetAnchoredPosition.x += 90f;
		// Settings start closed, so the close button starts inactive.
		settingsCloseButton.gameObject.SetActive(false);

		settingsContainer = transform.Find("SettingsContainer");
		RectTransform settingsContainerRectTransform = settingsContainer.GetComponent<RectTransform>();
		settingsContainerTargetAnchoredPosition = settingsContainerRectTransform.anchoredPosition;
		settingsContainerInitialAnchoredPosition = settingsContainerTargetAnchoredPosition;
		settingsContainerTargetAnchoredPosition.x += 90f;

		// The restore-purchases button is shown only in the iPhone player.
		bool isApple = Application.platform == RuntimePlatform.IPhonePlayer;

		Transform restorePurchasesButton = settingsContainer.Find("RestorePurchasesButton");
		restorePurchasesButton.gameObject.SetActive(isApple);

		orientationReverseButton = settingsContainer.Find("OrientationReverseButton");
		bool isOrientationReversed = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_ORIENTATION_REVERSED, false);
		orientationReverseButton.GetComponent<ToggleButton>().setEnabled(isOrientationReversed);

		soundDisableButton = settingsContainer.Find("SoundDisableButton");
		bool soundDisabled = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_SOUND_DISABLED, false);
		soundDisableButton.GetComponent<ToggleButton>().setEnabled(soundDisabled);

		batterySavingButton = settingsContainer.Find("BatterySavingButton");
		bool isBatterySavingEnabled = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_BATTERY_SAVING_ENABLED, false);
		batterySavingButton.GetComponent<ToggleButton>().setEnabled(isBatterySavingEnabled);

		// When the restore button is hidden, each of the three toggles moves up 80 units.
		if (!isApple) {
			moveButtonUp(orientationReverseButton);
			moveButtonUp(soundDisableButton);
			moveButtonUp(batterySavingButton);
		}

		// A zero duration snaps the panel into its closed position.
		toggleSettings(false, 0f);
	}

	private void handlePropertyChanged (string name, object value) {
		// Each cast assumes the payload type that matches its key: a purchase list or a bool.
		if (name == PersistenceHandler.KEY_PURCHASES) {
			handlePurchasesChanged((List<PurchaseModel>)value);
		} else if (name == PersistenceHandler.KEY_ORIENTATION_REVERSED) {
			orientationReverseButton.GetComponent<ToggleButton>().setEnabled((bool)value);
		} else if (name == PersistenceHandler.KEY_SOUND_DISABLED) {
			soundDisableButton.GetComponent<ToggleButton>().setEnabled((bool)value);
		} else if (name == PersistenceHandler.KEY_BATTERY_SAVING_ENABLED) {
			batterySavingButton.GetComponent<ToggleButton>().setEnabled((bool)value);
		}
	}

	private void handlePurchasesChanged (List<PurchaseModel> purchases) {
		bool adsRemoved = false;

		// Ads count as removed only if a purchase has the remove-ads product id and is active; an
		// empty list leaves the button enabled.
		foreach (PurchaseModel purchase in purchases) {
			if (purchase.productId == Constants.REMOVE_ADS_PRODUCT_NAME && purchase.active) {
				adsRemoved = true;
				break;
			}
		}

		removeAdsButton.GetComponent<ToggleButton>().setEnabled(!adsRemoved);
		removeAdsButton.GetComponent<UnityEngine.UI.Button>().enabled = !adsRemoved;
	}

	private void handleServerCommand (Constants.ServerCommandType type, object data) {
		switch (type) {
			// Entering a room closes the panel instantly.
			case Constants.ServerCommandType.ROOM_STATE:
				toggleSettings(false, 0f);
				break;
		}
	}

	private void toggleSettings (bool visible, float duration = 0.5f) {
		if (settingsSequence != null) {
			// Kill(false) stops the old slide without completing it, so its OnComplete never
			// fires. For example, opening during a close leaves the settings button hidden rather
			// than letting the interrupted close reactivate it.
			settingsSequence.Kill(false);
		}

		RectTransform removeAdsButtonRectTransform = removeAdsButton.GetComponent<RectTransform>();
		RectTransform settingsCloseButtonRectTransform = settingsCloseButton.GetComponent<RectTransform>();
		RectTransform settingsContainerRectTransform = settingsContainer.GetComponent<RectTransform>();

		settingsSequence = DOTween.Sequence();

		// Appending at 0 and inserting the other two tweens at 0 makes all three slide in
		// parallel.
		settingsSequence = settingsSequence.Append(removeAdsButtonRectTransform.DOAnchorPos(visible ? removeAdsButtonInitialAnchoredPosition : removeAdsButtonTargetAnchoredPosition, duration))
			.Insert(0f, settingsCloseButtonRectTransform.DOAnchorPos(visible ? settingsCloseButtonInitialAnchoredPosition : settingsCloseButtonTargetAnchoredPosition, duration))
			.Insert(0f, settingsContainerRectTransform.DOAnchorPos(visible ? settingsContainerInitialAnchoredPosition : settingsContainerTargetAnchoredPosition, duration))
			.SetEase(Ease.InOutCirc).OnComplete(() => {
				// Closing swaps the buttons back only after the slide ends.
				if (!visible) {
					settingsButton.gameObject.SetActive(true);
					settingsCloseButton.gameObject.SetActive(false);
				}
			});

		// Opening swaps the buttons at once rather than waiting for the slide.
		if (visible) {
			settingsButton.gameObject.SetActive(false);
			settingsCloseButton.gameObject.SetActive(true);
		}
	}

	private void moveButtonUp (Transform button) {
		RectTransform rectTransform = button.GetComponent<RectTransform>();

		Vector2 anchoredPosition = rectTransform.anchoredPosition;
		// Moves the button 80 units up from its current position, so each call adds another 80.
		anchoredPosition.y += 80f;
		rectTransform.anchoredPosition = anchoredPosition;
	}
}
