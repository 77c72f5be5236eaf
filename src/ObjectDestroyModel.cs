/// <summary>
/// Names the object that was destroyed, the interacting player and the destroy type. objectModel
/// stays null unless it is assigned after construction.
/// </summary>
public class ObjectDestroyModel {
    public int objectId;
    public int interactorPlayerId;
    public Constants.ObjectDestroyType destroyType;
    public BaseModel objectModel;
    
    public ObjectDestroyModel(int objectId, int interactorPlayerId, Constants.ObjectDestroyType destroyType) {
        this.objectId = objectId;
        this.interactorPlayerId = interactorPlayerId;
        this.destroyType = destroyType;
    }
}
