/*
 * Runs a client-side tutorial driven by server commands. It subscribes to decoded commands and
 * connection drops in Awake and records spawned objects by id. It moves through the MOVE, BOMB,
 * FOE and GHOST stages by watching spawns, destroys, ghost and revive interactions, and the local
 * player's row. All presentation is left to listeners of its static events, which toggle panels,
 * hints, highlights, tile marks, pointers and a movement guide line. Update handles the timed
 * steps, and dispose resets everything when the connection drops or the local user quits.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class TutorialGameModeHandler : MonoBehaviour
{
	public delegate void tutorialToggle(Constants.TutorialType tutorialType, bool visible);

	public delegate void tutorialComplete(Constants.TutorialType tutorialType, int attempts, float averageTime);

	public delegate void moveTutorialLineUpdate(Vector3[] linePositions);

	public delegate void markTutorialTileToggle(BaseModel baseModel, bool visible);

	public delegate void pointTutorialObjectToggle(BaseModel baseModel, bool visible);

	public delegate void highlightTutorialObjectToggle(Constants.TutorialType tutorialType, BaseModel baseModel, bool visible);

	public delegate void tutorialHintToggle(Constants.TutorialType tutorialType, bool visible);

	public delegate void tutorialIntroToggle(bool visible);

	public delegate void tutorialEndingToggle(bool visible);

	/// <summary>
	/// Latest ROOM_STATE data, and Update does nothing until it shows tutorial mode with a live
	/// local player. The spawn, destroy, ghost, revive and room-end handlers read its gameMode, so
	/// they expect ROOM_STATE to have arrived first.
	/// </summary>
	private RoomStateModel roomStateModel;

	/// <summary>
	/// Live objects by id, added on spawn and removed on destroy while in tutorial mode.
	/// Dictionary.Add throws if the same id spawns twice.
	/// </summary>
	private Dictionary<int, BaseModel> spawnedObjects;

	/// <summary>
	/// Tiles the player is asked to stand on; in the BOMB stage, standing on one opens the BOMB
	/// panel.
	/// </summary>
	private List<BaseModel> markedObjects;

	private List<BaseModel> pointedObjects;

	/// <summary>
	/// One list per guide-line row (rows 15 to 21), holding the j columns of accessible inactive
	/// tiles in the order the guide line visits them.
	/// </summary>
	private Dictionary<int, List<int>> tutorialTileCoordinates;

	private Constants.TutorialType tutorialType;

	private List<Constants.TutorialType> completedTutorialTypes;

	/// <summary>
	/// Counts how many times each stage was started, so a restart after death counts as another
	/// attempt.
	/// </summary>
	private Dictionary<Constants.TutorialType, int> completedTutorialTypesAttempts;

	private Dictionary<Constants.TutorialType, float> completedTutorialTypesAverageTimes;

	private Constants.TutorialType highlightTutorialType;

	private BaseModel highlightModel;

	private RoomUsersModel roomUsersModel;

	private bool roomHasStarted;

	private bool roomHasEnded;

	/// <summary>
	/// Each pending-time field holds float.MaxValue while idle, so checks such as timestamp - 3f
	/// &gt;= field stay false until a real timestamp is stored.
	/// </summary>
	private float roomStartTimestamp;

	private float roomEndTimestamp;

	private float foeSpawnTimestamp;

	private float tutorialCompleteTimestamp;

	private float currentTutorialTypeTimestamp;

	private float highlightTutorialTimestamp;

	private float moveHintTimestamp;

	/// <summary>
	/// Total Time.deltaTime during which the local player had a direction, before MOVE completes.
	/// Reaching 1 swaps the MOVE panel for its hint.
	/// </summary>
	private float moveHintTotalTime;

	/// <summary>
	/// tutorialWidth / 2 uses integer division, giving column 2, the middle column.
	/// </summary>
	private static int tutorialWidth = 5;

	/// <summary>
	/// Row (i) bounds used below. The guide line spans rows 15 to 21 and bricks in row 33 mark the
	/// tile below them. The flame checks look at rows 34 and 35, and local respawns at row 55 or
	/// beyond get no MOVE hint.
	/// </summary>
	private static int moveTutorialStartI = 15;

	private static int moveTutorialEndI = 22;

	private static int bombTutorialStartI = 33;

	private static int bombTutorialEndI = 36;

	private static int foeTutorialStartI = 55;

	public static event tutorialToggle onTutorialToggle;

	public static event tutorialComplete onTutorialComplete;

	public static event moveTutorialLineUpdate onMoveTutorialLineUpdate;

	public static event markTutorialTileToggle onMarkTutorialTileToggle;

	public static event pointTutorialObjectToggle onPointTutorialObjectToggle;

	public static event highlightTutorialObjectToggle onHighlightTutorialObjectToggle;

	public static event tutorialHintToggle onTutorialHintToggle;

	public static event tutorialIntroToggle onTutorialIntroToggle;

	public static event tutorialEndingToggle onTutorialEndingToggle;

	private void Awake()
	{
		ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
		AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
		spawnedObjects = new Dictionary<int, BaseModel>();
		markedObjects = new List<BaseModel>();
		pointedObjects = new List<BaseModel>();
		completedTutorialTypes = new List<Constants.TutorialType>();
		completedTutorialTypesAttempts = new Dictionary<Constants.TutorialType, int>();
		completedTutorialTypesAverageTimes = new Dictionary<Constants.TutorialType, float>();
		// Every TutorialType gets an entry up front, so later indexing by any stage never misses.
		foreach (Constants.TutorialType value in System.Enum.GetValues(typeof(Constants.TutorialType)))
		{
			completedTutorialTypesAttempts.Add(value, 0);
			completedTutorialTypesAverageTimes.Add(value, 0f);
		}
		tutorialTileCoordinates = new Dictionary<int, List<int>>();
		for (int i = moveTutorialStartI; i < moveTutorialEndI; i++)
		{
			tutorialTileCoordinates.Add(i, new List<int>());
		}
		tutorialType = Constants.TutorialType.NONE;
		highlightTutorialType = Constants.TutorialType.NONE;
		roomStartTimestamp = float.MaxValue;
		roomEndTimestamp = float.MaxValue;
		foeSpawnTimestamp = float.MaxValue;
		tutorialCompleteTimestamp = float.MaxValue;
		highlightTutorialTimestamp = float.MaxValue;
		moveHintTimestamp = float.MaxValue;
	}

	/// <summary>
	/// The average is updated before the stage timestamp is reset, so a restart folds the time
	/// since the previous stage start of any type into this stage's average. The attempt count
	/// rises afterwards, so the first start computes nothing.
	/// </summary>
	private void startTutorialType(Constants.TutorialType tutorialType)
	{
		this.tutorialType = tutorialType;
		TutorialGameModeHandler.onTutorialToggle(tutorialType, true);
		calculateCurrentTutorialTypeAverageTime(tutorialType);
		currentTutorialTypeTimestamp = Utils.getTimestamp();
		completedTutorialTypesAttempts[tutorialType]++;
		Debug.Log("tutorial started type=" + tutorialType + "; attempt=" + completedTutorialTypesAttempts[tutorialType] + "; time=" + completedTutorialTypesAverageTimes[tutorialType]);
	}

	private void stopTutorialType()
	{
		Debug.Log("tutorial stopped type=" + tutorialType);
		TutorialGameModeHandler.onTutorialToggle(tutorialType, false);
		tutorialType = Constants.TutorialType.NONE;
	}

	/// <summary>
	/// Folds the final attempt's time into the average, then reports it. It clears tutorialType
	/// without raising a false onTutorialToggle.
	/// </summary>
	private void completeTutorialType(Constants.TutorialType tutorialType)
	{
		completedTutorialTypes.Add(tutorialType);
		calculateCurrentTutorialTypeAverageTime(tutorialType);
		TutorialGameModeHandler.onTutorialComplete(tutorialType, completedTutorialTypesAttempts[tutorialType], completedTutorialTypesAverageTimes[tutorialType]);
		this.tutorialType = Constants.TutorialType.NONE;
	}

	/// <summary>
	/// Replaces any current highlight without raising a false toggle for the old one. Update clears
	/// an expiring highlight 3 after its timestamp.
	/// </summary>
	private void highlightTutorialObject(Constants.TutorialType tutorialType, BaseModel baseModel, bool expireable = true)
	{
		highlightTutorialType = tutorialType;
		highlightModel = baseModel;
		// A highlight that does not expire must not keep the expiry of the one it replaces.
		highlightTutorialTimestamp = float.MaxValue;
		if (expireable)
		{
			highlightTutorialTimestamp = Utils.getTimestamp();
		}
		TutorialGameModeHandler.onHighlightTutorialObjectToggle(highlightTutorialType, highlightModel, true);
		Debug.Log("highlighted type=" + highlightTutorialType);
	}

	private void removeHighlightTutorialObject()
	{
		Debug.Log("removed highlighted type=" + highlightTutorialType);
		TutorialGameModeHandler.onHighlightTutorialObjectToggle(highlightTutorialType, highlightModel, false);
		highlightTutorialTimestamp = float.MaxValue;
		highlightTutorialType = Constants.TutorialType.NONE;
		highlightModel = null;
	}

	private void startTutorialHint(Constants.TutorialType tutorialType)
	{
		TutorialGameModeHandler.onTutorialHintToggle(tutorialType, true);
		Debug.Log("start tutorial hint=" + tutorialType);
	}

	private void calculateCurrentTutorialTypeAverageTime(Constants.TutorialType tutorialType)
	{
		int attempts = completedTutorialTypesAttempts[tutorialType];
		if (attempts > 0)
		{
			float timestamp = Utils.getTimestamp();
			float averageTime = completedTutorialTypesAverageTimes[tutorialType];
			// Running mean update: with average 4, attempts 2 and elapsed 10, the new average is 4
			// + (10 - 4) / 2 = 7.
			float newAverageTime = averageTime + (timestamp - currentTutorialTypeTimestamp - averageTime) / attempts;
			completedTutorialTypesAverageTimes[tutorialType] = newAverageTime;
		}
	}

	/// <summary>
	/// Order matters: the ending sequence first, then the intro wait, then stage logic. The expiry
	/// checks at the end run only after the start and before the end.
	/// </summary>
	private void Update()
	{
		if (roomStateModel == null || roomStateModel.gameMode != Constants.GameMode.TUTORIAL || roomStateModel.currentPlayerModel == null || roomStateModel.currentPlayerModel.destroyed)
		{
			return;
		}
		float timestamp = Utils.getTimestamp();
		if (roomHasEnded)
		{
			// 8 after the win the ending opens, and tutorialCompleteTimestamp is reused to close
			// it 6 later. Because of the else-if, both never happen in the same frame.
			if (timestamp - 8f >= roomEndTimestamp)
			{
				TutorialGameModeHandler.onTutorialEndingToggle(true);
				roomEndTimestamp = float.MaxValue;
				tutorialCompleteTimestamp = timestamp;
			}
			else if (timestamp - 6f >= tutorialCompleteTimestamp)
			{
				TutorialGameModeHandler.onTutorialEndingToggle(false);
				tutorialCompleteTimestamp = float.MaxValue;
			}
			return;
		}
		if (!roomHasStarted)
		{
			// 7.5 after the local player's first spawn, the intro closes and the first MOVE
			// attempt starts.
			if (timestamp - 7.5f >= roomStartTimestamp)
			{
				TutorialGameModeHandler.onTutorialIntroToggle(false);
				roomHasStarted = true;
				startTutorialType(Constants.TutorialType.MOVE);
			}
			return;
		}
		if (!completedTutorialTypes.Contains(Constants.TutorialType.MOVE))
		{
			if (roomStateModel.currentPlayerModel.direction != Constants.Direction.NONE)
			{
				moveHintTotalTime += Time.deltaTime;
			}
			// Guarded by tutorialType == MOVE, so the swap to the hint happens once per MOVE
			// attempt.
			if (tutorialType == Constants.TutorialType.MOVE && moveHintTotalTime >= 1f)
			{
				stopTutorialType();
				startTutorialHint(Constants.TutorialType.MOVE);
			}
			// Reaching row 22 completes MOVE, which makes this whole branch false from then on.
			if (roomStateModel.currentPlayerModel.i == moveTutorialEndI)
			{
				completeTutorialType(Constants.TutorialType.MOVE);
				startTutorialHint(Constants.TutorialType.MOVE);
			}
		}
		else if (!completedTutorialTypes.Contains(Constants.TutorialType.BOMB))
		{
			if (tutorialType == Constants.TutorialType.NONE)
			{
				// 2.85 after a foe spawns, every object one row below a non-local player in the
				// same column is marked, pointed at and highlighted. The foe timer is then
				// cleared.
				if (timestamp - 2.85f > foeSpawnTimestamp)
				{
					foreach (KeyValuePair<int, BaseModel> spawnedObject in spawnedObjects)
					{
						if (spawnedObject.Value.type != Constants.ModelType.PLAYER || spawnedObject.Value == roomStateModel.currentPlayerModel)
						{
							continue;
						}
						foreach (KeyValuePair<int, BaseModel> neighbourObject in spawnedObjects)
						{
							if (neighbourObject.Value.i == spawnedObject.Value.i - 1 && neighbourObject.Value.j == spawnedObject.Value.j)
							{
								createMarkedObject(neighbourObject.Value);
								createPointedObject(neighbourObject.Value);
								highlightTutorialObject(Constants.TutorialType.BOMB, neighbourObject.Value);
							}
						}
					}
					foeSpawnTimestamp = float.MaxValue;
				}
				else
				{
					foreach (BaseModel markedObject in markedObjects)
					{
						if (roomStateModel.currentPlayerModel.i == markedObject.i && roomStateModel.currentPlayerModel.j == markedObject.j)
						{
							startTutorialType(Constants.TutorialType.BOMB);
							break;
						}
					}
				}
			}
			else if (tutorialType == Constants.TutorialType.BOMB)
			{
				// Stepping off every marked tile closes the BOMB panel without completing the
				// stage; returning reopens it as a new attempt.
				bool onMarkedObject = false;
				foreach (BaseModel markedObject in markedObjects)
				{
					if (roomStateModel.currentPlayerModel.i == markedObject.i && roomStateModel.currentPlayerModel.j == markedObject.j)
					{
						onMarkedObject = true;
						break;
					}
				}
				if (!onMarkedObject)
				{
					stopTutorialType();
				}
			}
		}
		if (timestamp - 3f >= highlightTutorialTimestamp)
		{
			removeHighlightTutorialObject();
		}
		// Fires 3 after a powerup is destroyed, unless a non-local player spawn cleared the timer
		// first.
		if (timestamp - 3f >= moveHintTimestamp)
		{
			startTutorialHint(Constants.TutorialType.MOVE);
			moveHintTimestamp = float.MaxValue;
		}
	}

	/// <summary>
	/// Returns all state to the values Awake sets up, keeping the collections and event
	/// subscriptions. It raises no events.
	/// </summary>
	private void dispose()
	{
		tutorialType = Constants.TutorialType.NONE;
		markedObjects.Clear();
		pointedObjects.Clear();
		spawnedObjects.Clear();
		foreach (KeyValuePair<int, List<int>> tutorialTileCoordinate in tutorialTileCoordinates)
		{
			tutorialTileCoordinate.Value.Clear();
		}
		completedTutorialTypes.Clear();
		foreach (Constants.TutorialType value in System.Enum.GetValues(typeof(Constants.TutorialType)))
		{
			completedTutorialTypesAttempts[value] = 0;
			completedTutorialTypesAverageTimes[value] = 0f;
		}
		highlightTutorialType = Constants.TutorialType.NONE;
		highlightModel = null;
		roomUsersModel = null;
		roomStateModel = null;
		roomHasStarted = false;
		roomHasEnded = false;
		moveHintTotalTime = 0f;
		roomStartTimestamp = float.MaxValue;
		roomEndTimestamp = float.MaxValue;
		foeSpawnTimestamp = float.MaxValue;
		tutorialCompleteTimestamp = float.MaxValue;
		highlightTutorialTimestamp = float.MaxValue;
		moveHintTimestamp = float.MaxValue;
	}

	private void handleConnectionDropped(Constants.DisconnectReason reason)
	{
		dispose();
	}

	/// <summary>
	/// Stores room users and room state as they arrive and routes the rest by casting data to the
	/// type each command carries. Other command types are ignored.
	/// </summary>
	private void handleServerCommand(Constants.ServerCommandType type, object data)
	{
		switch (type)
		{
		case Constants.ServerCommandType.ROOM_USERS:
			roomUsersModel = (RoomUsersModel)data;
			break;
		case Constants.ServerCommandType.ROOM_STATE:
			roomStateModel = (RoomStateModel)data;
			break;
		case Constants.ServerCommandType.ROOM_END:
		{
			RoomEndModel roomEndModel = (RoomEndModel)data;
			handleRoomEnd(roomEndModel);
			break;
		}
		case Constants.ServerCommandType.USER_QUIT:
		{
			int userId = (int)data;
			// Ignored before ROOM_USERS arrives, and only the local user's quit resets the
			// tutorial.
			if (roomUsersModel == null) break;
			if (userId == roomUsersModel.currentUserModel.id)
			{
				dispose();
			}
			break;
		}
		case Constants.ServerCommandType.OBJECT_SPAWN:
		{
			BaseModel spawnedModel = (BaseModel)data;
			handleObjectSpawn(spawnedModel);
			break;
		}
		case Constants.ServerCommandType.OBJECT_DESTROY:
		{
			ObjectDestroyModel objectDestroyModel = (ObjectDestroyModel)data;
			// Objects not recorded, such as those spawned outside tutorial mode, are ignored here.
			if (spawnedObjects.ContainsKey(objectDestroyModel.objectId))
			{
				BaseModel destroyedModel = spawnedObjects[objectDestroyModel.objectId];
				handleObjectDestroy(destroyedModel, objectDestroyModel);
			}
			break;
		}
		case Constants.ServerCommandType.PLAYER_TURNED_GHOST:
		{
			PlayerTurnedGhostModel playerTurnedGhostModel = (PlayerTurnedGhostModel)data;
			handlePlayerTurnedGhost(playerTurnedGhostModel);
			break;
		}
		case Constants.ServerCommandType.PLAYER_CAME_TO_LIFE:
		{
			PlayerInteractionModel playerInteractionModel = (PlayerInteractionModel)data;
			handlePlayerCameToLife(playerInteractionModel);
			break;
		}
		}
	}

	private void handleObjectSpawn(BaseModel baseModel)
	{
		if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL)
		{
			return;
		}
		spawnedObjects.Add(baseModel.id, baseModel);
		switch (baseModel.type)
		{
		case Constants.ModelType.TILE:
		{
			TileModel tileModel = (TileModel)baseModel;
			// Only accessible inactive tiles in rows 15 to 21 feed the guide line.
			if (tileModel.i >= moveTutorialStartI && tileModel.i < moveTutorialEndI && tileModel.accessible && tileModel.inactive)
			{
				evaluateSpawnedTile(tileModel);
			}
			// The tile at row 16, middle column, gets the expiring MOVE highlight.
			if (tileModel.i == moveTutorialStartI + 1 && tileModel.j == tutorialWidth / 2)
			{
				highlightTutorialObject(Constants.TutorialType.MOVE, tileModel);
			}
			break;
		}
		case Constants.ModelType.BRICK:
			// A brick in row 33 marks, points at and highlights the first recorded tile at row 32
			// in the same column.
			if (baseModel.i == bombTutorialStartI)
			{
				foreach (KeyValuePair<int, BaseModel> spawnedObject in spawnedObjects)
				{
					if (spawnedObject.Value.type == Constants.ModelType.TILE && spawnedObject.Value.i == baseModel.i - 1 && spawnedObject.Value.j == baseModel.j)
					{
						createMarkedObject(spawnedObject.Value);
						createPointedObject(spawnedObject.Value);
						highlightTutorialObject(Constants.TutorialType.BOMB, spawnedObject.Value);
						break;
					}
				}
			}
			break;
		case Constants.ModelType.POWERUP:
			createPointedObject(baseModel);
			break;
		case Constants.ModelType.BOMB:
			// Before BOMB completes, a placed bomb clears the marks and pointers on its own cell
			// and shows the BOMB hint.
			if (!completedTutorialTypes.Contains(Constants.TutorialType.BOMB))
			{
				removeMarkedAndPointedObjects(baseModel);
				startTutorialHint(Constants.TutorialType.BOMB);
			}
			if (tutorialType == Constants.TutorialType.BOMB)
			{
				stopTutorialType();
			}
			break;
		case Constants.ModelType.PLAYER:
			if (roomStateModel.currentPlayerModel == null)
			{
				break;
			}
			if (roomStateModel.currentPlayerModel.id == baseModel.id)
			{
				// The local player's first spawn only starts the intro timer. Respawns before MOVE
				// completes reset the direction time and start a new MOVE attempt; later respawns
				// below row 55 show the MOVE hint.
				if (!roomHasStarted)
				{
					roomStartTimestamp = Utils.getTimestamp();
					TutorialGameModeHandler.onTutorialIntroToggle(true);
					break;
				}
				if (!completedTutorialTypes.Contains(Constants.TutorialType.MOVE))
				{
					moveHintTotalTime = 0f;
					startTutorialType(Constants.TutorialType.MOVE);
				}
				else if (baseModel.i < foeTutorialStartI)
				{
					startTutorialHint(Constants.TutorialType.MOVE);
				}
				break;
			}
			if (((PlayerModel)baseModel).ghost)
			{
				startTutorialType(Constants.TutorialType.GHOST);
				highlightTutorialObject(Constants.TutorialType.GHOST, baseModel, false);
			}
			else
			{
				// Before the bomb step is complete, a foe spawn only highlights the foe and starts
				// the timer after which Update marks the tile below it.
				if (completedTutorialTypes.Contains(Constants.TutorialType.BOMB))
				{
					startTutorialType(Constants.TutorialType.FOE);
					createPointedObject(baseModel);
				}
				highlightTutorialObject(Constants.TutorialType.FOE, baseModel);
				foeSpawnTimestamp = Utils.getTimestamp();
			}
			// Any non-local player spawn cancels a pending delayed MOVE hint.
			moveHintTimestamp = float.MaxValue;
			break;
		}
	}

	private void handleObjectDestroy(BaseModel baseModel, ObjectDestroyModel objectDestroyModel)
	{
		if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL)
		{
			return;
		}
		spawnedObjects.Remove(baseModel.id);
		switch (baseModel.type)
		{
		case Constants.ModelType.TILE:
		{
			TileModel tileModel = (TileModel)baseModel;
			if (tileModel.i >= moveTutorialStartI && tileModel.i < moveTutorialEndI && tileModel.accessible && tileModel.inactive)
			{
				tutorialTileCoordinates[tileModel.i].Remove(tileModel.j);
				evaluateTutorialLine();
			}
			else if (tileModel.i == bombTutorialStartI - 1 && tileModel.j == tutorialWidth / 2)
			{
				// The tile at row 32, middle column, loses its mark when destroyed.
				TutorialGameModeHandler.onMarkTutorialTileToggle(tileModel, false);
			}
			break;
		}
		case Constants.ModelType.FLAME:
			// Before BOMB completes, it waits until no flames remain and the local player is
			// alive. If a foe is present, BOMB completes and FOE starts. Otherwise, if the row-35
			// middle tile exists, a gone brick there brings the MOVE hint, and a standing brick
			// marks the row-34 tile for another bomb.
			if (!completedTutorialTypes.Contains(Constants.TutorialType.BOMB))
			{
				bool lastRowTileExists = false;
				bool lastRowBrickGone = true;
				bool flamesGone = true;
				BaseModel bombTile = null;
				PlayerModel foePlayerModel = null;
				foreach (KeyValuePair<int, BaseModel> spawnedObject in spawnedObjects)
				{
					switch (spawnedObject.Value.type)
					{
					case Constants.ModelType.TILE:
						if (spawnedObject.Value.j == tutorialWidth / 2)
						{
							if (spawnedObject.Value.i == bombTutorialEndI - 2)
							{
								bombTile = spawnedObject.Value;
							}
							else if (spawnedObject.Value.i == bombTutorialEndI - 1)
							{
								lastRowTileExists = true;
							}
						}
						break;
					case Constants.ModelType.BRICK:
						if (spawnedObject.Value.i == bombTutorialEndI - 1 && spawnedObject.Value.j == tutorialWidth / 2)
						{
							lastRowBrickGone = false;
						}
						break;
					case Constants.ModelType.FLAME:
						flamesGone = false;
						break;
					case Constants.ModelType.PLAYER:
						if (spawnedObject.Value != roomStateModel.currentPlayerModel)
						{
							foePlayerModel = (PlayerModel)spawnedObject.Value;
						}
						break;
					}
				}
				if (roomStateModel.currentPlayerModel != null && !roomStateModel.currentPlayerModel.destroyed && flamesGone)
				{
					if (foePlayerModel != null)
					{
						completeTutorialType(Constants.TutorialType.BOMB);
						startTutorialType(Constants.TutorialType.FOE);
						highlightTutorialObject(Constants.TutorialType.FOE, foePlayerModel);
						createPointedObject(foePlayerModel);
					}
					else if (lastRowTileExists)
					{
						if (lastRowBrickGone)
						{
							startTutorialHint(Constants.TutorialType.MOVE);
							break;
						}
						createMarkedObject(bombTile);
						highlightTutorialObject(Constants.TutorialType.BOMB, bombTile);
						createPointedObject(bombTile);
					}
				}
			}
			break;
		case Constants.ModelType.PLAYER:
			// The local player's death closes the current panel and highlight, drops every mark
			// and pointer, and shows the NONE hint.
			if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == baseModel.id)
			{
				if (tutorialType != Constants.TutorialType.NONE)
				{
					stopTutorialType();
				}
				if (highlightModel != null)
				{
					removeHighlightTutorialObject();
				}
				removeMarkedAndPointedObjects();
				startTutorialHint(Constants.TutorialType.NONE);
			}
			break;
		case Constants.ModelType.POWERUP:
			moveHintTimestamp = Utils.getTimestamp();
			break;
		}
	}

	/// <summary>
	/// When the local player ghosts a foe during FOE, FOE closes and completes, and GHOST starts
	/// with a non-expiring highlight on that foe. If the local player is ghosted during GHOST, the
	/// GHOST hint shows instead.
	/// </summary>
	private void handlePlayerTurnedGhost(PlayerTurnedGhostModel playerTurnedGhostModel)
	{
		if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL)
		{
			return;
		}
		if (tutorialType == Constants.TutorialType.FOE && roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerTurnedGhostModel.interactorPlayerId)
		{
			stopTutorialType();
			removeMarkedAndPointedObjects();
			completeTutorialType(Constants.TutorialType.FOE);
			startTutorialType(Constants.TutorialType.GHOST);
			highlightTutorialObject(Constants.TutorialType.GHOST, spawnedObjects[playerTurnedGhostModel.playerId], expireable: false);
		}
		else if (tutorialType == Constants.TutorialType.GHOST && roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerTurnedGhostModel.playerId)
		{
			startTutorialHint(Constants.TutorialType.GHOST);
		}
	}

	private void handlePlayerCameToLife(PlayerInteractionModel playerInteractionModel)
	{
		if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL)
		{
			return;
		}
		if (tutorialType == Constants.TutorialType.GHOST && roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == playerInteractionModel.interactorPlayerId)
		{
			createPointedObject(spawnedObjects[playerInteractionModel.playerId]);
			// Turns the non-expiring GHOST highlight into an expiring one: set 2 ahead, it clears
			// 5 after the revive.
			highlightTutorialTimestamp = Utils.getTimestamp() + 2f;
		}
	}

	/// <summary>
	/// Only a local win completes GHOST and starts the 8 wait before the ending.
	/// </summary>
	private void handleRoomEnd(RoomEndModel roomEndModel)
	{
		if (roomStateModel.gameMode != Constants.GameMode.TUTORIAL)
		{
			return;
		}
		if (roomStateModel.currentPlayerModel != null && roomStateModel.currentPlayerModel.id == roomEndModel.winnerPlayerId)
		{
			completeTutorialType(Constants.TutorialType.GHOST);
			roomEndTimestamp = Utils.getTimestamp();
			roomHasEnded = true;
		}
	}

	private void createMarkedObject(BaseModel baseModel)
	{
		markedObjects.Add(baseModel);
		TutorialGameModeHandler.onMarkTutorialTileToggle(baseModel, true);
	}

	private void createPointedObject(BaseModel baseModel)
	{
		pointedObjects.Add(baseModel);
		TutorialGameModeHandler.onPointTutorialObjectToggle(baseModel, true);
	}

	/// <summary>
	/// With no argument it clears every mark and pointer; with a model it removes only entries at
	/// the same i and j. It walks backwards so RemoveAt skips no entries.
	/// </summary>
	private void removeMarkedAndPointedObjects(BaseModel baseModel = null)
	{
		for (int markedIndex = markedObjects.Count - 1; markedIndex >= 0; markedIndex--)
		{
			BaseModel markedObject = markedObjects[markedIndex];
			bool matches = baseModel == null || (baseModel.i == markedObject.i && baseModel.j == markedObject.j);
			if (matches)
			{
				TutorialGameModeHandler.onMarkTutorialTileToggle(markedObject, false);
				markedObjects.RemoveAt(markedIndex);
			}
		}
		for (int pointedIndex = pointedObjects.Count - 1; pointedIndex >= 0; pointedIndex--)
		{
			BaseModel pointedObject = pointedObjects[pointedIndex];
			bool matches = baseModel == null || (baseModel.i == pointedObject.i && baseModel.j == pointedObject.j);
			if (matches)
			{
				TutorialGameModeHandler.onPointTutorialObjectToggle(pointedObject, false);
				pointedObjects.RemoveAt(pointedIndex);
			}
		}
	}

	/// <summary>
	/// On even rows the columns are sorted, then reversed if the neighbouring rows start on the far
	/// side, so the line enters the row where the last row left off. For example, if row 15 starts
	/// at column 4 and row 16 holds 0 to 4, then 4 &gt; 0 flips row 16 to 4 down to 0. Odd rows
	/// keep arrival order.
	/// </summary>
	private void evaluateSpawnedTile(TileModel tileModel)
	{
		List<int> columns = tutorialTileCoordinates[tileModel.i];
		columns.Add(tileModel.j);
		if (tileModel.i % 2 == 0)
		{
			columns.Sort();
			int firstJ = columns.Count > 0 ? columns[0] : -1;
			int lastJ = columns.Count <= 0 ? int.MaxValue : columns[columns.Count - 1];
			int previousRowFirstJ = tileModel.i - 1 >= moveTutorialStartI ? (tutorialTileCoordinates[tileModel.i - 1].Count > 0 ? tutorialTileCoordinates[tileModel.i - 1][0] : -1) : -1;
			int nextRowFirstJ = tileModel.i + 1 < moveTutorialEndI ? (tutorialTileCoordinates[tileModel.i + 1].Count > 0 ? tutorialTileCoordinates[tileModel.i + 1][0] : int.MaxValue) : int.MaxValue;
			bool reverse = previousRowFirstJ > firstJ || nextRowFirstJ < lastJ;
			if (reverse)
			{
				columns.Reverse();
			}
		}
		evaluateTutorialLine();
	}

	/// <summary>
	/// Walks the rows in order, adding tile centres (j + 0.5, 0.01, i + 0.5). A tile is accepted if
	/// it sits in the next row at the same column or in the same row at most one column away. The
	/// first tile seeds lastI and lastJ and is always accepted, and the first misfit or empty row
	/// ends the line.
	/// </summary>
	private void evaluateTutorialLine()
	{
		List<Vector3> linePositions = new List<Vector3>();
		int lastI = -1;
		int lastJ = -1;
		bool lineBroken = false;
		for (int i = moveTutorialStartI; i < moveTutorialEndI; i++)
		{
			if (lineBroken)
			{
				break;
			}
			foreach (int j in tutorialTileCoordinates[i])
			{
				if (lastI == -1)
				{
					lastI = i;
				}
				if (lastJ == -1)
				{
					lastJ = j;
				}
				// For example, row 15 holding 2, row 16 holding 2 and 3, and row 17 holding 3 are
				// all accepted. If row 17 held 1, the line would stop after (16, 3).
				if ((i == lastI + 1 && j == lastJ) || (i == lastI && System.Math.Abs(j - lastJ) <= 1))
				{
					linePositions.Add(new Vector3(j + 0.5f, 0.01f, i + 0.5f));
					lastI = i;
					lastJ = j;
					continue;
				}
				lineBroken = true;
				break;
			}
		}
		TutorialGameModeHandler.onMoveTutorialLineUpdate(linePositions.ToArray());
	}
}
