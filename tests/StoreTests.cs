/*
 * Checks what the player store persists across a restart. A record reloaded from disk must
 * re-serialize to exactly the text written and serve the same API JSON. Unreadable files and files
 * whose id differs from their name are skipped. A session left open without a Stop is closed at
 * the next Start from its last heartbeat. Read parses one record file and is shared with
 * NetworkTests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValheimPlayerCards;
using Xunit;

namespace Tests
{
    public class StoreTests
    {
        [Fact]
        public void A_restarted_store_reads_back_every_field_it_wrote()
        {
            using var game = new TestGame();
            // A relative data directory resolves under the test's folder, because TestGame makes
            // that folder the current directory.
            Plugin.DataDirectory.Value = "cards";
            game.StartServer();
            // Saving as "Björn" yields files and API paths under "bjorn", so the id drops the
            // diacritic and is lower-cased.
            ServerSide.Save("Björn", Protocol.Serialize(ProtocolTests.Card(TestGame.Png(3, 5))));
            game.RunUntil(() => PlayerStore.Current.Json.ContainsKey("api/players/bjorn.json"));
            string file = Path.Combine(game.Dir, "cards", "players", "bjorn.json");
            string written = File.ReadAllText(file);
            string api = game.Api("api/players/bjorn.json");

            // Files that cannot be read, or whose id is not their name, are left out.
            File.WriteAllText(Path.Combine(game.Dir, "cards", "players", "broken.json"), "{\"id\":");
            File.WriteAllText(Path.Combine(game.Dir, "cards", "players", "other.json"), "{\"id\":\"someone\"}");
            PlayerStore.Stop();
            // Stop then Start makes the store reload every record from disk.
            PlayerStore.Start();

            // Re-serializing the reloaded record must reproduce the written file character for
            // character, so no field is lost or reformatted.
            Assert.Equal(written, Json.Write(Read(file).ToJson(), true));
            Assert.Equal(api, game.Api("api/players/bjorn.json"));
            Assert.Contains("Cannot read broken.json", game.Log);
            // Only bjorn counts, so both broken.json and other.json were left out.
            Assert.Contains("cards: 1 players,", game.Log);
            // The sample's NaN stat is stored and served as 0.
            Assert.Contains("\"stats\":[{\"id\":\"Deaths\",\"value\":0}]", api);
            Assert.True(File.Exists(Path.Combine(game.Dir, "cards", "portraits", "bjorn.png")));
        }

        [Fact]
        public void A_session_left_open_by_a_crash_is_closed_at_the_next_start()
        {
            using var game = new TestGame();
            game.StartServer();
            using var peer = new RawPeer(game, "Astrid");
            game.RunUntil(() => game.Api("api/players.json").Contains("\"online\":1"));

            // The last heartbeat came 100 s after the join; then the store opens again without
            // having been stopped, as after a crash.
            string file = Directory.GetFiles(game.Dir, "astrid.json", SearchOption.AllDirectories).Single();
            var record = Read(file);
            // Only lastSeen moves, to 100 s after the session opened.
            record.lastSeen = record.openSince + 100;
            File.WriteAllText(file, Json.Write(record.ToJson(), true));
            // Start without a preceding Stop, as after a crash.
            PlayerStore.Start();

            record = Read(file);
            // The open session is closed from lastSeen: openSince back to 0, still one session,
            // and 100 s of play time (lastSeen − openSince).
            Assert.Equal((0L, 1, 100L), (record.openSince, record.sessions, record.playSeconds));
            Assert.Equal(100, record.recent.Single().end - record.recent.Single().start);
            Assert.Contains("\"online\":0", game.Api("api/players.json"));
        }

        internal static PlayerRecord Read(string file) =>
            PlayerRecord.FromJson(Json.Parse(File.ReadAllText(file)) as IDictionary<string, object>);
    }
}
