// The stand-in game server: one room and its rules. A classic room: an 11x11 board, spawns on free
// corners, movement, bombs and flames, bricks and powerups, damage, ghosts, health, overtime's falling
// rings and the round's end. A tutorial room: a 5-column corridor whose rows, bricks and foe appear
// as the player walks down it. Every decision is computed from what the users send and the board.
// Not thread-safe by itself: the Server calls it under its lock; tests call it directly and drive
// time with Tick(dt).
using System;
using System.Collections.Generic;
using System.Linq;

namespace GameServer
{
    public class Obj { public short id; public byte type; public int i, j; public bool destroyed; }
    public class Tile : Obj { public bool accessible = true; public bool activated; }
    public class Brick : Obj { }
    public class Bomb : Obj { public Player owner; public int reach; }
    public class Flame : Obj { public short origin; }
    /// <summary>A POWERUP (kind = powerup type) or the HEALTH; picked only once ready.</summary>
    public class Pickup : Obj { public byte kind; public float readyAt; public bool ready; }

    public class Player : Obj
    {
        public User user;
        public float x, y;                    // x: column, y: row, in cells (centre = index + 0.5)
        public byte direction, nextDirection; // moving direction / the one the client asks for
        public int hitpoints = 3;
        public bool ghost, inactive = true;
        public float ghostEnd;
        public int[] powerups = new int[3];   // BOMB, FLAME, SPEED counts
        public int bombsOut, gen, life;       // gen/life make stale activation/ghost timers harmless
        public int spawnI, spawnJ;
        public int Row { get { return (int) Math.Floor(y); } }
        public int Col { get { return (int) Math.Floor(x); } }
    }

    public class Room
    {
        public const float SPAWN_DELAY = 3f, ACTIVATE_DELAY = 2f, BOMB_DELAY = 2f, FLAME_DELAY = 0.07f, FLAME_TIME = 0.5f,
            INACTIVE_TIME = 1.5f, GHOST_TIME = 10f, POWERUP_DELAY = 1f, HEALTH_AT = 20f, HEALTH_DELAY = 5f, RING_PERIOD = 2f,
            SPEED = 3f, SPEED_BOOST = 0.25f, DROP_RATIO = 0.3f, STATE_DELAY = 0.05f;
        public const int MAX_HITPOINTS = 3, MAX_USERS = 4;
        static readonly int[] DI = { 0, 1, -1, 0, 0 }; // by direction: NONE, UP, DOWN, LEFT, RIGHT
        static readonly int[] DJ = { 0, 0, 0, -1, 1 };
        const float EPS = 0.001f;

        public readonly byte mode;
        public readonly Random random;
        public float overtimeSeconds;
        public float time;
        public bool ended, overtime;
        public int winnerPlayerId = -1;
        public int rows, cols;
        public Tile[,] tiles;
        public Brick[,] bricks;
        public Bomb[,] bombs;
        public readonly List<Obj> objects = new List<Obj>();       // live objects, in spawn order
        public readonly List<Player> players = new List<Player>(); // every player spawned here
        public readonly List<User> users = new List<User>();
        public int pendingSpawns;
        public User tutorialUser, foeUser;
        public Player foe;
        public int tutorialStage;
        short lastId;

        class Timer { public float at; public long seq; public Action action; }
        readonly List<Timer> timers = new List<Timer>();
        long timerSeq;

        public Room(byte mode, Random random = null, float overtimeSeconds = 60f)
        {
            this.mode = mode;
            this.random = random ?? new Random();
            this.overtimeSeconds = overtimeSeconds;
            if (mode == Proto.TUTORIAL)
            {
                SetSize(51, 5);
                for (int i = 0; i <= 14; i++)
                    for (int j = 0; j < cols; j++) Create(new Tile { type = Proto.TILE, i = i, j = j });
            }
            else
            {
                SetSize(11, 11);
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        bool pillar = i % 2 == 1 && j % 2 == 1;
                        Create(new Tile { type = Proto.TILE, i = i, j = j, accessible = !pillar });
                        bool nearCorner = (i <= 1 || i >= rows - 2) && (j <= 1 || j >= cols - 2);
                        if (!pillar && !nearCorner && this.random.NextDouble() < 0.5) Create(new Brick { type = Proto.BRICK, i = i, j = j });
                    }
                At(overtimeSeconds, StartOvertime);
                At(HEALTH_AT, SpawnHealth);
            }
        }

