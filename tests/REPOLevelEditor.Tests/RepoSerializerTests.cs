/*
 * Round-trips levels through RepoSerializer: v2 text is written with a "REPO2 " prefix and read
 * back, and v1 JSON is read with escaped quotes and exponent numbers. Malformed or missing fields
 * fall back to defaults: scale 1, version "1.0", an empty name when prefabName is not a string,
 * and an empty object list for null or object-less input.
 */
using BepInEx.Logging;
using Xunit;

namespace REPOLevelEditor.Tests
{
    public class RepoSerializerTests
    {
        // The codebook is built from the game's database, which logs what it found.
        public RepoSerializerTests() { REPOLevelEditorPlugin.Log ??= new ManualLogSource("test"); }

        [Fact]
        public void V2TextIsWrittenAndReadBack()
        {
            var level = new LevelData();
            level.objects.Add(new PlacedObjectData { prefabName = "Module - Hall", px = 1.234f, py = 0f, pz = -30f, ry = 90f, sx = 2f });
            level.objects.Add(new PlacedObjectData { prefabName = "__SpawnPoint__", px = 3f, pz = 4f });

            string text = RepoSerializer.Serialize(level);
            LevelData back = RepoSerializer.Deserialize(text);

            Assert.StartsWith("REPO2 ", text);
            Assert.Equal(2, back.objects.Count);
            Assert.Equal("Module - Hall", back.objects[0].prefabName);
            // 1.234 comes back as 1.23 to two decimals, so v2 text may store positions at reduced
            // precision.
            Assert.Equal(1.23f, back.objects[0].px, 2);
            Assert.Equal(-30f, back.objects[0].pz, 2);
            Assert.Equal(90f, back.objects[0].ry, 1);
            Assert.Equal(2f, back.objects[0].sx, 3);
            // sy was never set; after the round trip it reads as 1, the default scale.
            Assert.Equal(1f, back.objects[0].sy, 3);
            Assert.Equal("__SpawnPoint__", back.objects[1].prefabName);
        }

        [Fact]
        public void V1JsonIsRead()
        {
            // The name holds escaped quotes, and px is written as -1.5e2, which must parse to
            // -150. The second object gives only px, so its other fields take defaults.
            string json = "{\"version\":\"1.0\",\"objects\":[{\"prefabName\":\"Valuable \\\"Vase\\\"\",\"px\":-1.5e2,\"py\":2,\"pz\":3,\"ry\":45,\"sx\":0.5},{\"prefabName\":\"Cart\",\"px\":1}]}";

            LevelData level = RepoSerializer.Deserialize(json);

            Assert.Equal("1.0", level.version);
            Assert.Equal(2, level.objects.Count);
            Assert.Equal("Valuable \"Vase\"", level.objects[0].prefabName);
            Assert.Equal(-150f, level.objects[0].px);
            Assert.Equal(45f, level.objects[0].ry);
            Assert.Equal(0.5f, level.objects[0].sx);
            Assert.Equal(1f, level.objects[0].sy);
            Assert.Equal("Cart", level.objects[1].prefabName);
        }

        [Fact]
        public void MissingOrUnparsableFieldsFallBackToDefaults()
        {
            // px is a non-numeric string, sy has no value at all, and prefabName is a number. Each
            // one falls back rather than failing the whole parse.
            LevelData level = RepoSerializer.Deserialize("{\"objects\":[{\"px\":\"abc\",\"sy\":, \"prefabName\": 7}]}");

            PlacedObjectData o = Assert.Single(level.objects);
            Assert.Equal("", o.prefabName);
            Assert.Equal(0f, o.px);
            Assert.Equal(1f, o.sy);
            Assert.Equal("1.0", level.version);
            Assert.Empty(RepoSerializer.Deserialize("{\"version\":\"3\"}").objects);
            Assert.Empty(RepoSerializer.Deserialize(null).objects);
        }
    }
}
