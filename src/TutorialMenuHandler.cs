using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the end-of-tutorial menu, then quits the room and joins a new classic one, on yes and on
/// no alike.
/// </summary>
public class TutorialMenuHandler : MonoBehaviour
{
	private Transform background;
	private Transform mainContainer;
	private Transform label;
	private Transform noButton;
	private Transform yesButton;
	private Sequence sequence;
	private RoomUsersModel roomUsersModel;
	private bool triggerredRoomJoin;
	private bool confirmed;

	public delegate void roomJoin(RoomJoinModel roomJoinModel);

	public delegate void roomQuit();

	public static event roomJoin onRoomJoin;

	public static event roomQuit onRoomQuit;

	private void Awake()
    {
		TutorialGameModeHandler.onTutorialIntroToggle += handleTutorialIntroToggle;
		TutorialGameModeHandler.onTutorialEndingToggle += handleTutorialEndingToggle;
		AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;

		background = transform.Find("Background");
		mainContainer = transform.Find("MainContainer");
		label = mainContainer.Find("Label");
		noButton = mainContainer.Find("NoButton");
		yesButton = mainContainer.Find("YesButton");
    }

	public void handleYes()
	{
		confirmed = true;

		disposeOverlay();
    }

    public void handleNo()
    {
        confirmed = false;

        disposeOverlay();
    }

	private void initializeOverlay()
	{
		Debug.Log("initialize overlay");

        background.gameObject.SetActive(true);
		mainContainer.gameObject.SetActive(true);

		RectTransform mainContainerTransform = mainContainer.GetComponent<RectTransform>();
		// The container grows from zero height to 130 units tall, centred, while keeping its
		// horizontal offsets.
		Vector2 menuMinOffset = new Vector2(mainContainerTransform.offsetMin.x, -65f);
		Vector2 menuMaxOffset = new Vector2(mainContainerTransform.offsetMax.x, 65f);

		// Kills any running open or close animation so the two cannot overlap.
		if (sequence != null)
		{
            sequence.Kill();
        }

        sequence = DOTween.Sequence();
		sequence.Insert(0, DOTween.To(() => mainContainerTransform.offsetMin, x => mainContainerTransform.offsetMin = x, menuMinOffset, 0.5f).SetEase(Ease.InOutCirc));
        sequence.Insert(0, DOTween.To(() => mainContainerTransform.offsetMax, x => mainContainerTransform.offsetMax = x, menuMaxOffset, 0.5f).SetEase(Ease.InOutCirc));
        // Buttons and label appear only after the growth finishes, so they cannot be tapped while
        // the container is still opening.
        sequence.OnComplete(() =>
		{
			label.gameObject.SetActive(true);
			noButton.gameObject.SetActive(true);
			yesButton.gameObject.SetActive(true);
        });
    }

	private void disposeOverlay()
	{
		Debug.Log("dispose overlay");

        // Controls go first so no second tap can arrive while the container collapses.
        yesButton.gameObject.SetActive(false);
        noButton.gameObject.SetActive(false);
		label.gameObject.SetActive(false);

		RectTransform mainContainerTransform = mainContainer.GetComponent<RectTransform>();
		Vector2 menuMinOffset = new Vector2(mainContainerTransform.offsetMin.x, 0);
		Vector2 menuMaxOffset = new Vector2(mainContainerTransform.offsetMax.x, 0);

		if (sequence != null)
		{
            sequence.Kill();
        }

        sequence = DOTween.Sequence();
		sequence.Insert(0, DOTween.To(() => mainContainerTransform.offsetMin, x => mainContainerTransform.offsetMin = x, menuMinOffset, 0.5f).SetEase(Ease.InOutCirc));
        sequence.Insert(0, DOTween.To(() => mainContainerTransform.offsetMax, x => mainContainerTransform.offsetMax = x, menuMaxOffset, 0.5f).SetEase(Ease.InOutCirc));
        sequence.OnComplete(() =>
        {
            background.gameObject.SetActive(false);
            mainContainer.gameObject.SetActive(false);
			// Stores the choice as the tutorial-completed flag, so yes marks it completed and no
			// leaves it unset.
			PersistenceHandler.setBooleanProperty(PersistenceHandler.KEY_TUTORIAL_COMPLETED, confirmed);
            // Must be set before the quit so the USER_QUIT handler knows to start the next room
            // join.
            triggerredRoomJoin = true;
			onRoomQuit();
        });
	}

	/// <summary>
	/// Toggles opacity of the background.
	/// </summary>
	/// <param name="visible">Whether the background should be visible or not.</param>
	/// <param name="duration">Duration of the transitioning effect, in seconds.</param>
	private void toggleBackground(bool visible, float duration = 0.5f)
	{
		// Activated before fading in so the fade is visible; deactivated only after fading out
		// completes.
		if (visible)
		{
			background.gameObject.SetActive(visible);
		}

		Image image = background.GetComponent<Image>();
		image.DOKill();
		image.DOFade(visible ? 0.5f : 0f, duration).OnComplete(() =>
		{
			if (!visible)
			{
				background.gameObject.SetActive(visible);
			}
		});
	}

	/// <summary>
	/// Triggers the background transition effect whenever the introduction overlay is visible or not.
	/// </summary>
	/// <param name="visible">Whether the introduction overlay is visible or not.</param>
	private void handleTutorialIntroToggle(bool visible)
	{
		toggleBackground(visible);
	}

	/// <summary>
	/// Triggers the background transition effect and initializes the ending menu whenever the ending overlay is visible or not.
	/// </summary>
	/// <param name="visible">Whether the ending overlay is visible or not.</param>
	private void handleTutorialEndingToggle(bool visible)
	{
		// The ending overlay hiding is what opens the menu; the choice resets to no until a button
		// is pressed.
		if (!visible)
		{
            confirmed = false;

            initializeOverlay();
		}
		else
		{
			toggleBackground(visible);
		}
	}

    /// <summary>
    /// Resets the background opacity and the room users model.
    /// </summary>
    private void dispose()
	{
		toggleBackground(false, 0);

		roomUsersModel = null;
		triggerredRoomJoin = false;
	}

	/// <summary>
	/// Disposes everything whenever connection is dropped.
	/// </summary>
	/// <param name="reason">Reason for connection drop</param>
	private void handleConnectionDropped(Constants.DisconnectReason reason)
	{
		dispose();
	}

	/// <summary>
	/// Handles received server commands.
	/// </summary>
	/// <param name="type">Server command type</param>
	/// <param name="data">Server command data</param>
	private void handleServerCommand(Constants.ServerCommandType type, System.Object data)
	{
		switch (type)
		{
			case Constants.ServerCommandType.ROOM_USERS:
				roomUsersModel = (RoomUsersModel)data;
				break;
			case Constants.ServerCommandType.USER_QUIT:
				if (roomUsersModel == null) break;
				int userId = roomUsersModel.currentUserModel.id;
                // Joins only after our own quit and only when the menu started it, so other quits
                // do nothing.
                if ((int)data == userId && triggerredRoomJoin)
				{
					Constants.GameMode gameMode = Constants.GameMode.CLASSIC;
					string username = PersistenceHandler.getStringProperty(PersistenceHandler.KEY_USERNAME);
					RoomJoinModel roomJoinModel = new RoomJoinModel(gameMode, username);
					// Throws if nothing subscribes to onRoomJoin, as the event is invoked without
					// a null check.
					onRoomJoin(roomJoinModel);

					// Runs after the join event so the next join is not triggered twice.
					dispose();
				}
				break;
		}
	}
}
