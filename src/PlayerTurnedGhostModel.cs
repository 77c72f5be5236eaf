/// <summary>
/// Player interaction that also carries the remaining time and whether the player was blown up.
/// </summary>
public class PlayerTurnedGhostModel : PlayerInteractionModel {
    public float remainingTime;
    public bool blownUp;
    
    public PlayerTurnedGhostModel(int playerId, int interactorPlayerId, float remainingTime, bool blownUp) : base(playerId, interactorPlayerId) {
        this.remainingTime = remainingTime;
        this.blownUp = blownUp;
    }
}
