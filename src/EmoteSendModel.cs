/// <summary>
/// Pairs a user id with an emote id for sending.
/// </summary>
public class EmoteSendModel {
    public int userId;
    public int emoteId;
    
    public EmoteSendModel(int userId, int emoteId) {
        this.userId = userId;
        this.emoteId = emoteId;
    }
}
