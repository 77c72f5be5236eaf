// The stand-in game server: wire constants and the little-endian reader/writer of the frames that
// src/ClientCommandEncodeHandler.cs writes and src/ServerCommandDecodeHandler.cs reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GameServer
{
    public static class Proto
    {
        // Client commands (Constants.ClientCommandType order).
        public const byte PING = 0, AUTHORIZE = 1, ROOM_JOIN = 2, ROOM_QUIT = 3, DIRECTION_CHANGE = 4,
            BOMB_PLACE = 5, C_EMOTE_SEND = 6, PURCHASE_REQUEST = 7, ERROR_REPORT = 8;
        public static readonly string[] ClientNames = { "PING", "AUTHORIZE", "ROOM_JOIN", "ROOM_QUIT",
            "DIRECTION_CHANGE", "BOMB_PLACE", "EMOTE_SEND", "PURCHASE_REQUEST", "ERROR_REPORT" };

        // Server commands (Constants.ServerCommandType order).
        public const byte METADATA = 0, USER_JOIN = 1, USER_AUTHORIZE = 2, USER_PURCHASES = 3, USER_OLDER_VERSION = 4,
            USER_QUIT = 5, ROOM_USERS = 6, ROOM_STATE = 7, ROOM_OVERTIME = 8, ROOM_END = 9, STATE_UPDATE = 10,
            OBJECT_SPAWN = 11, OBJECT_DESTROY = 12, OBJECT_ACTIVATE = 13, OBJECT_DAMAGE = 14, POWERUP_COUNT_CHANGE = 15,
            PLAYER_TURNED_GHOST = 16, PLAYER_CAME_TO_LIFE = 17, EMOTE_SEND = 18, PURCHASE_PROCESS = 19;
        public static readonly string[] ServerNames = { "METADATA", "USER_JOIN", "USER_AUTHORIZE", "USER_PURCHASES",
            "USER_OLDER_VERSION", "USER_QUIT", "ROOM_USERS", "ROOM_STATE", "ROOM_OVERTIME", "ROOM_END", "STATE_UPDATE",
            "OBJECT_SPAWN", "OBJECT_DESTROY", "OBJECT_ACTIVATE", "OBJECT_DAMAGE", "POWERUP_COUNT_CHANGE",
            "PLAYER_TURNED_GHOST", "PLAYER_CAME_TO_LIFE", "EMOTE_SEND", "PURCHASE_PROCESS" };

        // Model types, powerup types, directions, game modes, destroy types.
        public const byte TILE = 0, BOMB = 1, BRICK = 2, FLAME = 3, POWERUP = 4, HEALTH = 5, PLAYER = 6;
        public static readonly string[] ModelNames = { "TILE", "BOMB", "BRICK", "FLAME", "POWERUP", "HEALTH", "PLAYER" };
        public const byte P_BOMB = 0, P_FLAME = 1, P_SPEED = 2;
        public const byte NONE = 0, UP = 1, DOWN = 2, LEFT = 3, RIGHT = 4; // UP is +i (row), RIGHT is +j (column)
        public const byte TUTORIAL = 0, CLASSIC = 1;
        public const byte DISAPPEARED = 0, FELL = 1, DESTROYED = 2, PICKED = 3;

        public const string REMOVE_ADS_PRODUCT = "com.ralvenor.bomberz.removeads";
        public const int MAX_BODY = 8192;

        public static string ClientName(byte type) { return type < ClientNames.Length ? ClientNames[type] : "UNKNOWN(" + type + ")"; }
        public static string ServerName(byte type) { return type < ServerNames.Length ? ServerNames[type] : "UNKNOWN(" + type + ")"; }

        /// <summary>Numeric version compare ("1.0" against "0.9.5"); missing parts count as 0.</summary>
        public static int CompareVersions(string a, string b)
        {
            int[] x = ParseVersion(a), y = ParseVersion(b);
            for (int k = 0; k < Math.Max(x.Length, y.Length); k++)
            {
                int p = k < x.Length ? x[k] : 0, q = k < y.Length ? y[k] : 0;
                if (p != q) return p < q ? -1 : 1;
            }
            return 0;
        }

        static int[] ParseVersion(string s)
        {
            var parts = new List<int>();
            foreach (string part in (s ?? "").Trim().Split('.'))
            {
                int digits = 0;
                while (digits < part.Length && char.IsDigit(part[digits])) digits++;
                int value;
                parts.Add(digits > 0 && int.TryParse(part.Substring(0, digits), NumberStyles.None, CultureInfo.InvariantCulture, out value) ? value : 0);
                if (digits < part.Length) break; // "1.0-beta": stop at the first non-numeric part
            }
            return parts.ToArray();
        }
    }

    /// <summary>Reads a client command body (type byte first) the way the client encoder wrote it.</summary>
    public class Reader
    {
        readonly byte[] data;
        int pos;
        public Reader(byte[] body) { data = body; pos = 1; }
        public byte Type { get { return data[0]; } }
        public byte Byte() { Need(1); return data[pos++]; }
        public short Short() { Need(2); short v = BitConverter.ToInt16(data, pos); pos += 2; return v; }
        public string Str()
        {
            int length = Short();
            if (length < 0) throw new FormatException("negative string length");
            Need(length);
            string s = Encoding.ASCII.GetString(data, pos, length);
            pos += length;
            return s;
        }
        void Need(int n) { if (pos + n > data.Length) throw new FormatException("command too short"); }
    }

    /// <summary>
    /// Builds one server frame: short body length, then the body (type byte + payload). It also keeps
    /// a short text of the values written, for the printed line.
    /// </summary>
    public class Writer
    {
        readonly List<byte> body = new List<byte>();
        readonly StringBuilder text = new StringBuilder();
        int values;
        public readonly byte type;
        /// <summary>When set, printed instead of the collected values (ROOM_STATE).</summary>
        public string label;

        public Writer(byte type) { this.type = type; body.Add(type); text.Append(Proto.ServerName(type)); }

        public Writer Byte(int v) { body.Add((byte) v); return Note(v.ToString(CultureInfo.InvariantCulture)); }
        public Writer Bool(bool v) { body.Add(v ? (byte) 1 : (byte) 0); return Note(v ? "true" : "false"); }
        public Writer Short(int v) { body.AddRange(BitConverter.GetBytes((short) v)); return Note(v.ToString(CultureInfo.InvariantCulture)); }
        public Writer Int(int v) { body.AddRange(BitConverter.GetBytes(v)); return Note(v.ToString(CultureInfo.InvariantCulture)); }
        public Writer Float(float v) { body.AddRange(BitConverter.GetBytes(v)); return Note(v.ToString("0.###", CultureInfo.InvariantCulture)); }
        /// <summary>A one-byte length and ASCII (the server side strings: tokens, names, product ids).</summary>
        public Writer Str1(string s)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(s ?? "");
            int length = Math.Min(bytes.Length, 255);
            body.Add((byte) length);
            for (int k = 0; k < length; k++) body.Add(bytes[k]);
            return Note("\"" + Encoding.ASCII.GetString(bytes, 0, length) + "\"");
        }

        /// <summary>Adds text to the printed line only; after 40 values the rest is cut short.</summary>
        public Writer Note(string s)
        {
            values++;
            if (values <= 40) text.Append(' ').Append(s);
            else if (values == 41) text.Append(" ...");
            return this;
        }

        public string Text { get { return label ?? text.ToString(); } }
        public int Length { get { return body.Count; } }

        public byte[] Frame()
        {
            if (body.Count > Proto.MAX_BODY) throw new InvalidOperationException("frame too long: " + Text);
            byte[] frame = new byte[body.Count + 2];
            BitConverter.GetBytes((short) body.Count).CopyTo(frame, 0);
            body.CopyTo(frame, 2);
            return frame;
        }
    }
}
