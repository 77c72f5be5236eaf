// The stand-in game server: the listener, the connections (raw TCP frames, or the same frames inside
// WebSocket binary messages on the same port), users, authorizing, billing, and the 0.05 s game loop.
// All room logic runs under one lock (Server.sync).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GameServer
{
    /// <summary>
    /// A user. Frames go to its connection; a user without one (a test's fake user) keeps them in
    /// captured, when that list is set. serverSide users (the tutorial foe) get nothing.
    /// </summary>
    public class User
    {
        static int lastId;
        public readonly int id;
        public string name = "", token;
        public byte roomUserId;
        public bool serverSide;
        public Room room;
        public Player player;
        public Connection connection;
        public readonly List<byte[]> captured;
        public Action<string> print = Console.WriteLine;

        public User(string name = "", bool capture = true)
        {
            id = Interlocked.Increment(ref lastId);
            this.name = name;
            if (capture) captured = new List<byte[]>();
        }

        public void Send(Writer w)
        {
            if (serverSide || (connection == null && captured == null) || (connection != null && connection.Closed)) return;
            byte[] frame = w.Frame();
            if (w.type != Proto.STATE_UPDATE && print != null) print("send " + id + " " + w.Text);
            if (connection != null) connection.Send(frame);
            else lock (captured) captured.Add(frame);
        }

        /// <summary>Bodies (type byte + payload) of the captured frames of one type.</summary>
        public List<byte[]> Bodies(byte type)
        {
            lock (captured) return captured.Where(f => f[2] == type).Select(f => f.Skip(2).ToArray()).ToList();
        }
    }

    public class ReceivedCommand
    {
        public int userId;
        public byte type;
        public byte[] body;   // type byte + payload, as the client framed it
        public override string ToString() { return userId + " " + Proto.ClientName(type); }
    }

    public class Server
    {
        public readonly object sync = new object();
        public int port;
        public string minVersion;
        public float overtimeSeconds;
        /// <summary>Billing stand-in: PURCHASE_REQUEST is refused unless a test sets this.</summary>
        public bool approvePurchases;
        public readonly List<Room> rooms = new List<Room>();
        public readonly Dictionary<string, List<string>> purchases = new Dictionary<string, List<string>>();
        public Random seeds;

        readonly List<Connection> connections = new List<Connection>();
        readonly List<string> printed = new List<string>();
        readonly List<ReceivedCommand> received = new List<ReceivedCommand>();
        TcpListener listener;
        Thread acceptThread, loopThread;
        volatile bool running;

        public Server(int port = 8888, string minVersion = "0", float overtimeSeconds = 60f, int? seed = null)
        {
            this.port = port;
            this.minVersion = minVersion;
            this.overtimeSeconds = overtimeSeconds;
            seeds = seed.HasValue ? new Random(seed.Value) : new Random();
        }

        /// <summary>Listens on 127.0.0.1:port (0 picks a free port, read back from port) and starts the loop.</summary>
        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            port = ((IPEndPoint) listener.LocalEndpoint).Port;
            running = true;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "accept" };
            loopThread = new Thread(GameLoop) { IsBackground = true, Name = "game loop" };
            acceptThread.Start();
            loopThread.Start();
            Print("listening on 127.0.0.1:" + port + " min-version=" + minVersion + " overtime=" + overtimeSeconds);
        }

        /// <summary>Stops listening and closes every connection at once (clients see a dropped connection).</summary>
        public void Stop()
        {
            if (!running) return;
            running = false;
            try { listener.Stop(); } catch (Exception) { }
            Connection[] open;
            lock (sync) open = connections.ToArray();
            foreach (Connection c in open) c.Close();
            if (loopThread != null) loopThread.Join(1000);
            if (acceptThread != null) acceptThread.Join(1000);
            Print("stopped");
        }

        public void Print(string line)
        {
            Console.WriteLine(line);
            lock (printed)
            {
                printed.Add(line);
                if (printed.Count > 20000) printed.RemoveRange(0, 10000);
            }
        }

        /// <summary>A copy of the lines printed so far.</summary>
        public List<string> Printed() { lock (printed) return new List<string>(printed); }

        /// <summary>A copy of every client command received so far.</summary>
        public List<ReceivedCommand> Received() { lock (received) return new List<ReceivedCommand>(received); }

        void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { break; }
                var c = new Connection(this, client);
                lock (sync)
                {
                    if (!running) { c.Close(); break; }
                    connections.Add(c);
                }
                new Thread(c.Run) { IsBackground = true, Name = "connection " + c.user.id }.Start();
            }
        }

        void GameLoop()
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (running)
            {
                double wait = last + Room.STATE_DELAY - clock.Elapsed.TotalSeconds;
                if (wait > 0) { Thread.Sleep(TimeSpan.FromSeconds(wait)); continue; }
                double now = clock.Elapsed.TotalSeconds;
                float dt = (float) Math.Min(now - last, 0.25);
                last = now;
                lock (sync) { if (running) TickRooms(dt); }
            }
        }

        /// <summary>One tick of every room; closed rooms are dropped.</summary>
        public void TickRooms(float dt)
        {
            lock (sync)
            {
                foreach (Room room in rooms.ToArray())
                    if (!room.ended)
                        try { room.Tick(dt); }
                        catch (Exception e) { Print("room error: " + e); }
                rooms.RemoveAll(r => r.HumanCount == 0);
            }
        }

        internal User NewConnectionUser(Connection c)
        {
            return new User("", false) { connection = c, print = Print };
        }

        internal void Dropped(Connection c)
        {
            lock (sync)
            {
                if (!connections.Remove(c)) return;
                Print("drop " + c.user.id);
                QuitRoom(c.user);
            }
        }

        /// <summary>Handles one client command body (type byte + payload), as read off a frame.</summary>
        public void HandleCommand(User u, byte[] body)
        {
            lock (sync)
            {
                lock (received) received.Add(new ReceivedCommand { userId = u.id, type = body[0], body = body });
                try { Dispatch(u, new Reader(body)); }
                catch (Exception e) { Print("recv " + u.id + " " + Proto.ClientName(body[0]) + " bad command: " + e.Message); }
            }
        }

        void Dispatch(User u, Reader r)
        {
            string head = "recv " + u.id + " " + Proto.ClientName(r.Type);
            switch (r.Type)
            {
                case Proto.PING:
                    Print(head);
                    break;
                case Proto.AUTHORIZE:
                {
                    r.Short(); // the block length
                    string version = r.Str(), token = r.Str(), googlePlayId = r.Str(), gameCenterId = r.Str();
                    Print(head + " version=" + version + " token=" + token + " googlePlayId=" + googlePlayId + " gameCenterId=" + gameCenterId);
                    if (Proto.CompareVersions(version, minVersion) < 0) { u.Send(new Writer(Proto.USER_OLDER_VERSION)); break; }
                    if (string.IsNullOrEmpty(token)) token = Guid.NewGuid().ToString("N");
                    u.token = token;
                    var meta = new Writer(Proto.METADATA).Float(Room.SPEED_BOOST).Float(Room.DROP_RATIO).Float(Room.SPAWN_DELAY)
                        .Float(Room.FLAME_DELAY).Float(Room.STATE_DELAY);
                    for (byte t = Proto.TILE; t <= Proto.PLAYER; t++) meta.Byte(t == Proto.PLAYER ? Room.MAX_HITPOINTS : t == Proto.BRICK ? 1 : 0);
                    u.Send(meta);
                    var owned = new Writer(Proto.USER_PURCHASES);
                    List<string> products;
                    if (purchases.TryGetValue(token, out products)) foreach (string product in products) owned.Str1(product).Bool(true);
                    u.Send(owned);
                    u.Send(new Writer(Proto.USER_AUTHORIZE).Str1(token));
                    break;
                }
                case Proto.ROOM_JOIN:
                {
                    byte mode = r.Byte();
                    string name = r.Str();
                    Print(head + " mode=" + mode + " username=" + name);
                    u.name = name;
                    JoinRoom(u, mode);
                    break;
                }
                case Proto.ROOM_QUIT:
                    Print(head);
                    QuitRoom(u);
                    break;
                case Proto.DIRECTION_CHANGE:
                {
                    byte direction = r.Byte();
                    Print(head + " direction=" + direction);
                    if (u.room != null) u.room.SetNextDirection(u, direction);
                    break;
                }
                case Proto.BOMB_PLACE:
                    Print(head);
                    if (u.room != null) u.room.PlaceBomb(u);
                    break;
                case Proto.C_EMOTE_SEND:
                {
                    byte emote = r.Byte();
                    Print(head + " emoteId=" + emote);
                    if (u.room != null) u.room.Emote(u, emote);
                    break;
                }
                case Proto.PURCHASE_REQUEST:
                {
                    byte store = r.Byte();
                    string transactionId = r.Str(), payload = r.Str();
                    Print(head + " store=" + store + " transactionId=" + transactionId + " payload=" + (payload.Length > 120 ? payload.Substring(0, 120) + "..." : payload));
                    ProcessPurchase(u, transactionId);
                    break;
                }
                case Proto.ERROR_REPORT:
                {
                    string version = r.Str(), platform = r.Str(), device = r.Str(), title = r.Str(), content = r.Str();
                    Print(head + " version=" + version + " platform=" + platform + " device=" + device + " title=" + title
                        + " content=" + content.Replace("\r", "\\r").Replace("\n", "\\n"));
                    break;
                }
                default:
                    Print(head + " ignored");
                    break;
            }
        }

        /// <summary>The billing stand-in: unpaid unless approvePurchases; approved ones are kept for the token.</summary>
        public void ProcessPurchase(User u, string transactionId)
        {
            lock (sync)
            {
                var w = new Writer(Proto.PURCHASE_PROCESS).Str1(transactionId).Bool(approvePurchases);
                if (approvePurchases)
                {
                    w.Str1(Proto.REMOVE_ADS_PRODUCT).Bool(true);
                    if (u.token != null)
                    {
                        if (!purchases.ContainsKey(u.token)) purchases[u.token] = new List<string>();
                        if (!purchases[u.token].Contains(Proto.REMOVE_ADS_PRODUCT)) purchases[u.token].Add(Proto.REMOVE_ADS_PRODUCT);
                    }
                }
                u.Send(w);
            }
        }

        /// <summary>CLASSIC: an open classic room (not ended, under 4 users), else a new one. TUTORIAL: always a new room.</summary>
        public Room JoinRoom(User u, byte mode)
        {
            lock (sync)
            {
                if (u.room != null) QuitRoom(u);
                mode = mode == Proto.TUTORIAL ? Proto.TUTORIAL : Proto.CLASSIC;
                Room room = mode == Proto.CLASSIC ? rooms.FirstOrDefault(x => x.Joinable) : null;
                if (room == null)
                {
                    room = new Room(mode, new Random(seeds.Next()), overtimeSeconds);
                    rooms.Add(room);
                }
                room.AddUser(u);
                return room;
            }
        }

        public void QuitRoom(User u)
        {
            lock (sync)
            {
                Room room = u.room;
                if (room == null) return;
                room.RemoveUser(u);
                if (room.HumanCount == 0) rooms.Remove(room);
            }
        }
    }

    /// <summary>
    /// One client socket. The first two bytes decide the transport: "GE" (of "GET ") is a WebSocket
    /// upgrade (a frame length never has 0x45 as its high byte, as frames are at most 8192 bytes);
    /// anything else is a raw frame length.
    /// </summary>
    public class Connection
    {
        const string WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        readonly Server server;
        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly object writeLock = new object();
        public readonly User user;
        public bool webSocket;
        volatile bool closed;
        public bool Closed { get { return closed; } }

        public Connection(Server server, TcpClient client)
        {
            this.server = server;
            this.client = client;
            client.NoDelay = true;
            client.SendTimeout = 5000;
            stream = client.GetStream();
            user = server.NewConnectionUser(this);
        }

        public void Run()
        {
            try
            {
                byte[] head = Read(2);
                if (head[0] == 'G' && head[1] == 'E')
                {
                    if (!Handshake(head)) return;
                    webSocket = true;
                    server.Print("connect " + user.id + " websocket");
                    ReadWebSocket();
                }
                else
                {
                    server.Print("connect " + user.id + " tcp");
                    ReadTcp(head);
                }
            }
            catch (Exception) { }
            finally
            {
                Close();
                server.Dropped(this);
            }
        }

        public void Close()
        {
            closed = true;
            try { client.Close(); } catch (Exception) { }
        }

        /// <summary>Sends one server frame in one write (inside one binary message on WebSocket).</summary>
        public void Send(byte[] frame)
        {
            if (closed) return;
            byte[] data = webSocket ? WebSocketFrame(0x2, frame) : frame;
            lock (writeLock)
            {
                try { stream.Write(data, 0, data.Length); }
                catch (Exception) { Close(); }
            }
        }

        byte[] Read(int n)
        {
            byte[] buffer = new byte[n];
            stream.ReadExactly(buffer, 0, n);
            return buffer;
        }

        void ReadTcp(byte[] lengthBytes)
        {
            while (!closed)
            {
                int length = BitConverter.ToInt16(lengthBytes, 0);
                if (length < 1 || length > Proto.MAX_BODY) throw new InvalidDataException("bad frame length " + length);
                server.HandleCommand(user, Read(length));
                lengthBytes = Read(2);
            }
        }

        bool Handshake(byte[] head)
        {
            var request = new List<byte>(head);
            while (request.Count < 4 || !(request[request.Count - 4] == '\r' && request[request.Count - 3] == '\n'
                && request[request.Count - 2] == '\r' && request[request.Count - 1] == '\n'))
            {
                if (request.Count > 16384) throw new InvalidDataException("request too long");
                request.Add(Read(1)[0]);
            }
            string key = null, protocol = null;
            foreach (string line in Encoding.ASCII.GetString(request.ToArray()).Split("\r\n"))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string name = line.Substring(0, colon).Trim().ToLowerInvariant(), value = line.Substring(colon + 1).Trim();
                if (name == "sec-websocket-key") key = value;
                if (name == "sec-websocket-protocol") protocol = value.Split(',')[0].Trim();
            }
            string response;
            if (key == null) response = "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
            else
            {
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + WS_GUID)));
                response = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept
                    + "\r\n" + (protocol != null ? "Sec-WebSocket-Protocol: " + protocol + "\r\n" : "") + "\r\n";
            }
            byte[] bytes = Encoding.ASCII.GetBytes(response);
            lock (writeLock) stream.Write(bytes, 0, bytes.Length);
            return key != null;
        }

        /// <summary>Client frames (masked) carry game frames in binary messages, possibly several per message.</summary>
        void ReadWebSocket()
        {
            var message = new List<byte>();
            var pending = new List<byte>();
            int opcode = 0;
            while (!closed)
            {
                byte[] h = Read(2);
                bool fin = (h[0] & 0x80) != 0, masked = (h[1] & 0x80) != 0;
                int op = h[0] & 0x0F;
                long length = h[1] & 0x7F;
                if (length == 126) { byte[] e = Read(2); length = (e[0] << 8) | e[1]; }
                else if (length == 127) { byte[] e = Read(8); length = 0; foreach (byte b in e) length = (length << 8) | b; }
                if (length > (1 << 20)) throw new InvalidDataException("message too long");
                byte[] mask = masked ? Read(4) : null;
                byte[] payload = Read((int) length);
                if (masked) for (int k = 0; k < payload.Length; k++) payload[k] ^= mask[k % 4];
                switch (op)
                {
                    case 0x8: // close: answer with the same code, then end
                        lock (writeLock)
                        {
                            byte[] close = WebSocketFrame(0x8, payload.Take(2).ToArray());
                            try { stream.Write(close, 0, close.Length); } catch (Exception) { }
                        }
                        return;
                    case 0x9:
                        lock (writeLock) { byte[] pong = WebSocketFrame(0xA, payload); stream.Write(pong, 0, pong.Length); }
                        break;
                    case 0xA:
                        break;
                    default: // 0 continuation, 1 text, 2 binary
                        if (op != 0) opcode = op;
                        message.AddRange(payload);
                        if (!fin) break;
                        if (opcode == 0x2) pending.AddRange(message);
                        message.Clear();
                        while (pending.Count >= 2)
                        {
                            int frameLength = BitConverter.ToInt16(new[] { pending[0], pending[1] }, 0);
                            if (frameLength < 1 || frameLength > Proto.MAX_BODY) throw new InvalidDataException("bad frame length " + frameLength);
                            if (pending.Count < 2 + frameLength) break;
                            byte[] body = pending.GetRange(2, frameLength).ToArray();
                            pending.RemoveRange(0, 2 + frameLength);
                            server.HandleCommand(user, body);
                        }
                        break;
                }
            }
        }

        static byte[] WebSocketFrame(int opcode, byte[] payload)
        {
            int headerLength = payload.Length < 126 ? 2 : payload.Length <= 0xFFFF ? 4 : 10;
            byte[] data = new byte[headerLength + payload.Length];
            data[0] = (byte) (0x80 | opcode);
            if (headerLength == 2) data[1] = (byte) payload.Length;
            else if (headerLength == 4) { data[1] = 126; data[2] = (byte) (payload.Length >> 8); data[3] = (byte) payload.Length; }
            else { data[1] = 127; for (int k = 0; k < 8; k++) data[9 - k] = (byte) ((long) payload.Length >> (8 * k)); }
            payload.CopyTo(data, headerLength);
            return data;
        }
    }
}
