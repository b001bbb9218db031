/*
 * Speaks the raw link protocol to a served world through RawPeer, with no game client. One test
 * checks that a hello handshake gets a ready reply and that the visit becomes one recorded session
 * with play time. The other checks that when a player joins again before the old link closes,
 * dropping the old link leaves the newer session open. Session bookkeeping is read from the player
 * API and from the stored JSON record.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ValheimPlayerCards;
using Xunit;

namespace Tests
{
    public class NetworkTests
    {
        [Fact]
        public void A_client_that_says_hello_gets_ready_and_its_visit_becomes_one_session()
        {
            using var game = new TestGame();
            game.StartServer();
            var peer = new RawPeer(game, "Astrid");
            // An older protocol number is announced first and then the current one. The first
            // message received back is still RpcReady.
            peer.Call(Protocol.RpcHello, w => w.Write(2));
            peer.Call(Protocol.RpcHello, w => w.Write(Protocol.Version));
            game.RunUntil(() => peer.HasData);

            var (method, ready) = peer.Receive();
            Assert.Equal(Protocol.RpcReady, method);
            // Ready carries five integers in order. The second equals the 700 KB card limit seen
            // in the upload test.
            Assert.Equal((1, 700 * 1024, 20, 2048, 0), (ready.ReadInt32(), ready.ReadInt32(), ready.ReadInt32(), ready.ReadInt32(), ready.ReadInt32()));
            Assert.Contains("Astrid uses ValheimPlayerCards protocol 2", game.Log);
            Assert.Contains("Astrid has ValheimPlayerCards.", game.Log);
            game.RunUntil(() => game.Api("api/players/astrid.json").Contains("\"online\":true"));

            // Sleeping over a second makes the recorded play time at least 1 s, which the range
            // assertion below relies on.
            Thread.Sleep(1100);
            peer.Dispose();
            game.RunUntil(() => game.Api("api/players/astrid.json").Contains("\"online\":false"));

            var player = (IDictionary<string, object>)Json.Parse(game.Api("api/players/astrid.json"));
            Assert.Equal(1L, player["sessions"]);
            Assert.InRange((long)player["playSeconds"], 1L, 5L);
            // One visit gives exactly one session and one recent entry.
            Assert.Single((List<object>)player["recent"]);
        }

        [Fact]
        public void A_link_that_drops_after_the_player_joined_again_leaves_the_new_session_open()
        {
            using var game = new TestGame();
            game.StartServer();
            var old = new RawPeer(game, "Astrid");
            game.RunUntil(() => game.Api("api/players/astrid.json").Contains("\"sessions\":1"));
            // Same name, second link, while the first is still connected: the count becomes two
            // sessions.
            using var again = new RawPeer(game, "Astrid");
            game.RunUntil(() => game.Api("api/players/astrid.json").Contains("\"sessions\":2"));

            old.Dispose();
            game.RunUntil(() => game.Log.Contains("Player Astrid disconnected"));
            string file = Directory.GetFiles(game.Dir, "astrid.json", SearchOption.AllDirectories).Single();
            // A nonzero openSince means the session is still open after the older link dropped.
            Assert.NotEqual(0L, StoreTests.Read(file).openSince);
        }
    }
}
