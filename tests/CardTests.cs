/*
 * Drives the mod end to end through TestGame, reading results from the player API and the captured
 * log. The first test has the host store its own card, then again after an equipment change once
 * the cooldown allows, and again on the console command. The second test has the server refuse an
 * upload that is too large, one that comes too soon and one that is missing a chunk. Config values
 * are set before StartServer so the plug-in sees them when the world comes up.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using ValheimPlayerCards;
using Xunit;

namespace Tests
{
    public class CardTests
    {
        [Fact]
        public void A_host_stores_its_own_card_then_again_after_a_change_and_at_the_console_command()
        {
            using var game = new TestGame();
            // With skills and stats unshared, the stored card must hold empty skills and stats
            // lists, even though a skill level and a death count are set below.
            Plugin.ShareSkills.Value = false;
            Plugin.ShareStats.Value = false;
            Plugin.MinIntervalSeconds.Value = 10;
            Plugin.ServerMinIntervalSeconds.Value = 5;
            // The console object must exist before the command at the end can be run through
            // Console.instance.
            new UnityEngine.GameObject("_GameMain").AddComponent<global::Console>();
            game.StartServer();
            new UnityEngine.GameObject("_Game").AddComponent<Game>().m_playerProfile = new PlayerProfile("Hostia");
            Game.instance.GetPlayerProfile().m_playerStats[0].m_stats[PlayerStatType.Deaths] = 3;
            Player player = TestGame.Character("Hostia");
            player.EquipItem(TestGame.Item("ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest));
            player.GetSkills().GetSkill(Skills.SkillType.Swords).m_level = 20;

            // Waits until the first card with its portrait is published. The stopwatch starts only
            // after this, so the elapsed time measures from the first stored card to the second.
            game.RunUntil(() => game.Api("api/players/hostia.json").Contains("portraits/hostia.png"), 25);
            var first = Stopwatch.StartNew();
            var card = (IDictionary<string, object>)Json.Parse(game.Api("api/players/hostia.json"));
            Assert.StartsWith("portraits/hostia.png", (string)card["portrait"]);
            Assert.Equal((512L, 768L), ((long)card["portraitWidth"], (long)card["portraitHeight"]));
            // The single item's icon path is the lower-cased prefab name under icons/.
            Assert.Equal("icons/armorbronzechest.png", ((IDictionary<string, object>)((List<object>)card["items"]).Single())["icon"]);
            Assert.Empty((List<object>)card["skills"]);
            Assert.Empty((List<object>)card["stats"]);

            // A new chest piece goes out once the 10 s cooldown allows.
            player.EquipItem(TestGame.Item("ArmorIronChest", ItemDrop.ItemData.ItemType.Chest));
            game.RunUntil(() => game.Api("api/players/hostia.json").Contains("ArmorIronChest"), 20);
            // The 9–15 s window brackets the 10 s cooldown, with slack for frame pacing and
            // polling.
            Assert.InRange(first.Elapsed.TotalSeconds, 9, 15);

            global::Console.instance.TryRunCommand("playercard");
            // Three sends are expected: the first card, the one after the change, and the one from
            // the console command.
            game.RunUntil(() => Regex.Matches(game.Log, "Card sent").Count == 3, 4);
            var icons = Regex.Matches(game.Log, @"Card sent .*?(\d+) icons\)").Select(m => m.Groups[1].Value);
            // The first two cards each carry one icon. The third, from the command, carries none,
            // though the iron chest is still worn.
            Assert.Equal(new[] { "1", "1", "0" }, icons);
        }

        [Fact]
        public void The_server_refuses_uploads_too_large_too_soon_or_out_of_order()
        {
            using var game = new TestGame();
            game.StartServer();
            using var astrid = new RawPeer(game, "Astrid");
            using var bjorn = new RawPeer(game, "Bjorn");
            var payload = ProtocolTests.Card(TestGame.Png(3, 5));
            // Padding with 130000 zero bytes pushes the serialized card past two 60000-byte
            // chunks, so it takes three chunks (0, 1, 2).
            payload.Png = payload.Png.Concat(new byte[130000]).ToArray();
            byte[] bytes = Protocol.Serialize(payload);

            // Chunk 1 is sent twice and out of order. The card is still saved.
            astrid.Upload(1, bytes, 1, 0, 1, 2);
            game.RunUntil(() => game.Log.Contains("Saved card of Astrid"));
            // A second upload right after the first is refused by the server's interval.
            astrid.Upload(2, bytes);
            game.RunUntil(() => game.Log.Contains("Card from Astrid came too soon"));
            // Only chunk 0 is sent. The 701 KB total announced in it is enough for the refusal
            // against the 700 KB limit.
            bjorn.Upload(3, new byte[701 * 1024], 0);
            game.RunUntil(() => game.Log.Contains("Card from Bjorn is 701 KB, limit is 700 KB"));
            // Of the three chunks, only 0 and 2 are sent. The server reports the card as broken.
            bjorn.Upload(4, bytes, 0, 2);
            game.RunUntil(() => game.Log.Contains("Card from Bjorn arrived broken"));

            // Bjorn has a player record but no stored card, so cardUpdated stays 0.
            Assert.Contains("\"cardUpdated\":0", game.Api("api/players/bjorn.json"));
            // Only Astrid's first upload was ever saved.
            Assert.Single(Regex.Matches(game.Log, "Saved card"));
        }
    }
}
