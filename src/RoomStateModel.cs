using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the full room state. The constructor sets only models and gameMode, so the other
/// collections start as null.
/// </summary>
public class RoomStateModel {
    // core data structure
    public Dictionary<int, BaseModel> models;
    public Dictionary<int, Transform> objects;
    // dictionary mapping model coordinates to model lists used for faster collision detection
    public Dictionary<GameObjectKey, List<BaseModel>> modelsByCoordinate;
    // player model objects
    public List<PlayerModel> playerModels;
    public BasePowerupModel healthModel;
    /// <summary>
    /// The input handler compares this by reference with the active model to decide between
    /// observing and playing.
    /// </summary>
    public PlayerModel currentPlayerModel;
    public int winnerPlayerId;
    public Constants.GameMode gameMode;
    public bool overtime;
    public bool ended;
    
    public RoomStateModel(Dictionary<int, BaseModel> models, Constants.GameMode gameMode) {
        this.models = models;
        this.gameMode = gameMode;
        // -1 means there is no winner yet.
        winnerPlayerId = -1;
    }
}
