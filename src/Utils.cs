using System.Diagnostics;
using UnityEngine;

/// <summary>
/// Helpers shared by the handlers: the timestamp clock, grid directions and rotations, the
/// authorization data and the platform check.
/// </summary>
public static class Utils
{
    /// <summary>
    /// Started once for the whole game; unlike the engine's Time it can be read on the socket
    /// thread.
    /// </summary>
    private static readonly Stopwatch clock = Stopwatch.StartNew();

    /// <summary>
    /// Seconds since the game started.
    /// </summary>
    public static float getTimestamp()
    {
        return (float) clock.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// The dominant axis of the vector, x being the column and y the row; a zero vector has no
    /// direction.
    /// </summary>
    public static Constants.Direction getDirection(Vector2 vector)
    {
        if (vector.x == 0 && vector.y == 0)
        {
            return Constants.Direction.NONE;
        }
        if (Mathf.Abs(vector.x) >= Mathf.Abs(vector.y))
        {
            return vector.x > 0 ? Constants.Direction.RIGHT : Constants.Direction.LEFT;
        }
        return vector.y > 0 ? Constants.Direction.UP : Constants.Direction.DOWN;
    }

    /// <summary>
    /// Yaw in degrees, with rows on the world z axis and columns on x.
    /// </summary>
    public static float getRotation(Constants.Direction direction)
    {
        switch (direction)
        {
            case Constants.Direction.RIGHT:
                return 90;
            case Constants.Direction.DOWN:
                return 180;
            case Constants.Direction.LEFT:
                return 270;
            default:
                return 0;
        }
    }

    public static UserAuthorizeModel getUserAuthorizeModel()
    {
        return new UserAuthorizeModel(
            Application.version,
            PersistenceHandler.getStringProperty(PersistenceHandler.KEY_TOKEN),
            PersistenceHandler.getStringProperty(PersistenceHandler.KEY_GOOGLE_PLAY_ID),
            PersistenceHandler.getStringProperty(PersistenceHandler.KEY_GAME_CENTER_ID));
    }

    public static bool isRunningOnMobile()
    {
        return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer;
    }
}
