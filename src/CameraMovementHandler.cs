/*
 * Moves and orients a camera rig to follow the active model, easing its position, rotation and the
 * child camera's orthographic size toward targets every frame. Server commands supply the room
 * users and room state models. Active-model changes and some server commands pick the target
 * transform, target rotation, target size and easing rates. Update stays disabled from Awake until
 * an active model arrives, because it reads currentTarget and the camera's current values. A
 * dropped connection, or the local user quitting, clears the references and disables it again.
 */
using UnityEngine;

public class CameraMovementHandler : MonoBehaviour {
	/// <summary>
	/// Easing rates: each frame closes rate × deltaTime of the remaining gap.
	/// </summary>
	private const float cameraSlowMovementKpps = 1.2f;
	private const float cameraFastMovementKpps = 3.6f;
	private const float cameraFastRotationKpps = 7.5f;
	private const float cameraSlowRotationKpps = 1.5f;
	private const float cameraSlowSizeKpps = 0.18f;
	private const float cameraFastSizeKpps = 0.45f;
	private const float speedMultiplierToCameraChange = 2.75f;

	private Camera currentCamera;

	private RoomUsersModel roomUsersModel;
	private RoomStateModel roomStateModel;
	private Transform currentTarget;
	private PlayerModel currentPlayerModel;

	private Vector3 initialCameraRotation;
	private Vector3 targetCameraRotation;

	private float initialCameraSize;
	private float targetCameraSize;

	private float currentMovementKpps;
	private float currentRotationKpps;
	private float currentSizeKpps;

	private void Awake() {
		AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
		ModelsUpdateHandler.onActiveModelChanged += handleActiveModelChanged;

		// The camera is the child named "MainCamera". Its starting rotation and size become both
		// the initial and the target values, so Update starts out with nothing to ease.
		currentCamera = transform.Find("MainCamera").GetComponent<Camera>();
		initialCameraRotation = targetCameraRotation = transform.rotation.eulerAngles;
		initialCameraSize = targetCameraSize = currentCamera.orthographicSize;

		currentMovementKpps = cameraSlowMovementKpps;
		currentRotationKpps = cameraSlowRotationKpps;
		currentSizeKpps = cameraSlowSizeKpps;

		enabled = false;
	}

	private void Update() {
		// Position
		Vector3 positionChange = currentTarget.position - transform.position;
		// Proportional easing. At 60 fps with the slow rate 1.2 and a speed multiplier of 1, each
		// frame covers about 2% of the remaining distance. A player's speed multiplier scales
		// this, so faster players are tracked more tightly.
		positionChange *= (currentPlayerModel != null ? currentPlayerModel.speedMultiplier : 1) * currentMovementKpps * Time.deltaTime;
		transform.position += positionChange;
		// The fast rates last only until the per-frame step shrinks to 0.001 or less. After that
		// all three rates return to slow.
		if (currentMovementKpps == cameraFastMovementKpps && positionChange.magnitude <= 0.001) {
			currentMovementKpps = cameraSlowMovementKpps;
			currentRotationKpps = cameraSlowRotationKpps;
			currentSizeKpps = cameraSlowSizeKpps;
		}

		// Rotation
		Vector3 rotation = transform.rotation.eulerAngles;
		// DeltaAngle gives the shortest signed difference on each axis. Going from 350 to 10
		// therefore moves +20, not −340.
		Vector3 rotationChange = new Vector3(
			Mathf.DeltaAngle(rotation.x, targetCameraRotation.x),
			Mathf.DeltaAngle(rotation.y, targetCameraRotation.y),
			Mathf.DeltaAngle(rotation.z, targetCameraRotation.z)
		);
		rotationChange *= currentRotationKpps * Time.deltaTime;
		transform.rotation = Quaternion.Euler(rotation + rotationChange);

		// Size
		float sizeChange = targetCameraSize - currentCamera.orthographicSize;
		currentCamera.orthographicSize += sizeChange * currentSizeKpps * Time.deltaTime;
	}

