/// <summary>
/// Names the winning player at the end of a room.
/// </summary>
public class RoomEndModel {
    public int winnerPlayerId;
    
    public RoomEndModel(int winnerPlayerId) {
        this.winnerPlayerId = winnerPlayerId;
    }
}
