/*
 * Holds shared colors, timing values and the enums that the decoder casts single bytes into, so
 * for those enums a member's position is its wire value.
 */
using UnityEngine;

/// <summary>
/// Various constants used throughout project.
/// </summary>
public static class Constants {

  /// <summary>
  /// Indexed by a user's roomUserId; eight entries, so valid indices are 0 to 7.
  /// </summary>
  public static Color32[] playerColors = new Color32[] {
    new Color(0.816f, 0.242f, 0.179f),
    new Color(0.238f, 0.494f, 0.187f),
    new Color(0.179f, 0.542f, 0.862f),
    new Color(1.0f, 0.801f, 0.210f),
    new Color(0.887f, 0.427f, 0.182f),
    new Color(0.648f, 0.184f, 0.883f),
    new Color(0.180f, 0.828f, 0.884f),
    new Color(0.152f, 0.180f, 0.205f)
  };

  public static float PING_ISSUE_PERIOD_SECONDS = 10.0f;
  public static float SERVER_INTERPOLATION_DELAY_SECONDS = 0.050f;
  public static float ACTIVE_PLAYER_CHANGE_DELAY_SECONDS = 3.0f;
  public static float ROOM_CHANGE_DELAY_SECONDS = 3.0f;
  public static float AD_TRIGGER_PLAY_TIME_SECONDS = 90.0f;
  public static string LIGHTWEIGHT_QUALITY_LEVEL_NAME = "Lightweight";
	public static string REMOVE_ADS_PRODUCT_NAME = "com.ralvenor.bomberz.removeads";

  public enum ClientCommandType {
    USER_PING,
    USER_AUTHORIZE,
    ROOM_JOIN,
    ROOM_QUIT,
    INPUT_DIRECTION_CHANGE,
    INPUT_BOMB_PLACE,
    EMOTE_SEND,
    PURCHASE_REQUEST,
    USER_ERROR_REPORT,
  }

  /// <summary>
  /// Read from the first byte of every server command: METADATA is 0 and USER_JOIN is 1, so
  /// inserting or reordering members shifts every later code.
  /// </summary>
  public enum ServerCommandType {
    METADATA,
    USER_JOIN,
    USER_AUTHORIZE,
    USER_PURCHASES,
    USER_OLDER_VERSION,
    USER_QUIT,
    ROOM_USERS,
    ROOM_STATE,
    ROOM_OVERTIME,
    ROOM_END,
    STATE_UPDATE,
    OBJECT_SPAWN,
    OBJECT_DESTROY,
    OBJECT_ACTIVATE,
    OBJECT_DAMAGE,
    POWERUP_COUNT_CHANGE,
    PLAYER_TURNED_GHOST,
    PLAYER_CAME_TO_LIFE,
    EMOTE_SEND,
    PURCHASE_PROCESS,
  }

  public enum DisconnectReason {
    USER_QUIT,
    PURCHASE_PROCESS,
    OLDER_VERSION,
    SERVER_UNAVAILABLE,
    DROPPED
  }

  /// <summary>
  /// Metadata carries one hitpoint byte per member in this order, so adding a member lengthens that
  /// command; each object also names its type by this byte.
  /// </summary>
  public enum ModelType {
    TILE,
    BOMB,
    BRICK,
    FLAME,
    POWERUP,
    HEALTH,
    PLAYER
  }

  /// <summary>
  /// Player objects carry one powerup count byte per member in this order.
  /// </summary>
  public enum PowerupType {
    BOMB,
    FLAME,
    SPEED
  }

  /// <summary>
  /// Sent twice as single bytes in each state update entry: direction, then next direction.
  /// </summary>
  public enum Direction {
    NONE,
    UP,
    DOWN,
    LEFT,
    RIGHT
  }

  public enum GameMode {
    TUTORIAL,
    CLASSIC,
  }

  public enum TutorialType {
  	NONE,
  	MOVE,
    BOMB,
    FOE,
    GHOST,
  }

  /// <summary>
  /// Object destroy commands give this as one byte, with DISAPPEARED as 0.
  /// </summary>
  public enum ObjectDestroyType {
    DISAPPEARED,
    FELL,
    DESTROYED,
    PICKED
  }

  public enum Store {
  	APP_STORE,
  	GOOGLE_PLAY
  }
}
