/// <summary>
/// Common record for game objects: an id, a model type, the values i and j, and a destroyed flag
/// with a destroy type, which stay at their defaults until set.
/// </summary>
public class BaseModel {
    public int id;
    public Constants.ModelType type;
    public int i;
    public int j;
    public bool destroyed;
    public Constants.ObjectDestroyType destroyType;
    
    public BaseModel(int id, Constants.ModelType type, int i, int j) {
        this.id = id;
        this.type = type;
        this.i = i;
        this.j = j;
    }
}
