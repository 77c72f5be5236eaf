/// <summary>
/// One entry of a state update: the values x and y, the current and next direction, and hitpoints,
/// all set by the constructor.
/// </summary>
public class StateUpdatePlayerModel {
    public float x;
    public float y;
    public Constants.Direction direction;
    public Constants.Direction nextDirection;
    public int hitpoints;
    
    public StateUpdatePlayerModel(float x, float y, Constants.Direction direction, Constants.Direction nextDirection, int hitpoints) {
        this.x = x;
        this.y = y;
        this.direction = direction;
        this.nextDirection = nextDirection;
        this.hitpoints = hitpoints;
    }
}
