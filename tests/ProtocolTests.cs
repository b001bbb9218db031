/*
 * Checks the card wire format. A full card round-trips through Serialize and Deserialize.
 * Tampered, truncated or oversized payloads are refused with specific exceptions. PNG size reading
 * and chunk counting are exercised at their edges. Card builds the sample payload used here and by
 * the card, store and web tests.
 */
using System;
using System.IO;
using System.Linq;
using ValheimPlayerCards;
using Xunit;

namespace Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// The sample holds one of each list entry. The beard name carries a bell control character
        /// and the stat value is NaN, so the round trip can show both being cleaned.
        /// </summary>
        internal static CardPayload Card(byte[] png)
        {
            var card = new CardPayload { Png = png, Model = 1, Hair = "Hair5", Beard = "Beard\u0007", SkinColor = new[] { 0.5f, 0.25f, 1f } };
            card.Items.Add(new ItemInfo { Slot = "chest", Prefab = "ArmorBronzeChest", Name = "Bronze plate", Token = "$item_chest", Quality = 2, Variant = 1 });
            card.Skills.Add(new SkillInfo { Id = "Swords", Name = "Swords", Level = 25.5f });
            card.Stats.Add(new StatInfo { Id = "Deaths", Value = float.NaN });
            card.Icons.Add(new IconInfo { Key = "armorbronzechest-1", Png = new byte[] { 1, 2, 3 } });
            return card;
        }

        [Fact]
        public void A_card_comes_back_as_it_was_sent_less_control_characters_and_non_finite_values()
        {
            var back = Protocol.Deserialize(Protocol.Serialize(Card(TestGame.Png(3, 5))));

            Assert.Equal(("chest", "ArmorBronzeChest", "Bronze plate", "$item_chest", 2, 1),
                (back.Items[0].Slot, back.Items[0].Prefab, back.Items[0].Name, back.Items[0].Token, back.Items[0].Quality, back.Items[0].Variant));
            Assert.Equal((1, "Hair5", "Beard"), (back.Model, back.Hair, back.Beard));
            Assert.Equal(new[] { 0.5f, 0.25f, 1f }, back.SkinColor);
            Assert.Equal(("Swords", 25.5f), (back.Skills[0].Id, back.Skills[0].Level));
            // A NaN stat value comes back as 0.
            Assert.Equal(("Deaths", 0f), (back.Stats[0].Id, back.Stats[0].Value));
            Assert.Equal(new byte[] { 1, 2, 3 }, back.Icons[0].Png);
            Assert.True(Protocol.TryReadPngSize(back.Png, out int w, out int h));
            Assert.Equal((3, 5), (w, h));
        }

        [Fact]
        public void Bad_payloads_are_refused()
        {
            byte[] good = Protocol.Serialize(Card(TestGame.Png(3, 5)));
            // Overwrites four bytes at the offset in a clone, so good stays intact for each case.
            // BitConverter uses the machine's byte order. Offset 0 holds the version and offset 4
            // the item count.
            byte[] With(int offset, int value)
            {
                var copy = (byte[])good.Clone();
                BitConverter.GetBytes(value).CopyTo(copy, offset);
                return copy;
            }

            Assert.Throws<InvalidDataException>(() => Protocol.Deserialize(With(0, 2)));                        // version
            Assert.Throws<InvalidDataException>(() => Protocol.Deserialize(With(4, Protocol.MaxItems + 1)));    // item count
            Assert.Throws<InvalidDataException>(() => Protocol.Deserialize(With(4, -1)));
            // Dropping only the final byte breaks the portrait, so the portrait bytes come last in
            // the serialized form.
            Assert.Throws<InvalidDataException>(() => Protocol.Deserialize(good.Take(good.Length - 1).ToArray())); // cut portrait
            Assert.Throws<InvalidDataException>(() => Protocol.Deserialize(Protocol.Serialize(Card(Array.Empty<byte>()))));
            // Cut to 20 bytes, reading runs off the end before any validation fails, so the
            // exception is EndOfStreamException rather than InvalidDataException.
            Assert.Throws<EndOfStreamException>(() => Protocol.Deserialize(good.Take(20).ToArray()));
            var bigIcon = Card(TestGame.Png(3, 5));
            // Serialize accepts an icon one byte over MaxIconBytes. Only Deserialize refuses it.
            bigIcon.Icons[0].Png = new byte[Protocol.MaxIconBytes + 1];
            Assert.Throws<InvalidDataException>(() => Protocol.Deserialize(Protocol.Serialize(bigIcon)));
        }

        [Fact]
        public void Only_a_png_header_gives_a_size_and_chunks_round_up()
        {
            byte[] png = TestGame.Png(7, 9);
            Assert.True(Protocol.TryReadPngSize(png, out _, out _));
            // A PNG cut to its first 32 bytes yields no size.
            Assert.False(Protocol.TryReadPngSize(png.Take(32).ToArray(), out _, out _));
            // Corrupting the second byte of the PNG signature is enough to refuse it.
            png[1] = (byte)'X';
            Assert.False(Protocol.TryReadPngSize(png, out _, out _));
            // 0 bytes need 0 chunks, 60000 need 1 and 60001 need 2, so the count is a ceiling
            // division by the 60000-byte chunk size.
            Assert.Equal(new[] { 0, 1, 2 }, new[] { 0, 60000, 60001 }.Select(Protocol.ChunkCount));
        }
    }
}
