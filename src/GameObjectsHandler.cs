/*
 * Builds and tears down the playfield from server commands, keeping every live object in
 * roomStateModel.objects by model id so later commands can find it. ROOM_STATE sets the room model
 * and calls initialize, which creates an object per model, starts the shared shake samplers and
 * makes the hidden tutorial line and tile marker. Later commands spawn, activate, damage, destroy
 * or change players by id. Released objects are switched off and pooled by type key, and
 * createObject reuses a pooled one before it instantiates a prefab. METADATA must arrive before
 * objects are created, since it is handed to each object handler.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;

/* This Class is basically for the Project Setup, 
it is responsible for the Handling GameObjects in the Playfeild
as well as it's Creation, Destroying and pooling...*/


public class GameObjectsHandler : MonoBehaviour
{
    public Transform brick1Origin;
    public Transform brick2Origin;
    public Transform brick3Origin;
    public Transform brick4Origin;
    public Transform bombOrigin;
    public Transform bombPowerupOrigin;
    public Transform flameOrigin;
    public Transform flamePowerupOrigin;
    public Transform healthOrigin;
    public Transform playerOrigin;
    public Transform speedPowerupOrigin;
    public Transform tileOrigin;
    public Transform lineOrigin;
    private MetadataModel metadataModel;
    private RoomUsersModel roomUsersModel;
    private RoomStateModel roomStateModel;
    /// <summary>
    /// Pool of inactive instances per type key; handleObjectReleased appends to it and createObject
    /// takes from the front, so each list holds only switched-off objects.
    /// </summary>
    private Dictionary<GameObjectKey, List<Transform>> cachedObjects;
    /// <summary>
    /// Created once in Awake and kept across rooms; initialize starts their tweens, dispose kills
    /// them, and the same list is handed to every object handler.
    /// </summary>
    private List<ShakeTweenSampler> shakeTweenSamplers;
    /// <summary>
    /// Makes dispose a no-op when no room is built, e.g. when the current user's USER_QUIT is
    /// followed by a connection drop.
    /// </summary>
    private bool roomInitialized;
    private Transform line;
    private Transform tileMarker;

    /*
     * 1. Instantiates the cachedObjects and shakeTweenSamplers to be later used in createObject
     * 2. Subscribes to server command, connection drop, game object's onObjectReleased
     * and the tutorial events to the appropriate methods defined in the same class
    */
    private void Awake()
    {
        ServerCommandDecodeHandler.onCommandReceived += handleServerCommand;
        AbstractCommunicationHandler.onConnectionDropped += handleConnectionDropped;
        GameObjectHandler.onObjectReleased += handleObjectReleased;
        TutorialGameModeHandler.onMoveTutorialLineUpdate += handleMoveTutorialLineUpdate;
        TutorialGameModeHandler.onMarkTutorialTileToggle += handleMarkTutorialTileToggle;

        cachedObjects = new Dictionary<GameObjectKey, List<Transform>>();
        shakeTweenSamplers = new List<ShakeTweenSampler>();
        // Three samplers are made here and the whole list goes to each handler.
        for (int i = 0; i < 3; ++i)
        {
            ShakeTweenSampler shakeTweenSampler = new ShakeTweenSampler();
            shakeTweenSamplers.Add(shakeTweenSampler);
        }
    }


    /* This method is responsible for Initializing ShakeTweenSamples and begins the game*/
    private void initialize()
    {
        // A fresh map replaces the previous room's; it must exist before the loop because
        // createObject adds each new object to it.
        roomStateModel.objects = new Dictionary<int, Transform>();

        /* Instantiates the objects in the Setup, in the playfield*/
        foreach (KeyValuePair<int, BaseModel> keyValuePair in roomStateModel.models)
        {
            createObject(keyValuePair.Value);
        }

        /* Initializes the all the ShakeTweenSamplers in the shakeTweenSamplers list*/
        foreach (ShakeTweenSampler shakeTweenSampler in shakeTweenSamplers)
        {
            shakeTweenSampler.initialize();
        }

        // Both line and tileMarker come from the same lineOrigin prefab; the marker's LineRenderer
        // is reshaped into a closed square later. Both stay hidden until a tutorial event shows
        // them.
        line = Instantiate(lineOrigin, transform);
        line.gameObject.SetActive(false);
        tileMarker = Instantiate(lineOrigin, transform);
        tileMarker.gameObject.SetActive(false);

        roomInitialized = true;
        Debug.Log("room initialized");
    }

