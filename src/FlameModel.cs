/// <summary>
/// Flame model that also carries originFlameId besides the base fields.
/// </summary>
public class FlameModel : BaseModel {
    public int originFlameId;
    
    public FlameModel(int id, Constants.ModelType type, int i, int j, int originFlameId)
        : base(id, type, i, j) {
        this.originFlameId = originFlameId;
    }
}
