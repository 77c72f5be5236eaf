/// <summary>
/// Requested game mode and username for joining a room.
/// </summary>
public class RoomJoinModel {
    public Constants.GameMode gameMode;
    public string username;
    
    public RoomJoinModel(Constants.GameMode gameMode, string username) {
        this.gameMode = gameMode;
        this.username = username;
    }
}
