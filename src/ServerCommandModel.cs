/// <summary>
/// Server command type with an untyped value that handlers cast according to the type.
/// </summary>
public class ServerCommandModel {
    public Constants.ServerCommandType type;
    public object value;
    
    public ServerCommandModel(Constants.ServerCommandType type, object value) {
        this.type = type;
        this.value = value;
    }
}