    /* Responsible for Releasing the shakeTweenSamplers and destroying the game the environment*/
    private void dispose()
    {
        if (roomInitialized)
        {
            // handleObjectReleased removes entries from roomStateModel.objects, so the loop walks
            // a copy; this keeps enumeration valid if a release fires that event.
            Dictionary<int, Transform> objects = new Dictionary<int, Transform>(roomStateModel.objects);
            foreach (KeyValuePair<int, Transform> keyValuePair in objects)
            {
                GameObjectHandler gameObjectHandler = keyValuePair.Value.GetComponent<GameObjectHandler>();
                gameObjectHandler.release();
            }

            foreach (ShakeTweenSampler shakeTweenSampler in shakeTweenSamplers)
            {
                shakeTweenSampler.dispose();
            }

            if (line != null)
            {
                Destroy(line.gameObject);
                line = null;
            }
            if (tileMarker != null)
            {
                Destroy(tileMarker.gameObject);
                tileMarker = null;
            }

            // metadataModel is kept here; only handleConnectionDropped clears it.
            roomUsersModel = null;
            roomStateModel = null;
            roomInitialized = false;
            Debug.Log("room disposed");
        }
    }


    /*Instantiates the gameObjects in the Environment */
    private void createObject(BaseModel baseModel)
    {
        Transform origin;

        // Grid column j maps to world x and row i to world z, offset by 0.5 to the cell centre;
        // e.g. i=2, j=3 gives (3.5, 0, 2.5).
        Vector3 originPosition = new Vector3(baseModel.j + 0.5f, 0.0f, baseModel.i + 0.5f);
        GameObjectKey typeKey = getTypeKey(baseModel);
        // A reused brick keeps whichever of the four variants it first got, because the pool key
        // does not include the variant.
        if (cachedObjects.ContainsKey(typeKey) && cachedObjects[typeKey].Count > 0)
        {
            // Takes the oldest pooled instance and moves it before reactivating, so it never shows
            // at its old cell.
            origin = cachedObjects[typeKey][0];
            cachedObjects[typeKey].RemoveAt(0);
            origin.position = originPosition;
            origin.gameObject.SetActive(true);
        }
        else
        {
            Transform target;
            switch (baseModel.type)
            {
                case Constants.ModelType.TILE:
                    target = tileOrigin;
                    break;
                // A random brick variant is picked only when a new object is instantiated.
                case Constants.ModelType.BRICK:
                    // The integer Random.Range excludes its upper bound, so this yields 1, 2, 3 or 4.
                    switch (UnityEngine.Random.Range(1, 5))
                    {
                        case 2:
                            target = brick2Origin;
                            break;
                        case 3:
                            target = brick3Origin;
                            break;
                        case 4:
                            target = brick4Origin;
                            break;
                        default:
                            target = brick1Origin;
                            break;
                    }
                    break;
                case Constants.ModelType.PLAYER:
                    target = playerOrigin;
                    break;
                case Constants.ModelType.HEALTH:
                    target = healthOrigin;
                    break;
                case Constants.ModelType.BOMB:
                    target = bombOrigin;
                    break;
                case Constants.ModelType.FLAME:
                    target = flameOrigin;
                    break;
                case Constants.ModelType.POWERUP:
                    PowerupModel powerupModel = (PowerupModel)baseModel;
                    switch (powerupModel.powerupType)
                    {
                        case Constants.PowerupType.BOMB:
                            target = bombPowerupOrigin;
                            break;
                        case Constants.PowerupType.FLAME:
                            target = flamePowerupOrigin;
                            break;
                        case Constants.PowerupType.SPEED:
                            target = speedPowerupOrigin;
                            break;
                        default:
                            // Throwing here happens before anything is instantiated or added to
                            // objects.
                            throw new Exception("Unknown powerup type=" + powerupModel.powerupType);
                    }
                    break;
                default:
                    throw new Exception("Unknown object created: " + baseModel);
            }
            origin = Instantiate(target, originPosition, Quaternion.identity, transform);
        }

        // Pooled and new objects alike are reinitialized with the current metadata, room state,
        // samplers and model.
        GameObjectHandler gameObjectHandler = origin.GetComponent<GameObjectHandler>();
        gameObjectHandler.initialize(metadataModel, roomStateModel, shakeTweenSamplers, baseModel);

        // Dictionary.Add throws if an object with this id is already registered.
        roomStateModel.objects.Add(baseModel.id, origin);
    }


