/// <summary>
/// Bomb model that also records the id of the player who owns it.
/// </summary>
public class BombModel : BaseModel {
    public int ownerPlayerId;
    
    public BombModel(int id, Constants.ModelType type, int i, int j, int ownerPlayerId)
        : base(id, type, i, j) {
        this.ownerPlayerId = ownerPlayerId;
    }
}
