using UnityEngine;

/// <summary>
/// Desktop-only menu part with a sound toggle kept in step with the stored setting.
/// </summary>
public class MainMenuDesktopContainerHandler : MonoBehaviour
{
	/// <summary>
	/// Toggle button transform, used to persist sound state and to make it synchronized after future opening.
	/// </summary>
	private Transform soundDisableButton;

	public void handleSoundDisabled()
	{
		bool soundDisabled = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_SOUND_DISABLED);
		// Only flips the stored value; the button updates through the property changed event.
		PersistenceHandler.setBooleanProperty(PersistenceHandler.KEY_SOUND_DISABLED, !soundDisabled);
	}

	private void Awake()
	{
		// disables game object when running on mobile
		gameObject.SetActive(!Utils.isRunningOnMobile());
	}

    private void Start()
    {
		// Subscribes in Start, which never runs on mobile because Awake deactivates the object
		// first.
		PersistenceHandler.onPropertyChanged += handlePropertyChanged;

		soundDisableButton = transform.Find("SoundDisableButton");

        bool soundDisabled = PersistenceHandler.getBooleanProperty(PersistenceHandler.KEY_SOUND_DISABLED);
        soundDisableButton.GetComponent<ToggleButton>().setEnabled(soundDisabled);
	}

	private void handlePropertyChanged(string name, System.Object value)
	{
		if (name == PersistenceHandler.KEY_SOUND_DISABLED)
		{
			soundDisableButton.GetComponent<ToggleButton>().setEnabled((bool)value);
		}
	}
}
