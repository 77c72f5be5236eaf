/// <summary>
/// Powerup with the base delay time, plus originX, originY and its powerup type.
/// </summary>
public class PowerupModel : BasePowerupModel {
    public float originX;
    public float originY;
    public Constants.PowerupType powerupType;
    
    public PowerupModel(int id, Constants.ModelType type, int i, int j, float delayTime, float originX, float originY, Constants.PowerupType powerupType)
        : base(id, type, i, j, delayTime) {
        this.originX = originX;
        this.originY = originY;
        this.powerupType = powerupType;
    }
}
