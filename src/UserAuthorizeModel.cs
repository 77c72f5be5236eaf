/// <summary>
/// Authorization data: version, token and optional platform ids, stored as given, possibly null.
/// </summary>
public class UserAuthorizeModel {
    public string version;
    public string token;
    public string googlePlayId;
    public string gameCenterId;
    
    public UserAuthorizeModel(string version, string token, string googlePlayId, string gameCenterId) {
        this.version = version;
        this.token = token;
        this.googlePlayId = googlePlayId;
        this.gameCenterId = gameCenterId;
    }
}
