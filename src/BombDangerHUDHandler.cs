/*
 * Warns the local player about bombs whose blast could reach them. On each bomb spawn it records a
 * BombDangerModel and takes flame length from the owner's FLAME powerups. It then walks each
 * direction through modelsByCoordinate to find how far each arm reaches. Later spawns, destroys
 * and FLAME count changes rewalk the arms they can affect. A flame that would hit another tracked
 * bomb links that bomb to it through previous, forming chains. Update tracks the player's tile
 * and, after any change, shows or removes billboards for bombs whose arms pass within range,
 * chains included. Each bomb is dropped one second after it is destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BombDangerHUDHandler : MonoBehaviour {

	/// <summary>
	/// Detection radius in tiles around the player. Each check scales it by the player's
	/// speedMultiplier.
	/// </summary>
	private static float PLAYER_DANGER_DETECT_RANGE = 2f;
	/// <summary>
	/// Seconds that a bomb's entry and billboard survive after its OBJECT_DESTROY.
	/// </summary>
	private static float BOMB_DANGER_GO_AWAY_DELAY = 1f;
	/// <summary>
	/// In seconds per tile, used to estimate when a flame reaches another bomb.
	/// </summary>
	private static float FLAME_DELAY = 0.07f; // single flame speed

	public Transform bombDangerBillboardOrigin;

	/// <summary>
	/// Tracked bombs keyed by bomb model id. An entry lives from OBJECT_SPAWN until
	/// BOMB_DANGER_GO_AWAY_DELAY after its OBJECT_DESTROY.
	/// </summary>
	private Dictionary<int, BombDangerModel> bombDangerModels;
	/// <summary>
	/// Expired entries are collected here and removed after the enumeration, because a Dictionary
	/// cannot change while it is being enumerated.
	/// </summary>
	private List<BombDangerModel> bombDangerModelsToRemove;

	private RoomUsersModel roomUsersModel;
	private RoomStateModel roomStateModel;

	/// <summary>
	/// The player's last seen tile, with i as row and j as column. int.MaxValue means no tile yet,
	/// so the first Update with a live player always triggers an evaluation.
	/// </summary>
	private GameObjectKey currentPlayerCoordinate;

	/// <summary>
	/// Reusable key for the direction walks, refilled for each sampled tile.
	/// </summary>
	private GameObjectKey sampleCoordinate;

	/// <summary>
	/// Set when the player changes tile or any reach is recomputed; Update clears it after one
	/// evaluation pass.
	/// </summary>
	private bool shouldEvaluateBillboards;

	private void Awake() {
		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
		AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
		bombDangerModels = new Dictionary<int, BombDangerModel>();
		bombDangerModelsToRemove = new List<BombDangerModel>();
		currentPlayerCoordinate = new GameObjectKey(int.MaxValue, int.MaxValue);
		sampleCoordinate = new GameObjectKey();
		// Update stays off until ROOM_STATE supplies roomStateModel, which it dereferences.
		this.enabled = false;
	}

	private void Update() {
		float currentTime = Utils.getTimestamp();
		// A missing or destroyed player keeps the last recorded tile, so nothing is re-evaluated
		// until a live player moves.
		if (roomStateModel.currentPlayerModel != null && !roomStateModel.currentPlayerModel.destroyed) {
			if (roomStateModel.currentPlayerModel.i != currentPlayerCoordinate.i || roomStateModel.currentPlayerModel.j != currentPlayerCoordinate.j) {
				currentPlayerCoordinate.i = roomStateModel.currentPlayerModel.i;
				currentPlayerCoordinate.j = roomStateModel.currentPlayerModel.j;
				shouldEvaluateBillboards = true;
			}
		}

		foreach (KeyValuePair<int, BombDangerModel> entry in bombDangerModels) {
			// destroyTime is float.MaxValue until OBJECT_DESTROY, so live bombs never expire. A
			// bomb destroyed at t = 20.0 is dropped on the first frame at or after 21.0.
			if (currentTime - BOMB_DANGER_GO_AWAY_DELAY >= entry.Value.destroyTime) {
				bombDangerModelsToRemove.Add(entry.Value);
			}
		}
		// Removing an entry also destroys its billboard. Models that still point to it through
		// previous keep that reference.
		foreach (BombDangerModel bombDangerModel in bombDangerModelsToRemove) {
			bombDangerModels.Remove(bombDangerModel.bombModel.id);
			disposeBombDangerBillboard(bombDangerModel);
		}
		bombDangerModelsToRemove.Clear();

		if (shouldEvaluateBillboards) {
			foreach (KeyValuePair<int, BombDangerModel> entry in bombDangerModels) {
				BombDangerModel bombDangerModel = entry.Value;
				// A bomb with no billboard gets one once an arm comes within range, along with one
				// for each model down its previous chain. createBombDangerBillboard skips models
				// that are already shown or no longer tracked.
				if (bombDangerModel.bombBillboard == null) {
					if (calculateIfBombWithinPlayerReach(bombDangerModel)) {
						// create also second and third billboards if they exist
						for (BombDangerModel currentModel = bombDangerModel; currentModel != null; currentModel = currentModel.previous) {
							createBombDangerBillboard(currentModel);
						}
					}
				} else {
					if (!calculateIfBombWithinPlayerReach(bombDangerModel)) { // destroy bomb billboard if not within reach anymore
						// A model that is out of range is kept while another tracked bomb still
						// names it as previous, because that bomb's chain still shows it.
						bool shouldStayAlive = false;
						// store second and third bombs alive if some bomb still thinks that it is their previous model
						foreach (KeyValuePair<int, BombDangerModel> otherEntry in bombDangerModels) {
							BombDangerModel otherBombDangerModel = otherEntry.Value;
							if (otherBombDangerModel == bombDangerModel) {
								continue;
							}
							if (otherBombDangerModel.previous == bombDangerModel) {
								shouldStayAlive = true;
								break;
							}
						}
						if (!shouldStayAlive) {
							// destroy first, second and third bomb billboards and each chained billboard from dictionary if they exist
							for (BombDangerModel currentModel = bombDangerModel; currentModel != null; currentModel = currentModel.previous) {
								disposeBombDangerBillboard(currentModel);
							}
						}
					}
				}
			}

			shouldEvaluateBillboards = false;
		}
	}

	/// <summary>
	/// Does nothing for a model no longer in bombDangerModels or one already shown, so walking
	/// overlapping chains never doubles a billboard.
	/// </summary>
	private void createBombDangerBillboard(BombDangerModel bombDangerModel) {
		if (bombDangerModels.ContainsKey(bombDangerModel.bombModel.id) && bombDangerModel.bombBillboard == null) { // don't create second time
			Transform bombDangerBillboard = Instantiate(bombDangerBillboardOrigin, this.transform);

			RectTransform bombDangerBillboardRect = bombDangerBillboard.GetComponent<RectTransform>();
			// Anchors of 1.5 start the billboard outside the container's rect.
			bombDangerBillboardRect.anchorMin = bombDangerBillboardRect.anchorMax = new Vector2(1.5f, 1.5f);

			BombDangerBillboardHandler bombDangerBillboardHandler = bombDangerBillboard.GetComponent<BombDangerBillboardHandler>();
			bombDangerBillboardHandler.modelTransform = bombDangerModel.bombTransform;

			bombDangerBillboard.gameObject.SetActive(true);
			bombDangerModel.bombBillboard = bombDangerBillboard;
		}
	}

	/// <summary>
	/// Does nothing when there is no billboard. It clears the reference so that a later evaluation
	/// can create a new one.
	/// </summary>
	private void disposeBombDangerBillboard(BombDangerModel bombDangerModel) {
		if (bombDangerModel.bombBillboard != null) {
			Destroy(bombDangerModel.bombBillboard.gameObject);
			bombDangerModel.bombBillboard = null;
		}
	}

	/// <summary>
	/// Tests whether the segment of each blast arm, with coordinates relative to the player,
	/// meets the detection circle. This solves |start + t(end - start)|² = r² for t in (0,1). For
	/// example, a bomb 3 tiles left with rightReach 3 and r = 2 gives roots inside (0,1), so the
	/// result is true.
	/// </summary>
	private bool calculateIfBombWithinPlayerReach(BombDangerModel bombDangerModel) {
		// Column j is x and row i is y; up adds to i, the same as in calculateBombReach.
		double playerXCoordinate = currentPlayerCoordinate.j;
		double playerYCoordinate = currentPlayerCoordinate.i;
		for (int i = 0; i <= 1; i++) {
			double xStart, yStart, xEnd, yEnd;
			switch (i) {
				case 0:
					// An axis with zero length on both sides would make a = 0 and divide by zero
					// below, so it is skipped. A bomb blocked on all four sides is therefore never
					// reported.
					if (bombDangerModel.leftReach == 0 && bombDangerModel.rightReach == 0) continue;
					xStart = bombDangerModel.bombModel.j - bombDangerModel.leftReach;
					xEnd = bombDangerModel.bombModel.j + bombDangerModel.rightReach;
					yStart = yEnd = bombDangerModel.bombModel.i;
					break;
				case 1:
					if (bombDangerModel.upReach == 0 && bombDangerModel.downReach == 0) continue;
					xStart = xEnd = bombDangerModel.bombModel.j;
					yStart = bombDangerModel.bombModel.i + bombDangerModel.upReach;
					yEnd = bombDangerModel.bombModel.i - bombDangerModel.downReach;
					break;
				default:
					continue;
			}
			
			// For example, a speedMultiplier of 1.5 widens the 2-tile range to 3 tiles.
			double scaledPlayerDangerDetectRange = PLAYER_DANGER_DETECT_RANGE;
			if (roomStateModel.currentPlayerModel != null && !roomStateModel.currentPlayerModel.destroyed) {
				scaledPlayerDangerDetectRange *= roomStateModel.currentPlayerModel.speedMultiplier; // to scale up flame billboard for fast players
			}

			xStart -= playerXCoordinate;
			yStart -= playerYCoordinate;
			xEnd -= playerXCoordinate;
			yEnd -= playerYCoordinate;
			
			double a = Math.Pow(xEnd - xStart, 2) + Math.Pow(yEnd - yStart, 2);
			double b = 2 * (xStart * (xEnd - xStart) + yStart * (yEnd - yStart));
			double c = Math.Pow(xStart, 2) + Math.Pow(yStart, 2) - Math.Pow(scaledPlayerDangerDetectRange, 2);

			double discriminant = Math.Pow(b, 2) - 4d * a * c;
			// No real roots means the line misses the circle. A zero discriminant, a tangent
			// touch, also counts as a miss.
			if (discriminant <= 0d) continue;

			double sqrtDiscriminant = Math.Sqrt(discriminant);
			// With a > 0, which holds because zero-length axes were skipped, te1 is the larger
			// root.
			double te1 = (-b + sqrtDiscriminant) / (2d * a);
			double te2 = (-b - sqrtDiscriminant) / (2d * a);
			// The segment reaches the circle when the roots' interval overlaps (0,1): a crossing
			// inside the segment, or a segment that lies wholly inside the circle (te2 <= 0 and
			// te1 >= 1).
			if ((0 < te1 && te1 < 1) || (0 < te2 && te2 < 1) || (te2 <= 0 && te1 >= 1)) return true;
		}
		return false;
	}

	/// <summary>
	/// Flame length is the owner's FLAME powerup count plus 2, so one powerup gives 3 tiles. The
	/// owner must still be in roomStateModel.models.
	/// </summary>
	private void calculateFlameReach(BombDangerModel bombDangerModel) {
		PlayerModel playerModel = (PlayerModel) roomStateModel.models[bombDangerModel.bombModel.ownerPlayerId];
		bombDangerModel.flameReach = playerModel.powerups[Constants.PowerupType.FLAME] + 2;
	}

	/// <summary>
	/// Rewalks all four arms, and every call raises shouldEvaluateBillboards.
	/// </summary>
	private void calculateBombReach(BombDangerModel bombDangerModel) {
		calculateBombReach(bombDangerModel, Constants.Direction.UP);
		calculateBombReach(bombDangerModel, Constants.Direction.DOWN);
		calculateBombReach(bombDangerModel, Constants.Direction.LEFT);
		calculateBombReach(bombDangerModel, Constants.Direction.RIGHT);
	}

	private void calculateBombReach(BombDangerModel bombDangerModel, Constants.Direction direction) {
		// Each arm resets to 0 and walks outward up to flameReach tiles. Status 0 ends the walk
		// without counting that tile, 1 counts it and stops, and 2 counts it and goes on. With
		// flameReach 3, bare floor followed by a brick on floor gives a reach of 2.
		switch (direction) {
			case Constants.Direction.UP:
				bombDangerModel.upReach = 0;
				for (int i = 1; i <= bombDangerModel.flameReach; i++) {
					sampleCoordinate.i = bombDangerModel.bombModel.i + i;
					sampleCoordinate.j = bombDangerModel.bombModel.j;
					int coordinateStatus = checkCoordinateStatus(sampleCoordinate, bombDangerModel);
					if (coordinateStatus == 0) break; // brick or invalid tile - stop
					bombDangerModel.upReach = i;
					if (coordinateStatus == 1) break; // some object - stop, but add scale
				}
				break;
			case Constants.Direction.DOWN:
				bombDangerModel.downReach = 0;
				for (int i = 1; i <= bombDangerModel.flameReach; i++) {
					// Down decreases i, mirroring up.
					sampleCoordinate.i = bombDangerModel.bombModel.i - i;
					sampleCoordinate.j = bombDangerModel.bombModel.j;
					int coordinateStatus = checkCoordinateStatus(sampleCoordinate, bombDangerModel);
					if (coordinateStatus == 0) break; // brick or invalid tile - stop
					bombDangerModel.downReach = i;
					if (coordinateStatus == 1) break; // some object - stop, but add scale
				}
				break;
			case Constants.Direction.LEFT:
				bombDangerModel.leftReach = 0;
				for (int i = 1; i <= bombDangerModel.flameReach; i++) {
					sampleCoordinate.i = bombDangerModel.bombModel.i;
					sampleCoordinate.j = bombDangerModel.bombModel.j - i;
					int coordinateStatus = checkCoordinateStatus(sampleCoordinate, bombDangerModel);
					if (coordinateStatus == 0) break; // brick or invalid tile - stop
					bombDangerModel.leftReach = i;
					if (coordinateStatus == 1) break; // some object - stop, but add scale
				}
				break;
			case Constants.Direction.RIGHT:
				bombDangerModel.rightReach = 0;
				for (int i = 1; i <= bombDangerModel.flameReach; i++) {
					sampleCoordinate.i = bombDangerModel.bombModel.i;
					sampleCoordinate.j = bombDangerModel.bombModel.j + i;
					int coordinateStatus = checkCoordinateStatus(sampleCoordinate, bombDangerModel);
					if (coordinateStatus == 0) break; // brick or invalid tile - stop
					bombDangerModel.rightReach = i;
					if (coordinateStatus == 1) break; // some object - stop, but add scale
				}
				break;
			default:
				break;
		}
		shouldEvaluateBillboards = true;
	}

	/// <summary>
	/// Returns 0 when the tile is missing or has no accessible floor tile. Returns 1 when the floor
	/// holds a bomb, brick or powerup, and 2 for bare floor. A tracked bomb found here may be
	/// linked into a chain, even when 0 is returned.
	/// </summary>
	private int checkCoordinateStatus(GameObjectKey coordinate, BombDangerModel bombDangerModel) {
		if (roomStateModel.modelsByCoordinate.ContainsKey(coordinate)) {
			List<BaseModel> baseModels = roomStateModel.modelsByCoordinate[coordinate];
			bool hasFloor = false;
			bool shouldSlice = true;
			foreach (BaseModel baseModel in baseModels) {
				if (baseModel.type == Constants.ModelType.TILE && ((TileModel) baseModel).accessible) { // floor tile - continue
					hasFloor = true;
				} else if (isModelSolid(baseModel)) { // some solid content - stop and scale this flame part
					// compute in-chain chaining if there is bomb at this coordinate
					if (baseModel.type == Constants.ModelType.BOMB && bombDangerModels.ContainsKey(baseModel.id)) { // chaining billboards only from bombs
						// The tracked bomb that this flame would hit.
						BombDangerModel innerBombDangerModel = bombDangerModels[baseModel.id];

						float triggerProcessTime = calculateTriggerTime(bombDangerModel, innerBombDangerModel);

						float targetPreviousModelTriggerProcessTime = 0f; // assume that first hit bomb
						if (innerBombDangerModel.previous != null) {
							targetPreviousModelTriggerProcessTime = calculateTriggerTime(innerBombDangerModel.previous, innerBombDangerModel);
						}
						
						// The hit bomb takes this bomb as previous only when this score beats the
						// current previous's score, or beats 0 if it has none. For example, spawns
						// 0.5 s apart at distance 3 give 0.5 - 3 × 0.07 = 0.29, which replaces a
						// previous that scores 0.1.
						if (triggerProcessTime > targetPreviousModelTriggerProcessTime) { // if chaining should occur only at two bombs
							innerBombDangerModel.previous = bombDangerModel; // assigning this model as previous to destroyed
						}
					}
					shouldSlice = false;
				}
			}
			if (!hasFloor) { // empty coordinate - no tile (no powerups are there)
				return 0;
			}
			if (!shouldSlice) {
				return 1;
			}
			return 2;
		}
		// if coordinate is outside objects dictionary - it means that map was cleared, flame is useless anyway - stop and do not scale
		return 0;
	}

	/// <summary>
	/// Returns the spawn-time gap minus the flame's travel time between two bombs that share a row
	/// or column.
	/// </summary>
	private float calculateTriggerTime(BombDangerModel trigger, BombDangerModel target) {
		// compute difference between bomb spawn time
		float timeDifference = target.spawnTime - trigger.spawnTime;
		// compute expected hit time
		float distance;
		// Bombs in the same row are left or right of each other, so the column gap is the
		// distance; otherwise the row gap is used.
		if (trigger.bombModel.i == target.bombModel.i) { // left or right
			distance = Math.Abs(target.bombModel.j - trigger.bombModel.j);
		} else { // up or down
			distance = Math.Abs(target.bombModel.i - trigger.bombModel.i);
		}
		float distanceTravelTime = distance * FLAME_DELAY;
		// if hit bomb earlier than this billboard counting from hit bomb death time (and afterlife time), value will be negative
		return (timeDifference - distanceTravelTime);
	}

	/// <summary>
	/// Bombs, bricks and powerups stop a flame; every other type, tiles included, lets it pass.
	/// </summary>
	private bool isModelSolid(BaseModel baseModel) {
		switch (baseModel.type) {
			case Constants.ModelType.BOMB:
			case Constants.ModelType.BRICK:
			case Constants.ModelType.POWERUP:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Resets tracking: destroys billboards, clears models, restores the tile sentinel and stops
	/// Update. Users and room state are kept.
	/// </summary>
	private void dispose() {
		foreach (Transform transform in this.transform) {
			Destroy(transform.gameObject);
		}
		bombDangerModels.Clear();
		bombDangerModelsToRemove.Clear();
		currentPlayerCoordinate.i = int.MaxValue;
		currentPlayerCoordinate.j = int.MaxValue;
		shouldEvaluateBillboards = false;
		this.enabled = false;
	}

	/// <summary>
	/// Unlike ROOM_END or a quit, a dropped connection also forgets users and room state.
	/// </summary>
	private void handleConnectionDropped(Constants.DisconnectReason reason) {
		dispose();
		roomUsersModel = null;
		roomStateModel = null;
	}

	private void handleServerCommand(Constants.ServerCommandType type, object data) {
		switch (type) {
			case Constants.ServerCommandType.USER_QUIT:
				int leftUserId = (int) data;
				// A quit that arrives before ROOM_USERS is ignored; only the local user's own quit
				// resets tracking.
				if (roomUsersModel == null) break;
				if (leftUserId == roomUsersModel.currentUserModel.id) {
					dispose();
				}
				break;
			case Constants.ServerCommandType.ROOM_USERS:
				roomUsersModel = (RoomUsersModel) data;
				break;
			case Constants.ServerCommandType.ROOM_STATE:
				roomStateModel = (RoomStateModel) data;
				// Enabling Update here starts tracking. Every later command handled here needs
				// roomStateModel.
				this.enabled = true;
				break;
			case Constants.ServerCommandType.ROOM_END:
				dispose();
				break;
			case Constants.ServerCommandType.OBJECT_SPAWN:
				BaseModel spawnedObjectBaseModel = (BaseModel) data;
				if (spawnedObjectBaseModel.type == Constants.ModelType.BOMB) {
					BombModel bombModel = (BombModel) spawnedObjectBaseModel;
					Transform bombTransform = roomStateModel.objects[bombModel.id];
					BombDangerModel bombDangerModel = new BombDangerModel(bombModel, bombTransform);
					calculateFlameReach(bombDangerModel);
					// Reach is computed before the Add, so the new bomb's walks see only bombs
					// already tracked. Add throws on a repeated id.
					calculateBombReach(bombDangerModel);
					bombDangerModels.Add(bombModel.id, bombDangerModel);
				}
				// Any new solid object, the new bomb included, can cut other bombs' arms. An arm
				// is rewalked only when the object sits on its row or column, on that side, within
				// the current reach. For a bomb at j = 5 with leftReach 3 and a brick spawning at
				// j = 3: 5 > 3 and 5 - 3 = 2 ≤ 3, so LEFT is rewalked.
				if (isModelSolid(spawnedObjectBaseModel)) {
					foreach (KeyValuePair<int, BombDangerModel> entry in bombDangerModels) {
						BombDangerModel bombDangerModel = entry.Value;
						if (bombDangerModel.bombModel == spawnedObjectBaseModel) continue; // you don't run into yourself
						if (bombDangerModel.bombModel.i == spawnedObjectBaseModel.i) {
							if (bombDangerModel.bombModel.j > spawnedObjectBaseModel.j && bombDangerModel.bombModel.j - bombDangerModel.leftReach <= spawnedObjectBaseModel.j) calculateBombReach(bombDangerModel, Constants.Direction.LEFT);
							if (bombDangerModel.bombModel.j < spawnedObjectBaseModel.j && bombDangerModel.bombModel.j + bombDangerModel.rightReach >= spawnedObjectBaseModel.j) calculateBombReach(bombDangerModel, Constants.Direction.RIGHT);
						}
						if (bombDangerModel.bombModel.j == spawnedObjectBaseModel.j) {
							if (bombDangerModel.bombModel.i < spawnedObjectBaseModel.i && bombDangerModel.bombModel.i + bombDangerModel.upReach >= spawnedObjectBaseModel.i) calculateBombReach(bombDangerModel, Constants.Direction.UP);
							if (bombDangerModel.bombModel.i > spawnedObjectBaseModel.i && bombDangerModel.bombModel.i - bombDangerModel.downReach <= spawnedObjectBaseModel.i) calculateBombReach(bombDangerModel, Constants.Direction.DOWN);
						}
					}
				}
				break;
			case Constants.ServerCommandType.OBJECT_DESTROY:
				ObjectDestroyModel objectDestroyModel = (ObjectDestroyModel) data;
				BaseModel destroyedObjectBaseModel = objectDestroyModel.objectModel;
				float currentTime = Utils.getTimestamp();
				// Removing a solid object can lengthen an arm, so the test uses the full
				// flameReach rather than the current reach. A bomb at i = 2 with flameReach 3
				// rewalks UP when a brick at i = 4 is destroyed.
				if (isModelSolid(destroyedObjectBaseModel)) {
					foreach (KeyValuePair<int, BombDangerModel> entry in bombDangerModels) {
						BombDangerModel bombDangerModel = entry.Value;
						if (currentTime >= bombDangerModel.destroyTime) continue; // computed flame from bomb - do nothing more
						if (bombDangerModel.bombModel == destroyedObjectBaseModel) continue;
						if (bombDangerModel.bombModel.i == destroyedObjectBaseModel.i) {
							if (bombDangerModel.bombModel.j > destroyedObjectBaseModel.j && bombDangerModel.bombModel.j - bombDangerModel.flameReach <= destroyedObjectBaseModel.j) calculateBombReach(bombDangerModel, Constants.Direction.LEFT);
							if (bombDangerModel.bombModel.j < destroyedObjectBaseModel.j && bombDangerModel.bombModel.j + bombDangerModel.flameReach >= destroyedObjectBaseModel.j) calculateBombReach(bombDangerModel, Constants.Direction.RIGHT);
						}
						if (bombDangerModel.bombModel.j == destroyedObjectBaseModel.j) {
							if (bombDangerModel.bombModel.i < destroyedObjectBaseModel.i && bombDangerModel.bombModel.i + bombDangerModel.flameReach >= destroyedObjectBaseModel.i) calculateBombReach(bombDangerModel, Constants.Direction.UP);
							if (bombDangerModel.bombModel.i > destroyedObjectBaseModel.i && bombDangerModel.bombModel.i - bombDangerModel.flameReach <= destroyedObjectBaseModel.i) calculateBombReach(bombDangerModel, Constants.Direction.DOWN);
						}
					}
				}
				// Marks the bomb as exploded. Later OBJECT_DESTROY rewalks skip it, and Update
				// removes it BOMB_DANGER_GO_AWAY_DELAY later.
				if (destroyedObjectBaseModel.type == Constants.ModelType.BOMB && bombDangerModels.ContainsKey(destroyedObjectBaseModel.id)) {
					BombDangerModel bombDangerModel = bombDangerModels[destroyedObjectBaseModel.id];
					bombDangerModel.destroyTime = currentTime;
				}
				break;
			case Constants.ServerCommandType.POWERUP_COUNT_CHANGE:
				PowerupCountChangeModel powerupCountChangeModel = (PowerupCountChangeModel) data;
				if (powerupCountChangeModel.type == Constants.PowerupType.FLAME) {
					foreach (KeyValuePair<int, BombDangerModel> entry in bombDangerModels) {
						// Rewalks every bomb owned by that player. The models check ensures
						// calculateFlameReach can find the player.
						if (entry.Value.bombModel.ownerPlayerId == powerupCountChangeModel.playerId && roomStateModel.models.ContainsKey(powerupCountChangeModel.playerId)) {
							calculateFlameReach(entry.Value);
							calculateBombReach(entry.Value);
						}
					}
				}
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// Per-bomb state: arm lengths in tiles, the bomb's transform and billboard, and previous, the
	/// bomb whose flame is expected to set this one off.
	/// </summary>
	internal class BombDangerModel {

		internal BombModel bombModel;
		internal Transform bombTransform;
		internal Transform bombBillboard;
		internal BombDangerModel previous;

		internal float spawnTime;
		internal float destroyTime;

		internal int flameReach;
		internal int upReach;
		internal int downReach;
		internal int leftReach;
		internal int rightReach;

		internal BombDangerModel(BombModel bombModel, Transform bombTransform) {
			this.bombModel = bombModel;
			this.bombTransform = bombTransform;
			// spawnTime is the local time of OBJECT_SPAWN. destroyTime stays float.MaxValue until
			// OBJECT_DESTROY.
			this.spawnTime = Utils.getTimestamp();
			this.destroyTime = float.MaxValue;
		}
	}
}