    /// <summary>
    /// Returns a released object to the pool and drops its id from the room map. It reads
    /// gameObjectHandler.model, so the model must still be set when the event fires.
    /// </summary>
    private void handleObjectReleased(Transform objectReleased)
    {
        objectReleased.gameObject.SetActive(false);
        GameObjectHandler gameObjectHandler = objectReleased.GetComponent<GameObjectHandler>();

        GameObjectKey typeKey = getTypeKey(gameObjectHandler.model);
        if (!cachedObjects.ContainsKey(typeKey))
        {
            cachedObjects.Add(typeKey, new List<Transform>());
        }
        cachedObjects[typeKey].Add(objectReleased);

        roomStateModel.objects.Remove(gameObjectHandler.model.id);
    }


    /// <summary>
    /// After this the next room needs a new METADATA command before objects are created.
    /// </summary>
    private void handleConnectionDropped(Constants.DisconnectReason reason)
    {
        dispose();
        metadataModel = null;
    }


    private void handleServerCommand(Constants.ServerCommandType type, object data)
    {
        /* Handles server commands */
        switch (type)
        {
            /* Handles the Metadata Server Commands */
            case Constants.ServerCommandType.METADATA:
                metadataModel = (MetadataModel)data;
                break;
            /* Disposes if user recieves USER_QUIT command */
            case Constants.ServerCommandType.USER_QUIT:
                int userQuitId = (int)data;
                // With no room users, such as after a dispose, the quit is ignored.
                if (roomUsersModel == null) break;
                if (userQuitId == roomUsersModel.currentUserModel.id)
                {
                    dispose();
                }
                break;
            /* Handles the RoomUsersModel command */
            case Constants.ServerCommandType.ROOM_USERS:
                roomUsersModel = (RoomUsersModel)data;
                break;
            /* Handles the RoomStateModel command and Initializes */
            case Constants.ServerCommandType.ROOM_STATE:
                roomStateModel = (RoomStateModel)data;
                initialize();
                break;

            /* Handles when the Room is complete */
            case Constants.ServerCommandType.ROOM_END:
                RoomEndModel roomEndModel = (RoomEndModel)data;
                // The winner id may have no live object, so it is checked before the lookup.
                if (roomStateModel.objects.ContainsKey(roomEndModel.winnerPlayerId))
                {
                    roomStateModel.objects[roomEndModel.winnerPlayerId].GetComponent<PlayerHandler>().won();
                }
                break;

            /* Handles instantiation of server spawned objects in the environment through createObject()*/
            case Constants.ServerCommandType.OBJECT_SPAWN:
                BaseModel baseModelSpawn = (BaseModel)data;
                createObject(baseModelSpawn);
                break;
            /* Handles Activation of a game object in the Environment */
            case Constants.ServerCommandType.OBJECT_ACTIVATE:
                int objectId = (int)data;
                // These indexers throw KeyNotFoundException for an id not in the room map.
                roomStateModel.objects[objectId].GetComponent<GameObjectHandler>().activate();
                break;

            case Constants.ServerCommandType.OBJECT_DAMAGE:
                int id = (int)data;
                roomStateModel.objects[id].GetComponent<GameObjectHandler>().damage();
                break;

            /* Destroys any game object in the Environment */
            case Constants.ServerCommandType.OBJECT_DESTROY:
                ObjectDestroyModel objectDestroyModel = (ObjectDestroyModel)data;
                Transform destroyedObject = roomStateModel.objects[objectDestroyModel.objectId];
                GameObjectHandler gameObjectHandler = destroyedObject.GetComponent<GameObjectHandler>();
                // The map entry is not removed here; it remains until handleObjectReleased runs
                // for this object.
                gameObjectHandler.dispose(objectDestroyModel.interactorPlayerId, objectDestroyModel.destroyType);
                break;

            /* Changing the Player from THE PLAYER TO A GHOST */
            case Constants.ServerCommandType.PLAYER_TURNED_GHOST:
                PlayerTurnedGhostModel playerTurnedGhostModel = (PlayerTurnedGhostModel)data;
                roomStateModel.objects[playerTurnedGhostModel.playerId].GetComponent<PlayerHandler>().turnedGhost();
                break;

            /* A Player came back to life from a GHOST */
            case Constants.ServerCommandType.PLAYER_CAME_TO_LIFE:
                PlayerInteractionModel playerInteractionModel = (PlayerInteractionModel)data;
                /* This method handles the visual effects of the player going back to life*/
                roomStateModel.objects[playerInteractionModel.playerId].GetComponent<PlayerHandler>().cameToLife();
                break;
        }
    }


