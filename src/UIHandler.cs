using UnityEngine;

/// <summary>
/// The in-game quit button: leaves the room, then disconnects, so the main menu comes back.
/// </summary>
public class UIHandler : MonoBehaviour
{
    public delegate void disconnect(Constants.DisconnectReason reason);
    public static event disconnect onDisconnect;

    public delegate void roomQuit();
    public static event roomQuit onRoomQuit;

    public void handleQuit()
    {
        onRoomQuit();
        onDisconnect(Constants.DisconnectReason.USER_QUIT);
    }
}
