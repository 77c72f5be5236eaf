/// <summary>
/// Links a player id to the id of the player who interacted with it.
/// </summary>
public class PlayerInteractionModel {
    public int playerId;
    public int interactorPlayerId;
    
    public PlayerInteractionModel(int playerId, int interactorPlayerId) {
        this.playerId = playerId;
        this.interactorPlayerId = interactorPlayerId;
    }
}