    /* Plays LineRenderer for Tutorial mode*/
    private void handleMoveTutorialLineUpdate(Vector3[] linePositions)
    {
        // Needs line, which exists only between initialize and dispose.
        LineRenderer lineRenderer = line.GetComponent<LineRenderer>();
        lineRenderer.positionCount = linePositions.Length;
        lineRenderer.SetPositions(linePositions);
        line.gameObject.SetActive(true);
    }


    /* Plays tile marker Liner renderer for Tutorial mode*/
    private void handleMarkTutorialTileToggle(BaseModel baseModel, bool visible)
    {
        if (visible)
        {
            // Corners of a square inset 0.05 inside the cell and raised 0.01 above the floor; for
            // i=2, j=3 they are (3.05, 2.05), (3.95, 2.05), (3.95, 2.95) and (3.05, 2.95) on x and
            // z, and loop closes the last side.
            Vector3[] linePositions = new Vector3[4];
            linePositions[0] = new Vector3(baseModel.j + 0.05f, 0.01f, baseModel.i + 0.05f);
            linePositions[1] = new Vector3(baseModel.j + 0.95f, 0.01f, baseModel.i + 0.05f);
            linePositions[2] = new Vector3(baseModel.j + 0.95f, 0.01f, baseModel.i + 0.95f);
            linePositions[3] = new Vector3(baseModel.j + 0.05f, 0.01f, baseModel.i + 0.95f);

            LineRenderer lineRenderer = tileMarker.GetComponent<LineRenderer>();
            lineRenderer.loop = true;
            lineRenderer.startWidth = lineRenderer.endWidth = 0.1f;
            lineRenderer.positionCount = linePositions.Length;
            lineRenderer.SetPositions(linePositions);
        }

        // Hiding leaves the old positions in place; they are set again the next time the marker is
        // shown.
        tileMarker.gameObject.SetActive(visible);
    }


    /// <summary>
    /// Non-powerups key on (type, 0); powerups add their powerup type, so bomb, flame and speed
    /// powerups each get their own pool.
    /// </summary>
    private GameObjectKey getTypeKey(BaseModel baseModel)
    {
        switch (baseModel.type)
        {
            case Constants.ModelType.POWERUP:
                PowerupModel powerupModel = (PowerupModel)baseModel;
                return new GameObjectKey((int)powerupModel.type, (int)powerupModel.powerupType);
            default:
                return new GameObjectKey((int)baseModel.type, 0);
        }
    }
}