	/// <summary>
	/// Requires roomStateModel from an earlier ROOM_STATE command, and an entry in its objects for
	/// this model's id. Each branch sets targets and rates; Update then eases toward them.
	/// </summary>
	private void handleActiveModelChanged(BaseModel activeModel) {
		Transform objectToFollow = roomStateModel.objects[activeModel.id];

		switch (activeModel.type) {
			case Constants.ModelType.PLAYER:
				if (roomStateModel.winnerPlayerId == activeModel.id) {
					// Show celebration
					targetCameraRotation = getPlayerWonTargetCameraRotation(objectToFollow);
					// Zooms in to half the initial size. The size rate is left as it was.
					targetCameraSize = initialCameraSize * 0.5f;
					currentMovementKpps = cameraSlowMovementKpps;
					currentRotationKpps = cameraSlowRotationKpps;
					break;
				}

				if (activeModel.destroyed && activeModel.destroyType == Constants.ObjectDestroyType.FELL) {
					// Show destroyed player
					targetCameraRotation = getPlayerFallenTargetCameraRotation(activeModel);
					// Dividing by 1.5 gives two-thirds of the initial size, a closer view of where
					// the player fell.
					targetCameraSize = initialCameraSize / cameraSlowRotationKpps;
					currentMovementKpps = cameraFastMovementKpps;
					currentRotationKpps = cameraFastRotationKpps;
					break;
				}

				if (currentTarget == null) {
					// Initial position
					transform.position = objectToFollow.position;
					// For the controlled player, the rig snaps to a mirrored yaw, a 42° pitch and
					// two-thirds size. The targets below then make Update ease it back to the
					// initial pose.
					if (roomStateModel.currentPlayerModel == activeModel) {
						// Show currently controlled player
						Vector3 cameraRotation = initialCameraRotation;
						cameraRotation.y *= -1;
						cameraRotation.x = 42;
						transform.rotation = Quaternion.Euler(cameraRotation);
						currentCamera.orthographicSize = initialCameraSize / cameraSlowRotationKpps;
					} else {
						transform.rotation = Quaternion.Euler(initialCameraRotation);
						currentCamera.orthographicSize = initialCameraSize;
					}
					// Initialize the camera without actually moving
					targetCameraRotation = initialCameraRotation;
					targetCameraSize = initialCameraSize;
					currentMovementKpps = cameraSlowMovementKpps;
					currentRotationKpps = cameraSlowRotationKpps;
					currentSizeKpps = cameraSlowSizeKpps;
					break;
				}

				// The rig is already following something: switch to the new player at the fast
				// movement and size rates. The rotation rate is left unchanged.
				targetCameraRotation = initialCameraRotation;
				targetCameraSize = initialCameraSize;
				currentMovementKpps = cameraFastMovementKpps;
				currentSizeKpps = cameraFastSizeKpps;
				break;
			default:
				// Non-player models are followed by their own transform. The return skips the
				// child lookup and leaves currentPlayerModel unchanged.
				targetCameraRotation = initialCameraRotation;
				targetCameraSize = initialCameraSize;
				currentMovementKpps = cameraFastMovementKpps;
				currentSizeKpps = cameraFastSizeKpps;
				currentTarget = objectToFollow;
				enabled = true;
				return;
		}

		// First child is the animation transform
		currentTarget = objectToFollow.GetChild(0);
		// Null when the model is not a PlayerModel. Update then uses a speed multiplier of 1.
		currentPlayerModel = (activeModel as PlayerModel);

		enabled = true;
	}

	private void handleConnectionDropped(Constants.DisconnectReason reason) {
		dispose();
	}

	private void handleServerCommand(Constants.ServerCommandType type, object data) {
		switch (type) {
			case Constants.ServerCommandType.USER_QUIT:
				int id = (int) data;
				// USER_QUIT is ignored until ROOM_USERS has arrived.
				if (roomUsersModel == null) break;
				if (id == roomUsersModel.currentUserModel.id) {
					dispose();
				}
				break;
			case Constants.ServerCommandType.ROOM_USERS:
				roomUsersModel = (RoomUsersModel) data;
				break;
			case Constants.ServerCommandType.ROOM_STATE:
				roomStateModel = (RoomStateModel) data;
				break;
			case Constants.ServerCommandType.POWERUP_COUNT_CHANGE:
				var powerupCountChangeModel = (PowerupCountChangeModel) data;
				if (currentPlayerModel != null && currentPlayerModel.id == powerupCountChangeModel.playerId) {
					// Zoom out on speed change
					float speedMultiplierCameraChange = 1 + ((currentPlayerModel.speedMultiplier - 1) / speedMultiplierToCameraChange);
					targetCameraSize = initialCameraSize * speedMultiplierCameraChange;
				}
				break;
			case Constants.ServerCommandType.OBJECT_DESTROY:
				var objectDestroyModel = (ObjectDestroyModel) data;
				// Same fallen view as in handleActiveModelChanged, but only for a FELL destroy of
				// the player being followed.
				if (currentPlayerModel != null && objectDestroyModel.objectId == currentPlayerModel.id && objectDestroyModel.destroyType == Constants.ObjectDestroyType.FELL) {
					// Show destroyed player
					targetCameraRotation = getPlayerFallenTargetCameraRotation(currentPlayerModel);
					targetCameraSize = initialCameraSize / cameraSlowRotationKpps;
					currentMovementKpps = cameraFastMovementKpps;
					currentRotationKpps = cameraFastRotationKpps;
				}
				break;
		}
	}

	/// <summary>
	/// Disabling Update matters because Update dereferences currentTarget. The event subscriptions
	/// from Awake stay in place.
	/// </summary>
	private void dispose() {
		roomUsersModel = null;
		roomStateModel = null;
		currentTarget = null;
		currentPlayerModel = null;
		enabled = false;
	}

	private Vector3 getPlayerFallenTargetCameraRotation(BaseModel baseModel) {
		// Rotation align with the fallen place
		float playerOffset = 0.5f;
		// Measures the angle of the grid cell around the point (0.5, 0.5). Example: i = 0, j = 10
		// gives atan2(−0.5, 9.5) ≈ −0.053. Adding π/2 gives 1.518, which mirrors to 2π − 1.518 ≈
		// 4.765 rad ≈ 273°. Only the yaw changes; pitch and roll stay as they are.
		float offsetI = baseModel.i - playerOffset;
		float offsetJ = baseModel.j - playerOffset;
		float angle = Mathf.Atan2(offsetI, offsetJ);
		angle += Mathf.PI / 2;
		// Wraps the angle into [0, 2π) before mirroring.
		if (angle < 0) angle += 2 * Mathf.PI;
		angle = 2 * Mathf.PI - angle;
		angle *= Mathf.Rad2Deg;
		Vector3 cameraRotation = transform.rotation.eulerAngles;
		cameraRotation.y = angle;
		return cameraRotation;
	}

	private Vector3 getPlayerWonTargetCameraRotation(Transform player) {
		// Rotation align with the current controlled player
		float playerYRotation = player.transform.rotation.eulerAngles.y + initialCameraRotation.y - 360; // Calculated as if the initial camera rotation is 0
		playerYRotation += 180; // Rotate 180 degrees to face the player
		Vector3 cameraRotation = transform.rotation.eulerAngles;
		cameraRotation.x = 42;
		cameraRotation.y = playerYRotation;
		return cameraRotation;
	}
}
