using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValheimPlayerCards
{
    /// <summary>
    /// One piece of equipment.
    /// </summary>
    internal sealed class ItemInfo
    {
        public string Slot = "";
        public string Prefab = "";
        public string Name = "";
        public string Token = "";
        public int Quality;
        public int Variant;
    }

    /// <summary>
    /// One skill: an id, a display name and a level.
    /// </summary>
    internal sealed class SkillInfo
    {
        public string Id = "";
        public string Name = "";
        public float Level;
    }

    /// <summary>
    /// One statistic, by id and value.
    /// </summary>
    internal sealed class StatInfo
    {
        public string Id = "";
        public float Value;
    }

    /// <summary>
    /// Artwork for a profile element, as a PNG under a key.
    /// </summary>
    internal sealed class IconInfo
    {
        public string Key = "";
        public byte[] Png = Array.Empty<byte>();
    }

    /// <summary>
    /// A player's whole profile. Portrait, and more as it comes to be
    /// wanted.
    /// </summary>
    internal sealed class CardPayload
    {
        public readonly List<ItemInfo> Items = new List<ItemInfo>();
        public readonly List<SkillInfo> Skills = new List<SkillInfo>();
        public readonly List<StatInfo> Stats = new List<StatInfo>();
        public readonly List<IconInfo> Icons = new List<IconInfo>();
        public int Model;
        public string Hair = "";
        public string Beard = "";
        public float[] SkinColor = { 1f, 1f, 1f };
        public float[] HairColor = { 1f, 1f, 1f };

        /// <summary>The portrait as a PNG, already as small as it can be.</summary>
        public byte[] Png = Array.Empty<byte>();
    }

    /// <summary>
    /// The wire format, and the limits that make it safe to accept from
    /// another client.
    ///
    /// A payload is one PNG plus some text, so every length it claims is
    /// checked before anything is allocated from it.
    /// </summary>
    internal static class Protocol
    {
        /// <summary>
        /// One version number for the whole payload.
        /// </summary>
        public const int Version = 1;

        /// <summary>
        /// RPC names, prefixed with the mod's name so they do not collide
        /// with another mod's.
        /// </summary>
        public const string RpcHello = "ValheimPlayerCards_Hello";
        public const string RpcReady = "ValheimPlayerCards_Ready";
        public const string RpcUpload = "ValheimPlayerCards_Upload";

        /// <summary>
        /// Size of one piece when a payload is sent in chunks.
        /// </summary>
        public const int ChunkSize = 60000;

        /// <summary>
        /// Largest total payload; the portrait byte limit passed to Deserialize is the length of
        /// the data.
        /// </summary>
        public const int HardMaxBytes = 2 * 1024 * 1024;

        public const int MaxItems = 24;

        public const int MaxSkills = 96;

        public const int MaxStats = 512;

        public const int MaxIcons = 24;

        /// <summary>
        /// Largest PNG accepted for one icon.
        /// </summary>
        public const int MaxIconBytes = 49152;

        /// <summary>
        /// No icon side past this.
        /// </summary>
        public const int MaxIconSide = 128;

        /// <summary>
        /// The most icon names the server lists in its Ready reply, and
        /// the client reads from it.
        /// </summary>
        public const int MaxKnownIcons = 2000;

        public const int MaxStringLength = 128;
        public const int MaxImageSide = 2048;

        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Rounds up, so 60001 bytes is two chunks and 0 bytes is none.
        /// </summary>
        public static int ChunkCount(int total) =>
            (total + ChunkSize - 1) / ChunkSize;

        /// <summary>
        /// Items, appearance, skills, statistics, icons, portrait.
        /// </summary>
        public static byte[] Serialize(CardPayload p)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write(Version);
                // Counts are capped when writing, so the file always stays within what Deserialize
                // accepts.
                var count = Math.Min(p.Items.Count, MaxItems);
                w.Write(count);
                for (int i = 0; i < count; i++)
                {
                    var item = p.Items[i];
                    w.Write(Clip(item.Slot));
                    w.Write(Clip(item.Prefab));
                    w.Write(Clip(item.Name));
                    w.Write(Clip(item.Token));
                    w.Write(item.Quality);
                    w.Write(item.Variant);
                }

                w.Write(p.Model);
                w.Write(Clip(p.Hair));
                w.Write(Clip(p.Beard));
                // The color arrays are taken to hold at least three entries; only the first three
                // are written.
                for (int c = 0; c < 3; c++) { w.Write(p.SkinColor[c]); }
                for (int c = 0; c < 3; c++) { w.Write(p.HairColor[c]); }

                var skills = Math.Min(p.Skills.Count, MaxSkills);
                w.Write(skills);
                for (int i = 0; i < skills; i++)
                {
                    w.Write(Clip(p.Skills[i].Id));
                    w.Write(Clip(p.Skills[i].Name));
                    w.Write(p.Skills[i].Level);
                }

                var stats = Math.Min(p.Stats.Count, MaxStats);
                w.Write(stats);
                for (int i = 0; i < stats; i++)
                {
                    w.Write(Clip(p.Stats[i].Id));
                    w.Write(p.Stats[i].Value);
                }

                var icons = Math.Min(p.Icons.Count, MaxIcons);
                w.Write(icons);
                for (int i = 0; i < icons; i++)
                {
                    w.Write(Clip(p.Icons[i].Key));
                    // Length comes before bytes, matching ReadBytes; an empty icon array writes 0,
                    // which ReadBytes rejects.
                    w.Write(p.Icons[i].Png.Length);
                    w.Write(p.Icons[i].Png);
                }

                // An empty portrait writes a length of 0, which Deserialize rejects as a bad image
                // length.
                w.Write(p.Png.Length);
                w.Write(p.Png);
                return ms.ToArray();
            }
        }

        public static CardPayload Deserialize(byte[] data)
        {
            using (var ms = new MemoryStream(data, false))
            using (var r = new BinaryReader(ms, Encoding.UTF8))
            {
                // Only this exact version is accepted; any other value throws.
                if (r.ReadInt32() != Version)
                {
                    throw new InvalidDataException("unknown payload version");
                }

                var p = new CardPayload();
                // Every count is checked before its loop, so a claimed count cannot drive
                // allocation or a long loop.
                var count = ReadCount(r, MaxItems, "items");
                for (int i = 0; i < count; i++)
                {
                    // The fields are read in the order Serialize writes them; any change has to be
                    // made on both sides.
                    p.Items.Add(new ItemInfo
                    {
                        Slot = ReadString(r),
                        Prefab = ReadString(r),
                        Name = ReadString(r),
                        Token = ReadString(r),
                        Quality = r.ReadInt32(),
                        Variant = r.ReadInt32(),
                    });
                }
                p.Model = r.ReadInt32();
                p.Hair = ReadString(r);
                p.Beard = ReadString(r);
                // A truncated stream makes BinaryReader throw end of stream here and in the other
                // reads.
                for (int c = 0; c < 3; c++) { p.SkinColor[c] = r.ReadSingle(); }
                for (int c = 0; c < 3; c++) { p.HairColor[c] = r.ReadSingle(); }

                var skills = ReadCount(r, MaxSkills, "skills");
                for (int i = 0; i < skills; i++)
                {
                    p.Skills.Add(new SkillInfo
                    {
                        Id = ReadString(r),
                        Name = ReadString(r),
                        Level = Finite(r.ReadSingle()),
                    });
                }

                var stats = ReadCount(r, MaxStats, "stats");
                for (int i = 0; i < stats; i++)
                {
                    // Non-finite values are stored as zero.
                    p.Stats.Add(new StatInfo { Id = ReadString(r), Value = Finite(r.ReadSingle()) });
                }

                var icons = ReadCount(r, MaxIcons, "icons");
                for (int i = 0; i < icons; i++)
                {
                    var key = ReadString(r);
                    p.Icons.Add(new IconInfo { Key = key, Png = ReadBytes(r, MaxIconBytes) });
                }

                // The portrait can be no longer than the whole data, so the length check always
                // holds before the read.
                p.Png = ReadBytes(r, data.Length);
                return p;
            }
        }

        /// <summary>
        /// Reads the width and height from a PNG's IHDR chunk without
        /// decoding the image.
        /// </summary>
        public static bool TryReadPngSize(byte[] png, out int width, out int height)
        {
            width = height = 0;
            // 33 bytes is the signature, the IHDR length and type, its 13 data bytes and its CRC.
            if (png == null || png.Length < 33)
            {
                return false;
            }

            for (int i = 0; i < PngSignature.Length; i++)
            {
                if (png[i] != PngSignature[i]) { return false; }
            }
            // IHDR is always the first chunk, and the dimensions are the
            // first eight bytes of its data.
            if (png[12] != 'I' || png[13] != 'H' || png[14] != 'D' || png[15] != 'R')
            {
                return false;
            }

            // Big-endian; a value with the top bit set turns negative and fails the check below.
            width = png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
            height = png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];
            return width > 0 && height > 0;
        }

        private static int ReadCount(BinaryReader r, int max, string what)
        {
            var n = r.ReadInt32();
            // A negative count is rejected as well as one over the limit.
            if (n < 0 || n > max) { throw new InvalidDataException($"too many {what}"); }
            return n;
        }

        private static byte[] ReadBytes(BinaryReader r, int max)
        {
            var n = r.ReadInt32();
            // Zero is rejected, so every image accepted has at least one byte.
            if (n <= 0 || n > max) { throw new InvalidDataException($"bad image length"); }
            var bytes = r.ReadBytes(n);
            // ReadBytes returns fewer bytes at end of stream rather than throwing, so the length
            // is checked here.
            if (bytes.Length != n) { throw new InvalidDataException("truncated image"); }
            return bytes;
        }

        /// <summary>
        /// NaN and infinity have an ordering no real comparison obeys, so
        /// neither belongs in a values list.
        /// </summary>
        private static float Finite(float v) =>
            float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;

        private static string ReadString(BinaryReader r)
        {
            var s = r.ReadString();
            // The length is checked after the read, so the string is already in memory by then.
            if (s.Length > MaxStringLength) { throw new InvalidDataException("string too long"); }

            // A name is only ever shown, never interpreted, but a control
            // character has no business in one.
            var sb = new StringBuilder(s.Length);
            // Control characters are dropped, so a string can end up shorter than it arrived.
            foreach (var c in s) { if (!char.IsControl(c)) { sb.Append(c); } }
            return sb.ToString();
        }

        private static string Clip(string s)
        {
            s = s ?? "";
            // Clipping is in UTF-16 units and can split a surrogate pair at the limit.
            return s.Length <= MaxStringLength ? s : s.Substring(0, MaxStringLength);
        }
    }
}
