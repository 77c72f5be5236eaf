/// <summary>
/// Reports a player id, a powerup type and the powerupCount value that goes with them.
/// </summary>
public class PowerupCountChangeModel {
    public int playerId;
    public int powerupCount;
    public Constants.PowerupType type;
    
    public PowerupCountChangeModel(int playerId, int powerupCount, Constants.PowerupType type) {
        this.playerId = playerId;
        this.powerupCount = powerupCount;
        this.type = type;
    }
}