        /// <summary>
        /// Replaces the board (for tests): one string per row i, one char per column j: '.' floor,
        /// '#' pillar, 'b' brick on floor, ' ' no tile. Call before users join.
        /// </summary>
        public void Build(params string[] layout)
        {
            objects.Clear();
            SetSize(layout.Length, layout[0].Length);
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    char c = j < layout[i].Length ? layout[i][j] : ' ';
                    if (c == ' ') continue;
                    Create(new Tile { type = Proto.TILE, i = i, j = j, accessible = c != '#' });
                    if (c == 'b') Create(new Brick { type = Proto.BRICK, i = i, j = j });
                }
        }

        void SetSize(int r, int c)
        {
            rows = r; cols = c;
            tiles = new Tile[r, c]; bricks = new Brick[r, c]; bombs = new Bomb[r, c];
        }

        // ---- time -------------------------------------------------------------------------------

        /// <summary>Runs action delay seconds from now (timers due at the same time run in order).</summary>
        public void At(float delay, Action action) { timers.Add(new Timer { at = time + delay, seq = timerSeq++, action = action }); }

        /// <summary>Advances the room: due timers, then movement, pickups, catches, the end check, STATE_UPDATE.</summary>
        public void Tick(float dt)
        {
            if (ended) return;
            float end = time + dt;
            while (!ended)
            {
                Timer next = null;
                foreach (Timer t in timers)
                    if (t.at <= end && (next == null || t.at < next.at || (t.at == next.at && t.seq < next.seq))) next = t;
                if (next == null) break;
                timers.Remove(next);
                time = Math.Max(time, next.at);
                next.action();
            }
            if (ended) return;
            time = end;
            foreach (Player p in players.ToArray()) if (!p.destroyed) Move(p, dt);
            Interact();
            TutorialProgress();
            CheckEnd();
            if (!ended) SendStateUpdate();
        }

        // ---- users ------------------------------------------------------------------------------

        public bool Joinable { get { return mode == Proto.CLASSIC && !ended && users.Count < MAX_USERS; } }
        public int HumanCount { get { return users.Count(u => !u.serverSide); } }

        /// <summary>The joiner gets ROOM_USERS then ROOM_STATE, the others USER_JOIN; it spawns after the spawn delay.</summary>
        public void AddUser(User u)
        {
            byte index = 0;
            while (users.Any(v => v.roomUserId == index)) index++;
            u.roomUserId = index;
            u.room = this;
            u.player = null;
            users.Add(u);
            if (mode == Proto.TUTORIAL && tutorialUser == null) tutorialUser = u;

            var w = new Writer(Proto.ROOM_USERS);
            foreach (User v in users) WriteUser(w, v).Bool(v == u);
            u.Send(w);

            w = new Writer(Proto.ROOM_STATE).Byte(mode);
            foreach (Obj o in objects) WriteObject(w, o);
            w.label = "ROOM_STATE " + mode + " objects=" + objects.Count;
            u.Send(w);

            Broadcast(WriteUser(new Writer(Proto.USER_JOIN), u), u);

            pendingSpawns++;
            At(SPAWN_DELAY, () =>
            {
                pendingSpawns--;
                if (u.room == this && u.player == null) SpawnPlayerFor(u);
            });
        }

        /// <summary>ROOM_QUIT or a dropped connection: the player disappears for the others, USER_QUIT to all.</summary>
        public void RemoveUser(User u)
        {
            if (!users.Contains(u)) return;
            Player p = u.player;
            if (p != null && !p.destroyed)
            {
                CheckEnd(p); // a quit that ends the round sends ROOM_END first: the client cuts to no player that has disappeared
                Destroy(p, Proto.DISAPPEARED, -1, u);
            }
            Broadcast(new Writer(Proto.USER_QUIT).Int(u.id), null);
            users.Remove(u);
            u.room = null;
            u.player = null;
            if (HumanCount == 0) { ended = true; timers.Clear(); } // the room is closed
        }

        public void SetNextDirection(User u, byte direction)
        {
            Player p = u.player;
            if (p != null && !p.destroyed && direction <= Proto.RIGHT) p.nextDirection = direction;
        }

        public void Emote(User u, byte emoteId)
        {
            if (users.Contains(u)) Broadcast(new Writer(Proto.EMOTE_SEND).Int(u.id).Byte(emoteId), null);
        }

        void SpawnPlayerFor(User u)
        {
            int i, j;
            if (mode == Proto.TUTORIAL) { i = 12; j = 2; }
            else if (!FreeSpawnCell(out i, out j)) return;
            SpawnPlayer(u, i, j, MAX_HITPOINTS);
            if (mode == Proto.TUTORIAL)
            {
                // The guide line's path: odd rows first, so each even row joins its neighbours' ends.
                for (int r = 15; r <= 21; r += 2) SpawnRow(r);
                for (int r = 16; r <= 20; r += 2) SpawnRow(r);
            }
        }

        /// <summary>Spawns a player (inactive, activated after ACTIVATE_DELAY) at a cell centre.</summary>
        public Player SpawnPlayer(User u, int i, int j, int hitpoints = MAX_HITPOINTS)
        {
            var p = new Player { type = Proto.PLAYER, i = i, j = j, spawnI = i, spawnJ = j, user = u, x = j + 0.5f, y = i + 0.5f, hitpoints = hitpoints };
            u.player = p;
            players.Add(p);
            Spawn(p);
            MakeInactive(p, ACTIVATE_DELAY);
            return p;
        }

        bool FreeSpawnCell(out int i, out int j)
        {
            int[,] corners = { { 0, 0 }, { 0, cols - 1 }, { rows - 1, 0 }, { rows - 1, cols - 1 } };
            for (int pass = 0; pass < 2; pass++)
                for (int k = 0; k < 4; k++)
                {
                    i = corners[k, 0]; j = corners[k, 1];
                    int ci = i, cj = j;
                    bool taken = players.Any(p => !p.destroyed && ((pass == 0 && p.spawnI == ci && p.spawnJ == cj) || (p.Row == ci && p.Col == cj)));
                    if (!taken && Enterable(i, j)) return true;
                }
            for (i = 0; i < rows; i++)
                for (j = 0; j < cols; j++)
                    if (Enterable(i, j)) return true;
            i = j = -1;
            return false;
        }

        // ---- objects ----------------------------------------------------------------------------

        T Create<T>(T o) where T : Obj
        {
            if (o.id == 0) o.id = ++lastId;
            objects.Add(o);
            if (o is Tile) tiles[o.i, o.j] = (Tile) (object) o;
            else if (o is Brick) bricks[o.i, o.j] = (Brick) (object) o;
            else if (o is Bomb) bombs[o.i, o.j] = (Bomb) (object) o;
            return o;
        }

        T Spawn<T>(T o) where T : Obj
        {
            Create(o);
            Broadcast(WriteObject(new Writer(Proto.OBJECT_SPAWN), o), null);
            return o;
        }

        /// <summary>OBJECT_DESTROY to every user but except.</summary>
        void Destroy(Obj o, byte how, int interactor, User except = null)
        {
            if (o.destroyed) return;
            o.destroyed = true;
            objects.Remove(o);
            if (o is Tile && tiles[o.i, o.j] == o) tiles[o.i, o.j] = null;
            else if (o is Brick && bricks[o.i, o.j] == o) bricks[o.i, o.j] = null;
            else if (o is Bomb)
            {
                if (bombs[o.i, o.j] == o) bombs[o.i, o.j] = null;
                Bomb b = (Bomb) o;
                if (b.owner != null) b.owner.bombsOut--;
            }
            Broadcast(new Writer(Proto.OBJECT_DESTROY).Short(o.id).Short(interactor).Byte(how), except);
            if (o == foe && foe.ghost && how == Proto.DESTROYED)
                End(tutorialUser != null && tutorialUser.player != null ? tutorialUser.player.id : -1);
        }

        void Activate(Obj o)
        {
            Broadcast(new Writer(Proto.OBJECT_ACTIVATE).Short(o.id), null);
        }

        void MakeInactive(Player p, float seconds)
        {
            p.inactive = true;
            int gen = ++p.gen;
            At(seconds, () =>
            {
                if (p.destroyed || p.gen != gen || !p.inactive) return;
                p.inactive = false;
                Activate(p);
            });
        }

        public Tile TileAt(int i, int j) { return i >= 0 && j >= 0 && i < rows && j < cols ? tiles[i, j] : null; }
        public Brick BrickAt(int i, int j) { return TileAt(i, j) != null ? bricks[i, j] : null; }
        public Bomb BombAt(int i, int j) { return TileAt(i, j) != null ? bombs[i, j] : null; }
        public List<Flame> FlamesAt(int i, int j) { return objects.OfType<Flame>().Where(f => f.i == i && f.j == j).ToList(); }

        /// <summary>Whether a player may step into the cell: a floor tile without brick or bomb.</summary>
        public bool Enterable(int i, int j)
        {
            Tile t = TileAt(i, j);
            return t != null && t.accessible && bricks[i, j] == null && bombs[i, j] == null;
        }

        // ---- bombs and flames -------------------------------------------------------------------

        /// <summary>BOMB_PLACE: alive, not a ghost, under its bomb limit, no bomb on the cell.</summary>
        public bool PlaceBomb(User u)
        {
            Player p = u.player;
            if (ended || p == null || p.destroyed || p.ghost) return false;
            if (p.bombsOut >= 1 + p.powerups[Proto.P_BOMB] || TileAt(p.Row, p.Col) == null || bombs[p.Row, p.Col] != null) return false;
            AddBomb(p.Row, p.Col, p);
            return true;
        }

        /// <summary>Puts a bomb (owner may be null) that explodes after BOMB_DELAY.</summary>
        public Bomb AddBomb(int i, int j, Player owner, int reach = -1)
        {
            var b = new Bomb { type = Proto.BOMB, i = i, j = j, owner = owner };
            b.reach = reach >= 0 ? reach : 2 + (owner != null ? owner.powerups[Proto.P_FLAME] : 0);
            if (owner != null) owner.bombsOut++;
            Spawn(b);
            At(BOMB_DELAY, () => Explode(b));
            return b;
        }

        /// <summary>Destroys the bomb and starts its flames: the origin now, one cell per FLAME_DELAY on each arm.</summary>
        public void Explode(Bomb b)
        {
            if (b.destroyed) return;
            Destroy(b, Proto.DESTROYED, b.owner != null ? b.owner.id : -1);
            Flame origin = SpawnFlame(b.i, b.j, 0, b.owner);
            for (byte d = Proto.UP; d <= Proto.RIGHT; d++)
            {
                byte arm = d;
                At(FLAME_DELAY, () => Spread(b, origin.id, arm, 1));
            }
        }

        void Spread(Bomb b, short origin, byte d, int k)
        {
            int i = b.i + DI[d] * k, j = b.j + DJ[d] * k;
            Tile t = TileAt(i, j);
            if (t == null || !t.accessible) return;          // pillar, fallen tile or edge
            if (bombs[i, j] != null) { Explode(bombs[i, j]); return; } // chain: its own origin flame fills the cell
            SpawnFlame(i, j, origin, b.owner);
            if (bricks[i, j] != null) { DestroyBrick(bricks[i, j], b.owner); return; }
            if (k < b.reach) At(FLAME_DELAY, () => Spread(b, origin, d, k + 1));
        }

        Flame SpawnFlame(int i, int j, short origin, Player owner)
        {
            var f = new Flame { type = Proto.FLAME, i = i, j = j, id = ++lastId };
            f.origin = origin == 0 ? f.id : origin; // the first flame of a bomb is its own origin
            Spawn(f);
            At(FLAME_TIME, () => Destroy(f, Proto.DISAPPEARED, -1));
            Hit(i, j, owner);
            return f;
        }

        /// <summary>A flame appearing hurts the active players on its cell and destroys the active ghosts.</summary>
        void Hit(int i, int j, Player owner)
        {
            foreach (Player p in players.ToArray())
            {
                if (p.destroyed || p.inactive || p.Row != i || p.Col != j) continue;
                if (p.ghost) { Destroy(p, Proto.DESTROYED, owner != null ? owner.id : -1); continue; }
                p.hitpoints--;
                Broadcast(new Writer(Proto.OBJECT_DAMAGE).Short(p.id), null);
                if (p.hitpoints <= 0) TurnGhost(p, owner != null && !owner.destroyed ? owner.id : p.id, true);
                else MakeInactive(p, INACTIVE_TIME);
            }
        }

        void DestroyBrick(Brick br, Player owner)
        {
            Destroy(br, Proto.DESTROYED, owner != null ? owner.id : -1);
            if (random.NextDouble() < 1.0 / 3.0)
            {
                var pk = Spawn(new Pickup { type = Proto.POWERUP, i = br.i, j = br.j, kind = (byte) random.Next(3), readyAt = time + POWERUP_DELAY });
                At(POWERUP_DELAY, () => MakeReady(pk));
            }
        }

        void MakeReady(Pickup pk)
        {
            if (pk.destroyed) return;
            pk.ready = true;
            Activate(pk);
        }

        void SpawnHealth()
        {
            var free = new List<int[]>();
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    int ci = i, cj = j;
                    if (Enterable(i, j) && !objects.Any(o => (o is Pickup || o is Flame) && o.i == ci && o.j == cj)
                        && !players.Any(p => !p.destroyed && p.Row == ci && p.Col == cj)) free.Add(new[] { i, j });
                }
            if (free.Count == 0) return;
            int[] cell = free[random.Next(free.Count)];
            var h = Spawn(new Pickup { type = Proto.HEALTH, i = cell[0], j = cell[1], readyAt = time + HEALTH_DELAY });
            At(HEALTH_DELAY, () => MakeReady(h));
        }

        // ---- players ----------------------------------------------------------------------------

        void TurnGhost(Player p, int interactor, bool blownUp)
        {
            p.ghost = true;
            p.hitpoints = 0;
            p.ghostEnd = time + GHOST_TIME;
            Broadcast(new Writer(Proto.PLAYER_TURNED_GHOST).Short(p.id).Short(interactor).Float(GHOST_TIME).Bool(blownUp), null);
            MakeInactive(p, INACTIVE_TIME);
            int life = ++p.life;
            At(GHOST_TIME, () => { if (!p.destroyed && p.ghost && p.life == life) Destroy(p, Proto.DESTROYED, -1); });
        }

        /// <summary>Picks ready pickups under alive players; active ghosts catch active alive players on their cell.</summary>
        void Interact()
        {
            foreach (Player p in players.ToArray())
            {
                if (p.destroyed || p.ghost) continue;
                foreach (Pickup pk in objects.OfType<Pickup>().Where(o => o.ready && o.i == p.Row && o.j == p.Col).ToList())
                {
                    Destroy(pk, Proto.PICKED, p.id);
                    if (pk.type == Proto.HEALTH) { p.hitpoints = MAX_HITPOINTS; continue; }
                    p.powerups[pk.kind] = Math.Min(255, p.powerups[pk.kind] + 1);
                    Broadcast(new Writer(Proto.POWERUP_COUNT_CHANGE).Short(p.id).Byte(p.powerups[pk.kind]).Byte(pk.kind), null);
                }
            }
            foreach (Player g in players.ToArray())
            {
                if (g.destroyed || !g.ghost || g.inactive) continue;
                Player caught = players.FirstOrDefault(a => a != g && !a.destroyed && !a.ghost && !a.inactive && a.Row == g.Row && a.Col == g.Col);
                if (caught == null) continue;
                g.ghost = false;
                g.hitpoints = MAX_HITPOINTS;
                g.life++;
                Broadcast(new Writer(Proto.PLAYER_CAME_TO_LIFE).Short(g.id).Short(caught.id), null);
                MakeInactive(g, INACTIVE_TIME);
                TurnGhost(caught, g.id, false);
            }
        }

        static bool Vertical(byte d) { return d == Proto.UP || d == Proto.DOWN; }
        static float Centre(float c) { return (float) Math.Floor(c) + 0.5f; }
        static bool Opposite(byte a, byte b) { return a != b && Vertical(a) == Vertical(b) && a != Proto.NONE && b != Proto.NONE; }
        public float Speed(Player p) { return SPEED * (1 + SPEED_BOOST * p.powerups[Proto.P_SPEED]); }

        /// <summary>Whether the player is on the line of travel of d (centred on the other axis).</summary>
        bool Aligned(Player p, byte d)
        {
            float c = Vertical(d) ? p.x : p.y;
            return Math.Abs(c - Centre(c)) < EPS;
        }

        /// <summary>Distance to the next cell centre along d; 0 when the cell beyond the own centre blocks.</summary>
        float Reach(Player p, byte d)
        {
            float c = Vertical(d) ? p.y : p.x;
            int s = d == Proto.UP || d == Proto.RIGHT ? 1 : -1;
            float ahead = s * (Centre(c) - c);
            if (ahead > EPS) return ahead; // own centre still ahead: always allowed (walks off its own bomb too)
            return Enterable(p.Row + DI[d], p.Col + DJ[d]) ? 1 + ahead : 0;
        }

        /// <summary>
        /// Moves along direction; turns to nextDirection once on its line and the way is free (a
        /// perpendicular wish keeps the current direction until then); slides onto the line when stopped
        /// off it; stops when blocked or when nextDirection is NONE.
        /// </summary>
        public void Move(Player p, float dt)
        {
            float left = Speed(p) * dt;
            for (int guard = 0; guard < 8 && left > 1e-5f; guard++)
            {
                byte want = p.nextDirection, d = Proto.NONE;
                if (want == Proto.NONE) { p.direction = Proto.NONE; break; }
                if (Aligned(p, want) && Reach(p, want) > 0) d = want;
                else if (p.direction != Proto.NONE && p.direction != want && !Opposite(want, p.direction) && Reach(p, p.direction) > 0) d = p.direction;
                else if (!Aligned(p, want))
                    d = Vertical(want) ? (p.x < Centre(p.x) ? Proto.RIGHT : Proto.LEFT) : (p.y < Centre(p.y) ? Proto.UP : Proto.DOWN);
                if (d == Proto.NONE) { p.direction = Proto.NONE; break; }
                float dist = Reach(p, d), step = Math.Min(left, dist);
                int s = d == Proto.UP || d == Proto.RIGHT ? 1 : -1;
                if (Vertical(d))
                {
                    p.y += s * step;
                    if (step >= dist) p.y = Centre(p.y);
                    if (Aligned(p, d)) p.x = Centre(p.x);
                }
                else
                {
                    p.x += s * step;
                    if (step >= dist) p.x = Centre(p.x);
                    if (Aligned(p, d)) p.y = Centre(p.y);
                }
                left -= step;
                p.direction = d;
            }
            if (Math.Abs(p.x - Centre(p.x)) < EPS) p.x = Centre(p.x);
            if (Math.Abs(p.y - Centre(p.y)) < EPS) p.y = Centre(p.y);
            p.i = p.Row;
            p.j = p.Col;
        }

        // ---- overtime, end, tutorial ------------------------------------------------------------

        void StartOvertime()
        {
            overtime = true;
            Broadcast(new Writer(Proto.ROOM_OVERTIME), null);
            At(RING_PERIOD, () => ActivateRing(0));
        }

        List<Tile> Ring(int k)
        {
            var ring = new List<Tile>();
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    if (tiles[i, j] != null && Math.Min(Math.Min(i, j), Math.Min(rows - 1 - i, cols - 1 - j)) == k) ring.Add(tiles[i, j]);
            return ring;
        }

        void ActivateRing(int k)
        {
            if (k > (Math.Min(rows, cols) - 1) / 2) return;
            foreach (Tile t in Ring(k)) { t.activated = true; Activate(t); }
            At(RING_PERIOD, () => FallRing(k));
            At(RING_PERIOD, () => ActivateRing(k + 1));
        }

        void FallRing(int k)
        {
            foreach (Tile t in Ring(k))
            {
                foreach (Player p in players.Where(p => !p.destroyed && p.Row == t.i && p.Col == t.j).ToList()) Destroy(p, Proto.FELL, -1);
                foreach (Obj o in objects.Where(o => !(o is Tile) && !(o is Player) && o.i == t.i && o.j == t.j).ToList()) Destroy(o, Proto.FELL, -1);
                Destroy(t, Proto.FELL, -1);
            }
        }

        /// <summary>
        /// Classic: ends when it has had two players and at most one is in play (alive or ghost; a
        /// joined user waiting to spawn counts), or when none is. Winner: the one left unless a ghost.
        /// A leaving player counts as out already.
        /// </summary>
        public void CheckEnd(Player leaving = null)
        {
            if (ended || mode != Proto.CLASSIC) return;
            int inPlay = players.Count(p => !p.destroyed && p != leaving) + pendingSpawns;
            if ((players.Count >= 2 && inPlay <= 1) || (players.Count >= 1 && inPlay == 0))
            {
                Player left = players.FirstOrDefault(p => !p.destroyed && p != leaving);
                End(left != null && !left.ghost ? left.id : -1);
            }
        }

        void End(int winner)
        {
            if (ended) return;
            ended = true;
            winnerPlayerId = winner;
            timers.Clear();
            Broadcast(new Writer(Proto.ROOM_END).Short(winner), null);
        }

        void TutorialProgress()
        {
            if (mode != Proto.TUTORIAL || tutorialUser == null || tutorialUser.player == null || tutorialUser.player.destroyed) return;
            int row = tutorialUser.player.Row;
            if (tutorialStage == 0 && row >= 21)
            {
                tutorialStage = 1;
                for (int r = 22; r <= 32; r++) SpawnRow(r);
            }
            if (tutorialStage == 1 && row >= 24)
            {
                tutorialStage = 2;
                for (int r = 33; r <= 50; r++)
                    for (int j = 0; j < cols; j++)
                    {
                        bool pillar = r == 35 && j != cols / 2;
                        Spawn(new Tile { type = Proto.TILE, i = r, j = j, accessible = !pillar });
                        if (r == 33 || (r == 35 && j == cols / 2)) Spawn(new Brick { type = Proto.BRICK, i = r, j = j });
                    }
            }
            if (tutorialStage == 2 && row > 36)
            {
                tutorialStage = 3;
                foeUser = new User("Foe", false) { serverSide = true };
                byte index = 0;
                while (users.Any(v => v.roomUserId == index)) index++;
                foeUser.roomUserId = index;
                foeUser.room = this;
                users.Add(foeUser);
                Broadcast(WriteUser(new Writer(Proto.USER_JOIN), foeUser), foeUser);
                foe = SpawnPlayer(foeUser, 45, cols / 2, 2);
            }
        }

        void SpawnRow(int r)
        {
            for (int j = 0; j < cols; j++) Spawn(new Tile { type = Proto.TILE, i = r, j = j });
        }

        // ---- output -----------------------------------------------------------------------------

        void Broadcast(Writer w, User except)
        {
            foreach (User u in users.ToArray()) if (u != except) u.Send(w);
        }

        void SendStateUpdate()
        {
            var w = new Writer(Proto.STATE_UPDATE);
            int n = 0;
            foreach (Player p in players)
            {
                if (p.destroyed) continue;
                w.Short(p.id).Float(p.x).Float(p.y).Byte(p.direction).Byte(p.nextDirection).Byte(p.hitpoints);
                n++;
            }
            if (n > 0) Broadcast(w, null);
        }

        static Writer WriteUser(Writer w, User u)
        {
            return w.Int(u.id).Byte(u.roomUserId).Str1(u.name ?? "");
        }

        Writer WriteObject(Writer w, Obj o)
        {
            w.Note(Proto.ModelNames[o.type]).Short(o.id).Byte(o.type).Int(o.i).Int(o.j);
            switch (o.type)
            {
                case Proto.TILE:
                    Tile t = (Tile) o;
                    w.Bool(t.accessible).Bool(!t.activated);
                    break;
                case Proto.PLAYER:
                    Player p = (Player) o;
                    w.Int(p.user.id).Float(p.ghost ? Math.Max(0, p.ghostEnd - time) : 0).Float(p.x).Float(p.y).Bool(p.ghost).Bool(p.inactive);
                    foreach (int count in p.powerups) w.Byte(count);
                    break;
                case Proto.BOMB:
                    Bomb b = (Bomb) o;
                    w.Short(b.owner != null ? b.owner.id : -1);
                    break;
                case Proto.FLAME:
                    w.Short(((Flame) o).origin);
                    break;
                case Proto.POWERUP:
                    Pickup pk = (Pickup) o;
                    w.Float(Math.Max(0, pk.readyAt - time)).Float(pk.j + 0.5f).Float(pk.i + 0.5f).Byte(pk.kind);
                    break;
                case Proto.HEALTH:
                    Pickup h = (Pickup) o;
                    w.Float(Math.Max(0, h.readyAt - time));
                    break;
            }
            return w;
        }
    }
}
