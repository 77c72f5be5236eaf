/*
 * Plays a moving sound for each arm of a flame burst, fades and pools those sounds, and shakes the
 * main camera by how close the nearest one is. The first flame with an unknown origin is stored as
 * an origin. Later flames that name that origin create or refresh one pooled sound per (origin,
 * direction) key. Update slides each refreshed sound along its direction, fades it out once
 * refreshes stop, and returns it to the pool. A looping DOTween shake writes cameraShakePosition,
 * which Update scales and applies. ROOM_STATE starts the shake and enables Update; METADATA
 * provides the flame delay.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;

public class FlameSoundHandler : MonoBehaviour {
	public Transform flameBurstSoundOrigin;

	private Transform mainCamera;
	private Tweener mainCameraTweener;

	private Dictionary<int, FlameModel> originFlames;
	/// <summary>
	/// Active sounds, one per arm of each origin flame.
	/// </summary>
	private Dictionary<FlameKey, Transform> spawnedFlameBurstSounds;

	private List<FlameKey> keysToRemove;
	/// <summary>
	/// Inactive pool, reused first-in first-out by getFlameBurstSound.
	/// </summary>
	private List<Transform> cachedFlameBurstSounds;

	private RoomUsersModel roomUsersModel;
	private float flameDelaySeconds;
	private float flameDelayTolerance;
	private float cameraShakeMultiplier;
	private Vector3 initialCameraPosition;
	private Vector3 _cameraShakePosition;

	/// <summary>
	/// Written by the shake tween's setter and read by Update.
	/// </summary>
	public Vector3 cameraShakePosition {
		get {
			return _cameraShakePosition;
		}
		set {
			_cameraShakePosition = value;
		}
	}

	private void Awake() {
		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
		AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;

		// Fetch main camera for shake effect
		foreach (Camera camera in Camera.allCameras) {
			if (camera.name == "MainCamera") {
				mainCamera = camera.transform;
				break;
			}
		}

		originFlames = new Dictionary<int, FlameModel>();
		spawnedFlameBurstSounds = new Dictionary<FlameKey, Transform>();

		keysToRemove = new List<FlameKey>();
		cachedFlameBurstSounds = new List<Transform>();

		enabled = false;
	}

	/// <summary>
	/// Unsubscribing here keeps the static events from calling into a destroyed handler.
	/// </summary>
	private void OnDestroy() {
		ServerCommandDecodeHandler.onCommandReceived -= handleServerCommand;
		AbstractCommunicationHandler.onConnectionDropped -= handleConnectionDropped;
	}

	private void Update() {
		float timestamp = Utils.getTimestamp();

		// Remove soon-to-be inactive
		keysToRemove.Clear();

		float minFlameDistanceToCamera = float.MaxValue;
		float minFlameDistanceToCameraMultiplier = 1;
		foreach (KeyValuePair<FlameKey, Transform> pair in spawnedFlameBurstSounds) {
			Transform flameBurstSound = pair.Value;
			FlameBurstSoundHandler flameBurstSoundHandler = flameBurstSound.GetComponent<FlameBurstSoundHandler>();
			// A sound keeps moving while it has been refreshed within 1.33 × the flame delay.
			// Example: a 0.3 delay gives a tolerance of 0.399.
			if (timestamp - flameBurstSoundHandler.refreshTime <= flameDelayTolerance) {
				// Linear interpolation for the sound

				Vector2 interpolationMovement = (flameBurstSoundHandler.direction / flameDelaySeconds) * Time.deltaTime;

				Vector3 position = flameBurstSound.position;
				position.x += interpolationMovement.x;
				position.z += interpolationMovement.y;
				flameBurstSound.position = position;
			} else if (flameBurstSoundHandler.multiplier > 0) {
				// Scale down on dissapear
				float newMultiplier = flameBurstSoundHandler.multiplier;
				// Fades the volume from 1 to 0 over 0.15 seconds.
				newMultiplier -= (Time.deltaTime / 0.15f);
				newMultiplier = Math.Max(newMultiplier, 0);
				flameBurstSound.gameObject.GetComponent<AudioSource>().volume = newMultiplier;
				flameBurstSoundHandler.multiplier = newMultiplier;
			} else {
				// Removal is deferred because the dictionary cannot be changed while it is being
				// enumerated.
				keysToRemove.Add(pair.Key);
			}

			// Check closest flame for shaking effect
			float distanceToCamera = (flameBurstSound.position - mainCamera.parent.position).magnitude;
			if (distanceToCamera < minFlameDistanceToCamera) {
				minFlameDistanceToCamera = distanceToCamera;
				minFlameDistanceToCameraMultiplier = flameBurstSoundHandler.multiplier;
			}
		}

		// Shake camera on nearby explosion
		if (minFlameDistanceToCamera < 5) {
			// Example: the nearest sound is 2 units away at multiplier 1, giving 3. The same sound
			// at multiplier 0.5 gives 1.5. At 5 units or more there is no shake.
			cameraShakeMultiplier = (5 - minFlameDistanceToCamera) * minFlameDistanceToCameraMultiplier;
		} else {
			cameraShakeMultiplier = 0;
		}

		// Remove inactive
		foreach (FlameKey keyToRemove in keysToRemove) {
			Transform flameBurstSound = spawnedFlameBurstSounds[keyToRemove];
			releaseFlameBurstSound(flameBurstSound);
			spawnedFlameBurstSounds.Remove(keyToRemove);

			// Dissapear if not other explosions from same origin
			bool referencedByOtherFlames = false;
			// The origin entry is kept while any other arm of the same origin is still active.
			foreach (KeyValuePair<FlameKey, Transform> pair in spawnedFlameBurstSounds) {
				if (pair.Key.originFlameId == keyToRemove.originFlameId) {
					referencedByOtherFlames = true;
				}
			}
			if (!referencedByOtherFlames) {
				// Once removed, a later flame naming this origin is no longer matched, and it is
				// stored as an origin under its own id.
				originFlames.Remove(keyToRemove.originFlameId);
			}
		}

		// Update shake effect
		if (mainCameraTweener != null) {
			// Only runs after ROOM_STATE has created the tweener. The offset is added to the
			// camera position captured at that time.
			mainCamera.localPosition = initialCameraPosition + (cameraShakePosition * cameraShakeMultiplier);
		}
	}

	private void dispose() {
		// Active sounds go back to the pool, the shake tween is killed and Update is disabled.
		foreach (KeyValuePair<FlameKey, Transform> pair in spawnedFlameBurstSounds) {
			Transform flameBurstSound = pair.Value;
			releaseFlameBurstSound(flameBurstSound);
		}
		spawnedFlameBurstSounds.Clear();
		originFlames.Clear();
		keysToRemove.Clear();

		if (mainCameraTweener != null) {
			mainCameraTweener.Kill();
			mainCameraTweener = null;
		}

		roomUsersModel = null;
		enabled = false;
	}

	private void handleConnectionDropped(Constants.DisconnectReason reason) {
		dispose();
	}

	private void handleServerCommand(Constants.ServerCommandType type, object data) {
		switch (type) {
			case Constants.ServerCommandType.METADATA:
				MetadataModel metadataModel = (MetadataModel) data;
				flameDelaySeconds = metadataModel.flameDelaySeconds;
				// Sets the refresh window that Update checks; see the example there.
				flameDelayTolerance = flameDelaySeconds * 1.33f;
				break;
			case Constants.ServerCommandType.USER_QUIT:
				int id = (int) data;
				if (roomUsersModel == null) break;
				if (id == roomUsersModel.currentUserModel.id) {
					dispose();
				}
				break;
			case Constants.ServerCommandType.ROOM_USERS:
				roomUsersModel = (RoomUsersModel) data;
				break;
			case Constants.ServerCommandType.ROOM_STATE:
				// Captures the base position before the shake starts. The tween is a 10-second
				// shake (strength 0.0425, vibrato 500, randomness 90, no fade) looping forever. It
				// only writes cameraShakePosition, and Update scales it by proximity.
				initialCameraPosition = mainCamera.localPosition;
				cameraShakePosition = Vector3.zero;
				mainCameraTweener = DOTween.Shake(
					() => cameraShakePosition,
					x => cameraShakePosition = x,
					10,
					0.0425f,
					500,
					90,
					false,
					false
				).SetLoops(-1);
				enabled = true;
				break;
			case Constants.ServerCommandType.OBJECT_SPAWN:
				BaseModel baseModel = (BaseModel) data;
				if (baseModel.type == Constants.ModelType.FLAME) {
					FlameModel newFlame = (FlameModel) baseModel;
					if (originFlames.ContainsKey(newFlame.originFlameId)) {
						// Play explosion sound, taking direction into account for smooth movements
						FlameModel originFlame = originFlames[newFlame.originFlameId];
						// Example: origin at (i 3, j 3) and new flame at (i 3, j 5) give (2, 0).
						// Utils.getDirection turns this into a direction enum, so every flame
						// along one arm shares a key.
						Vector2 direction = new Vector2(newFlame.j - originFlame.j, newFlame.i - originFlame.i);
						Constants.Direction directionEnum = Utils.getDirection(direction);
						FlameKey flameKey = new FlameKey(originFlame.id, directionEnum);

						Transform instantiatedFlameBurstSound;
						FlameBurstSoundHandler flameBurstSoundHandler;
						if (!spawnedFlameBurstSounds.ContainsKey(flameKey)) {
							// Instantiate explosion origin sound transform and add a sound for each direction
							Vector3 position = new Vector3(originFlame.j + 0.5f, 0.5f, originFlame.i + 0.5f);
							instantiatedFlameBurstSound = getFlameBurstSound(position);

							flameBurstSoundHandler = instantiatedFlameBurstSound.GetComponent<FlameBurstSoundHandler>();
							flameBurstSoundHandler.direction = direction;
							flameBurstSoundHandler.refreshTime = Utils.getTimestamp();
							flameBurstSoundHandler.multiplier = 1;

							spawnedFlameBurstSounds.Add(flameKey, instantiatedFlameBurstSound);
						} else {
							// Update direction's transform timestamp
							instantiatedFlameBurstSound = spawnedFlameBurstSounds[flameKey];
							flameBurstSoundHandler = instantiatedFlameBurstSound.GetComponent<FlameBurstSoundHandler>();
							// Only the timestamp is refreshed. The position keeps following the
							// interpolation.
							flameBurstSoundHandler.refreshTime = Utils.getTimestamp();
						}
					} else {
						originFlames.Add(newFlame.id, newFlame);
					}
				}
				break;
		}
	}

	private Transform getFlameBurstSound(Vector3 position) {
		Transform instantiatedFlameBurstSound;
		if (cachedFlameBurstSounds.Count > 0) {
			// Get earliest cached
			instantiatedFlameBurstSound = cachedFlameBurstSounds[0];
			cachedFlameBurstSounds.RemoveAt(0);

			// Activate
			instantiatedFlameBurstSound.position = position;
			instantiatedFlameBurstSound.gameObject.SetActive(true);
			// Volume is reset because a released sound has faded to 0.
			instantiatedFlameBurstSound.gameObject.GetComponent<AudioSource>().volume = 1;
		} else {
			// Instantiate a new one if no cache is valid
			instantiatedFlameBurstSound = Instantiate(flameBurstSoundOrigin, position, Quaternion.identity, transform);
		}
		return instantiatedFlameBurstSound;
	}

	private void releaseFlameBurstSound(Transform flameBurstSound) {
		// Deactivate and add to cache
		flameBurstSound.gameObject.SetActive(false);
		cachedFlameBurstSounds.Add(flameBurstSound);
	}

	private struct FlameKey {
		public int originFlameId { get; set; }
		public Constants.Direction direction { get; set; }

		public FlameKey(int originFlameId, Constants.Direction direction) {
			this.originFlameId = originFlameId;
			this.direction = direction;
		}

		// Equals and GetHashCode to be used as a dictionary key
		public override int GetHashCode() {
			// XOR hash: equal keys always hash alike, and Equals settles any collisions.
			return originFlameId.GetHashCode() ^ direction.GetHashCode();
		}

		public override bool Equals(object obj) {
			if (obj is FlameKey) {
				FlameKey objToCompare = (FlameKey) obj;
				return originFlameId == objToCompare.originFlameId && direction == objToCompare.direction;
			}
			return false;
		}
	}
}
