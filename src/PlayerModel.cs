/*
 * Player model built on BaseModel. The constructor sets the user id, remaining time, x and y,
 * powerups, ghost and inactive, and sets both directions to the enum default. Every other field
 * keeps its type default, such as 0, false or null, until other code fills it. The powerups
 * dictionary passed in is stored as a reference, so changes to it are seen through this model.
 */
using System.Collections.Generic;

public class PlayerModel : BaseModel {
    public int userId;
    public int roomUserId;
    public string username;
    public bool inactive;
    public float remainingTime;
    public float x;
    public float targetX;
    public float y;
    public float targetY;
    public float targetRotation;
    public float rotation;
    public float speedMultiplier;
    public int hitpoints;
    public bool ghost;
    public Constants.Direction direction;
    public Constants.Direction nextDirection;
    public Dictionary<Constants.PowerupType, int> powerups;
    
    public PlayerModel(int id, Constants.ModelType type, int i, int j, int userId, float remainingTime, float x, float y, Dictionary<Constants.PowerupType, int> powerups, bool ghost, bool inactive)
        : base(id, type, i, j) {
        this.userId = userId;
        this.remainingTime = remainingTime;
        this.x = x;
        this.y = y;
        this.powerups = powerups;
        this.ghost = ghost;
        this.inactive = inactive;
        direction = nextDirection = default(Constants.Direction);
    }
}
