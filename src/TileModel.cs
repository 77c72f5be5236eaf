/// <summary>
/// Base model with accessible and inactive flags, both set by the constructor.
/// </summary>
public class TileModel : BaseModel {
    public bool accessible;
    public bool inactive;
    
    public TileModel(int id, Constants.ModelType type, int i, int j, bool accessible, bool inactive)
        : base(id, type, i, j) {
        this.accessible = accessible;
        this.inactive = inactive;
    }
}
