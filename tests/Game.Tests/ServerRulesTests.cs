// Rule tests of the stand-in game server (stubs/GameServer): rooms are driven in-process with
// Tick(dt) and fake users whose outgoing frames are captured.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameServer;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The rooms here run without any client. Tests call Tick themselves and read the bodies
    /// captured on each user.
    /// </summary>
    public class ServerRulesTests
    {
        static void Run(Room room, float seconds)
        {
            // Ticks in whole STATE_DELAY steps until the given seconds are covered. The 0.001
            // slack keeps accumulated float error from adding an extra step when the seconds are
            // an exact multiple of the step.
            for (float t = 0; t < seconds - 0.001f; t += Room.STATE_DELAY) room.Tick(Room.STATE_DELAY);
        }

        static Room Board(params string[] layout)
        {
            // Seed 1 fixes the random draws, and an overtime of 1000 seconds keeps overtime out of
            // every test.
            var room = new Room(Proto.CLASSIC, new Random(1), 1000f);
            room.Build(layout);
            return room;
        }

        /// <summary>A fake user in the room with its player spawned at (i, j) and already active.</summary>
        static Player Put(Room room, int i, int j)
        {
            var user = new User("p" + i + j);
            room.AddUser(user);
            Player p = room.SpawnPlayer(user, i, j);
            // A spawned player starts inactive. Clearing the flag lets it move and be hit from the
            // first tick.
            p.inactive = false;
            return p;
        }

        /// <summary>Encodes a client command body the way ClientCommandEncodeHandler does.</summary>
        static byte[] Body(byte type, params object[] values)
        {
            var bytes = new List<byte> { type };
            foreach (object v in values)
            {
                // Each string is written as a two-byte length from BitConverter followed by its
                // ASCII bytes. For example, Body(5, "ab") gives 5, 2, 0, 97, 98. Byte arrays go in
                // unchanged; any other value is unboxed as a byte, so a boxed int throws
                // InvalidCastException.
                if (v is string s) { bytes.AddRange(BitConverter.GetBytes((short) s.Length)); bytes.AddRange(Encoding.ASCII.GetBytes(s)); }
                else if (v is byte[] raw) bytes.AddRange(raw);
                else bytes.Add((byte) v);
            }
            return bytes.ToArray();
        }

        static byte[] Authorize(string version, string token)
        {
            // Writes version, token and two empty strings, then drops the leading 0 placeholder
            // type. For "1.0" and an empty token the block is 5 + 2 + 2 + 2 = 11 bytes, and that
            // length goes in front as a short.
            byte[] block = Body(0, version, token, "", "").Skip(1).ToArray();
            return Body(Proto.AUTHORIZE, BitConverter.GetBytes((short) block.Length), block);
        }

        [Fact]
        public void ExplosionReachesTwoCellsStopsAtPillarsAndBricksAndBurnsTheFirstBrick()
        {
            Room room = Board(
                "..b....",
                "..#....",
                ".......",
                "..b....",
                "..b....");
            // The bomb has no owner. Its fuse runs 2 s, so 2.2 s covers the explosion while the
            // flames are still alive.
            room.AddBomb(2, 2, null);
            Run(room, 2.2f);

            Flame origin = Assert.Single(room.FlamesAt(2, 2));
            Assert.Equal(origin.id, origin.origin);
            // The left and right arms are full at reach 2. The up arm ends on the brick at (3, 2)
            // and still gets a flame there.
            foreach (var cell in new[] { (2, 3), (2, 4), (2, 1), (2, 0), (3, 2) })
                Assert.Equal(origin.id, Assert.Single(room.FlamesAt(cell.Item1, cell.Item2)).origin);
            Assert.Empty(room.FlamesAt(2, 5));   // beyond the reach of 2
            Assert.Empty(room.FlamesAt(1, 2));   // pillar
            Assert.Null(room.BrickAt(3, 2));     // the brick hit is destroyed and stops the arm
            Assert.NotNull(room.BrickAt(4, 2));
            // The brick on (4, 2) lies behind the burned one, and the brick on (0, 2) lies behind
            // the pillar, so both remain.
            Assert.NotNull(room.BrickAt(0, 2));

            Run(room, 0.5f);
            // Half a second later all the flames are gone.
            Assert.Empty(room.objects.OfType<Flame>());
        }

        [Fact]
        public void AFlameReachingABombMakesItExplodeAtOnce()
        {
            Room room = Board("......");
            room.AddBomb(0, 0, null);
            Run(room, 1.0f);
            Bomb second = room.AddBomb(0, 2, null); // would explode at 3.0 s on its own
            // The first bomb's arm reaches (0, 2) at 2.0 s. That sets off the second bomb early,
            // and its flames then take the id of the flame on (0, 2) as their origin.
            Run(room, 1.4f);

            Assert.True(second.destroyed);
            Flame chained = Assert.Single(room.FlamesAt(0, 4)); // the second bomb's own arm
            Assert.Equal(Assert.Single(room.FlamesAt(0, 2)).id, chained.origin);
        }

        [Fact]
        public void AFlameTurnsALastHitpointPlayerIntoAGhostThatCatchesAnAlivePlayer()
        {
            Room room = Board("....");
            Player alive = Put(room, 0, 0), ghost = Put(room, 0, 3);
            ghost.hitpoints = 1;
            room.AddBomb(0, 3, alive);
            Run(room, 2.1f);

            Assert.True(ghost.ghost);
            byte[] turned = alive.user.Bodies(Proto.PLAYER_TURNED_GHOST).Single();
            // Body layout: byte 0 is the type, bytes 1 to 2 hold the ghost's id, bytes 3 to 4 the
            // id of the one who caused it, and byte 9 the cause.
            Assert.Equal(ghost.id, BitConverter.ToInt16(turned, 1));
            Assert.Equal(alive.id, BitConverter.ToInt16(turned, 3));   // by the bomb's owner
            Assert.Equal(1, turned[9]);                                // blown up

            ghost.nextDirection = Proto.LEFT;                          // walks to the alive player
            Run(room, 2.0f);

            Assert.False(ghost.ghost);
            // Catching an alive player restores the ghost to 3 hitpoints and turns the caught
            // player into a ghost.
            Assert.Equal(3, ghost.hitpoints);
            Assert.True(alive.ghost);
            byte[] life = alive.user.Bodies(Proto.PLAYER_CAME_TO_LIFE).Single();
            Assert.Equal(ghost.id, BitConverter.ToInt16(life, 1));
            Assert.Equal(alive.id, BitConverter.ToInt16(life, 3));
            byte[] caught = alive.user.Bodies(Proto.PLAYER_TURNED_GHOST).Last();
            Assert.Equal(alive.id, BitConverter.ToInt16(caught, 1));
            Assert.Equal(ghost.id, BitConverter.ToInt16(caught, 3));
            Assert.Equal(0, caught[9]);                                // caught, not blown up
        }

        [Fact]
        public void TheRoundEndsWhenOneOfTwoPlayersIsLeftAndTheWinnerIsNoGhost()
        {
            Room room = Board("...", "...");
            Player a = Put(room, 0, 0), b = Put(room, 1, 2);
            Run(room, 3.1f);
            // With both players in, the round goes on past 3.1 s.
            Assert.False(room.ended);

            room.RemoveUser(b.user);
            Run(room, 0.05f);
            Assert.True(room.ended);
            // A single tick after the removal ends the round, and ROOM_END carries the winner's id
            // in bytes 1 to 2.
            Assert.Equal(a.id, BitConverter.ToInt16(a.user.Bodies(Proto.ROOM_END).Single(), 1));

            room = Board("...", "...");
            a = Put(room, 0, 0);
            b = Put(room, 1, 2);
            Run(room, 3.1f);
            a.ghost = true;
            room.RemoveUser(b.user);
            Run(room, 0.05f);
            Assert.Equal(-1, room.winnerPlayerId);                     // the one left is a ghost
        }

        [Fact]
        public void ALonePlayerRoundEndsWithoutWinnerWhenItsGhostRunsOut()
        {
            Room room = Board("...");
            Player a = Put(room, 0, 0);
            a.hitpoints = 1;
            room.AddBomb(0, 0, a);
            Run(room, 2.1f);
            Assert.True(a.ghost);
            Assert.False(room.ended);
            // Ten more seconds outlast the ghost time. The lone player is destroyed and the round
            // ends with -1 as winner.
            Run(room, 10.0f);
            Assert.True(a.destroyed);
            Assert.True(room.ended);
            Assert.Equal(-1, room.winnerPlayerId);
        }

        [Fact]
        public void MovementStopsAtBricksPillarsBombsAndTheEdgeButLeavesTheOwnBomb()
        {
            Room room = Board(
                "..b",
                "#..");
            Player p = Put(room, 0, 0);

            p.nextDirection = Proto.UP;        // pillar at (1, 0)
            Run(room, 0.5f);
            // y = 0.5 is the centre of row 0, so the player never left its cell.
            Assert.Equal(0.5f, p.y);
            p.nextDirection = Proto.RIGHT;     // brick at (0, 2): stops on the centre of (0, 1)
            Run(room, 1.0f);
            // Starting from x = 0.5, the player stops on the centre of column 1, and its direction
            // is reset to NONE.
            Assert.Equal(1.5f, p.x);
            Assert.Equal(Proto.NONE, p.direction);
            p.nextDirection = Proto.DOWN;      // the board's edge
            Run(room, 0.5f);
            Assert.Equal(0.5f, p.y);

            // The bomb goes on (0, 1), the player's cell.
            Assert.True(room.PlaceBomb(p.user));
            p.nextDirection = Proto.UP;        // walks off its own bomb
            Run(room, 0.5f);
            Assert.Equal(1.5f, p.y);
            p.nextDirection = Proto.DOWN;      // but cannot walk back onto it
            Run(room, 0.3f);
            Assert.Equal(1.5f, p.y);
            p.nextDirection = Proto.LEFT;      // pillar at (1, 0)
            Run(room, 0.3f);
            Assert.Equal(1.5f, p.x);
        }

        [Fact]
        public void ClassicJoinsFillAnOpenRoomOfUnderFourUsersElseCreateOne()
        {
            var server = new Server(0);
            var users = Enumerable.Range(0, 5).Select(k => new User("u" + k)).ToList();
            // The first four classic joins share one room, and the fifth gets a new one.
            foreach (User u in users) server.JoinRoom(u, Proto.CLASSIC);

            Assert.Equal(4, users[0].room.users.Count);
            Assert.All(users.Take(4), u => Assert.Same(users[0].room, u.room));
            Assert.NotSame(users[0].room, users[4].room);

            // Once user 1 quits, the first room holds three users again, so a later join fills it.
            server.QuitRoom(users[1]);
            var late = new User("late");
            server.JoinRoom(late, Proto.CLASSIC);
            Assert.Same(users[0].room, late.room);

            // A room that has ended is never joined, so the next user gets a new room.
            users[4].room.ended = true;
            var next = new User("next");
            server.JoinRoom(next, Proto.CLASSIC);
            Assert.NotSame(users[4].room, next.room);

            var learner = new User("learner");
            // A tutorial join gets a room of its own even while classic rooms are open.
            server.JoinRoom(learner, Proto.TUTORIAL);
            Assert.Single(learner.room.users);
        }

        [Fact]
        public void PurchasesAreRefusedUnlessATestApprovesThemAndApprovedOnesComeBackAtLogin()
        {
            var server = new Server(0);
            var buyer = new User("buyer");
            server.HandleCommand(buyer, Authorize("1.0", "token-1"));
            // The arguments are the product byte 1, the transaction id and an empty JSON object.
            server.HandleCommand(buyer, Body(Proto.PURCHASE_REQUEST, (byte) 1, "tx-1", "{}"));

            byte[] refused = buyer.Bodies(Proto.PURCHASE_PROCESS).Single();
            // Byte 1 is the id's length, the id starts at byte 2, and one status byte follows it.
            // For "tx-1" the status sits at byte 6, and a total length of 7 means no purchase list
            // follows.
            Assert.Equal("tx-1", Encoding.ASCII.GetString(refused, 2, refused[1]));
            Assert.Equal(0, refused[2 + refused[1]]);
            Assert.Equal(3 + refused[1], refused.Length);              // no purchases

            server.approvePurchases = true;
            server.HandleCommand(buyer, Body(Proto.PURCHASE_REQUEST, (byte) 1, "tx-2", "{}"));
            byte[] approved = buyer.Bodies(Proto.PURCHASE_PROCESS).Last();
            Assert.Equal(1, approved[2 + approved[1]]);

            // A new user with the same token is sent the approved purchase at login.
            var again = new User("buyer");
            server.HandleCommand(again, Authorize("1.0", "token-1"));
            byte[] owned = again.Bodies(Proto.USER_PURCHASES).Single();
            Assert.Equal(Proto.REMOVE_ADS_PRODUCT, Encoding.ASCII.GetString(owned, 2, owned[1]));
            Assert.Equal(1, owned[owned.Length - 1]);
        }

        [Fact]
        public void AnOlderVersionIsToldSoAndAnEmptyTokenGetsANewOne()
        {
            // Version "1.9" must count as older than "1.10". Compared part by part, 9 is below 10,
            // although "1.9" sorts after "1.10" as a string.
            var server = new Server(0, "1.10");
            var old = new User("old");
            server.HandleCommand(old, Authorize("1.9", ""));
            Assert.Single(old.Bodies(Proto.USER_OLDER_VERSION));
            Assert.Empty(old.Bodies(Proto.USER_AUTHORIZE));

            var current = new User("current");
            server.HandleCommand(current, Authorize("1.10", ""));
            byte[] token = current.Bodies(Proto.USER_AUTHORIZE).Single();
            // An empty token is answered with a new token of non-zero length.
            Assert.True(token[1] > 0);
        }
    }
}
