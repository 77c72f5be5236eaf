/// <summary>
/// User record with an id, a roomUserId and a username, all set by the constructor.
/// </summary>
public class UserModel {
    public int id;
    public int roomUserId;
    public string username;
    
    public UserModel(int id, int roomUserId, string username) {
        this.id = id;
        this.roomUserId = roomUserId;
        this.username = username;
    }
}
