/*
 * Base view for a board object. initialize stores the models, picks a random shake sampler and
 * calls the subclass start. While the model is alive, Update keeps the grid coordinate current and
 * shakes the object as long as an active tile lies under it. dispose records the time and runs the
 * destroy-type behaviour. Once the model is marked destroyed, Update waits destroyDuration from
 * that time, then calls release, which stops the effects, raises onObjectReleased and clears
 * references. Subclasses supply start, destroy and pick, and may override the other hooks.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using System;

public abstract class GameObjectHandler : MonoBehaviour {
	public BaseModel model;
	public GameObjectKey coordinate;

	protected MetadataModel metadataModel;
	protected RoomStateModel roomStateModel;

	protected float fallTargetY = -100f;
	protected float fallDuration = 30;

	protected Transform shakeTarget;

	protected float destroyDuration;
	private float destroyTimestamp;

	private ShakeTweenSampler shakeTweenSampler;
	private bool isShaking;
	private Vector3 initialLocalPosition;

	private Tweener fallTween;

	public delegate void objectReleased(Transform objectReleased);
	public static event objectReleased onObjectReleased;

	public void initialize(MetadataModel metadataModel, RoomStateModel roomStateModel, List<ShakeTweenSampler> shakeTweenSamplers, BaseModel model) {
		this.metadataModel = metadataModel;
		this.roomStateModel = roomStateModel;
		this.model = model;

		coordinate = new GameObjectKey(model.i, model.j);
		shakeTarget = transform;

		// Get a random shake effect between those defined on the prefab
		shakeTweenSampler = shakeTweenSamplers[UnityEngine.Random.Range(0, shakeTweenSamplers.Count)];

		// Called last, so subclasses see all the fields already set.
		start();
	}

	public void dispose(int interactorPlayerId, Constants.ObjectDestroyType destroyType) {
		destroyTimestamp = Utils.getTimestamp();

		disposeShake();
		// DISAPPEARED releases at once. FELL tweens the object down to y −100 over 30 and waits
		// that long. For DESTROYED and PICKED, the subclass decides destroyDuration.
		switch (destroyType) {
			case Constants.ObjectDestroyType.DISAPPEARED:
				release();
				break;
			case Constants.ObjectDestroyType.FELL:
				fallTween = transform.DOMoveY(fallTargetY, fallDuration);
				destroyDuration = fallDuration;
				fall();
				break;
			case Constants.ObjectDestroyType.DESTROYED:
				destroy();
				break;
			case Constants.ObjectDestroyType.PICKED:
				pick();
				break;
		}
	}

	public virtual void activate() {
		// To be implemented by child classes
	}

	public virtual void damage() {
		// To be implemented by child classes
	}

	public virtual void release() {
		disposeShake();
		disposeFallTween();

		shakeTarget = null;
		shakeTweenSampler = null;
		// Raised before the models are cleared.
		onObjectReleased(transform);

		metadataModel = null;
		roomStateModel = null;
		model = null;
	}

	protected abstract void start();

	protected abstract void destroy();

	protected abstract void pick();

	protected virtual void fall() {
		// To be implemented by child classes
	}

	protected virtual void startShake() {
		// To be implemented by child classes
	}

	protected virtual void Update() {
		// Server can destroy immediately (pick/timeout), so it does not send an intermediate destroy action
		// The client still needs to see them destroyed
		if (model.destroyed) {
			float timestamp = Utils.getTimestamp();
			// Example: destroyed at 100 with a duration of 30, it is released on the first frame
			// whose timestamp is 130 or later.
			if (timestamp - destroyDuration >= destroyTimestamp) {
				release();
			}
		} else {
			coordinate.i = model.i;
			coordinate.j = model.j;

			// Shake sequence
			bool activeTile = false;
			// The lookup works because GameObjectKey compares by value.
			if(roomStateModel.modelsByCoordinate.ContainsKey(coordinate)) {
				List<BaseModel> modelsByCoordinate = roomStateModel.modelsByCoordinate[coordinate];
				foreach (BaseModel model in modelsByCoordinate) {
					if (model.type == Constants.ModelType.TILE) {
						TileModel tileModel = (TileModel) model;
						if (!tileModel.inactive) {
							activeTile = true;
							break;
						}
					}
				}
			}

			if (activeTile) {
				// After the room has ended, a running shake continues but no new one starts.
				if (!roomStateModel.ended || isShaking) {
					if (!isShaking) {
						startShake();
						// The base position is captured after startShake, so a subclass can first
						// change shakeTarget.
						initialLocalPosition = shakeTarget.localPosition;
						isShaking = true;
					}
					shakeTarget.localPosition = initialLocalPosition + shakeTweenSampler.shakePosition;
				}
			} else {
				disposeShake();
			}
		}
	}

	private void disposeShake() {
		if (isShaking) {
			// Puts the object back at its pre-shake position.
			shakeTarget.localPosition = initialLocalPosition;
			isShaking = false;
		}
	}

	private void disposeFallTween() {
		if (fallTween != null) {
			fallTween.Kill();
			fallTween = null;
		}
	}
}

public struct GameObjectKey {
	public int i { get; set; }
	public int j { get; set; }

	public GameObjectKey(int i, int j) {
		this.i = i;
		this.j = j;
	}

	// Equals and GetHashCode to be used as a dictionary key
	public override int GetHashCode() {
		// (i, j) and (j, i) share a hash; Equals tells them apart.
		return i.GetHashCode() ^ j.GetHashCode();
	}

	public override bool Equals(object obj) {
		if (obj is GameObjectKey) {
			GameObjectKey objToCompare = (GameObjectKey) obj;
			return i == objToCompare.i && j == objToCompare.j;
		}
		return false;
	}
}
