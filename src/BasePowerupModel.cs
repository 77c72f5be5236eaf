/// <summary>
/// Base model with an added delayTime, set by the constructor and passed through to BaseModel
/// otherwise.
/// </summary>
public class BasePowerupModel : BaseModel {
    public float delayTime;
    
    public BasePowerupModel(int id, Constants.ModelType type, int i, int j, float delayTime)
        : base(id, type, i, j) {
        this.delayTime = delayTime;
    }
}
