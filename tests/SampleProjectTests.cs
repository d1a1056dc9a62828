/*
 * Tests the layer-toggling program and SpriteLayerDrawer against a fresh temporary copy of the
 * sample project. The program is run as a separate process and checked through its console output,
 * the rewritten spr_player.yy and the top-row pixels of the redrawn frame PNGs. DrawSprite is
 * called directly to check how frames are composed and where they are saved. Every test reads its
 * pixels through Row, so each expected colour follows the column layout in the class summary.
 */
using System;
using System.Diagnostics;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace GM.Sprite.Tests
{
    /// <summary>
    /// Runs on copies of stubs/SampleProject. Column x of spr_player's frames holds, top first:
    /// 0 hat (red, yellow in frame 2) over body/arm (blue, navy in frame 2) over body/shirt (green);
    /// 1 arm over shirt; 2 tint (grey, multiply) over shirt; 3 shade (white, opacity 50);
    /// the hidden layer ghost (magenta) lies under all four.
    /// </summary>
    public class SampleProjectTests
    {
        const string Frame1 = "8809e069-7abf-49ab-a171-6d7ca048364a";
        const string Frame2 = "31987e35-b01b-467a-bf66-098580d21cf9";

        /// <summary>
        /// Climbs four folders from the test build output to reach the stubs folder.
        /// </summary>
        static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/SampleProject");

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own copy under a new
        /// GUID folder and cannot see another test's changes.
        /// </summary>
        readonly string m_copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        string Player => Path.Combine(m_copy, "sprites", "spr_player");

        public SampleProjectTests()
        {
            foreach (string file in Directory.GetFiles(Sample, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(m_copy, Path.GetRelativePath(Sample, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // The frame PNGs are removed so a test can tell whether a frame was written into the
            // sprite folder; DrawSpriteSavesIntoAGivenOutputFolder relies on this.
            File.Delete(Path.Combine(Player, Frame1 + ".png"));
            File.Delete(Path.Combine(Player, Frame2 + ".png"));
        }

        /// <summary>
        /// Runs the built program in a pseudo-terminal and presses a key for its final ReadKey.
        /// </summary>
        string Run(string pairs)
        {
            string command = $"dotnet {AppContext.BaseDirectory}GM.Sprite.dll /p={m_copy}/SampleProject.yyp {pairs}";
            // script -qec runs the command under a pseudo-terminal and discards the typescript to
            // /dev/null. The terminal turns each newline into "\r\n", which is why the assertions
            // expect it.
            ProcessStartInfo info = new ProcessStartInfo("script", $"-qec \"{command}\" /dev/null")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(info))
            {
                // One key answers the final ReadKey, and closing stdin means the process gets no
                // more input.
                process.StandardInput.Write("x");
                process.StandardInput.Close();
                // The output is read to the end before waiting, so the process cannot stall on a
                // full pipe; the wait is capped at 60 seconds.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }

        static Rgba32[] Row(string folder, string frame)
        {
            using (Image<Rgba32> image = Image.Load<Rgba32>(Path.Combine(folder, frame + ".png")))
            {
                // The indexer takes x first, so these are columns 0 to 3 of the top row.
                return new[] { image[0, 0], image[1, 0], image[2, 0], image[3, 0] };
            }
        }

        [Fact]
        public void HidingHatRewritesEverySpriteAndRedrawsThePlayerWithoutIt()
        {
            string output = Run("hat=off");

            Assert.Contains($"Toggling sprite layers in: {m_copy}/sprites\r\n", output);
            Assert.Contains($"Toggled layer for sprite: {Player}/spr_player.yy\r\n", output);
            Assert.Contains($"Toggled layer for sprite: {m_copy}/sprites/spr_coin/spr_coin.yy\r\n", output);
            Assert.Contains("Redrawing: spr_player.yy\r\n", output);
            Assert.DoesNotContain("Redrawing: spr_coin.yy", output);

            string json = File.ReadAllText(Path.Combine(Player, "spr_player.yy"));
            Assert.Matches("\"name\": \"hat\",\\s+\"opacity\": 100,\\s+\"visible\": false", json);
            Assert.Contains("\"modelName\": \"GMImageLayer\"", json);
            Assert.DoesNotContain("null", json);
            // With the hat hidden, column 0 shows the arm below it: blue in frame 1 and navy in
            // frame 2.
            Assert.Equal(new Rgba32(0, 0, 255), Row(Player, Frame1)[0]);
            Assert.Equal(new Rgba32(0, 0, 128), Row(Player, Frame2)[0]);
        }

        [Fact]
        public void HidingLayerInsideFolderRedrawsItsSprite()
        {
            string output = Run("arm=off");

            Assert.Contains("Redrawing: spr_player.yy\r\n", output);
            Assert.Equal(new Rgba32(0, 255, 0), Row(Player, Frame1)[1]);
        }

        [Fact]
        public void PairsEndAtTheFirstValueOtherThanOnOrOff()
        {
            // Parsing stops at "maybe", so "hat=off" is never applied and the hat stays visible.
            Run("hat=maybe hat=off");

            string json = File.ReadAllText(Path.Combine(Player, "spr_player.yy"));
            Assert.Matches("\"name\": \"hat\",\\s+\"opacity\": 100,\\s+\"visible\": true", json);
        }

        [Fact]
        public void DrawSpriteDrawsEachFrameFromItsOwnVisibleLayers()
        {
            SpriteLayerDrawer.SpriteLayerDrawer.DrawSprite(Path.Combine(Player, "spr_player.yy"), "");

            // In column 2, the grey multiply tint scales the green shirt down to 128. In column 3,
            // white at opacity 50 gives alpha 128, and the hidden ghost adds nothing.
            Rgba32[] expected = { new Rgba32(255, 0, 0), new Rgba32(0, 0, 255), new Rgba32(0, 128, 0), new Rgba32(255, 255, 255, 128) };
            Assert.Equal(expected, Row(Player, Frame1));
            Assert.Equal(new Rgba32(255, 255, 0), Row(Player, Frame2)[0]);
            Assert.Equal(new Rgba32(0, 0, 128), Row(Player, Frame2)[1]);
        }

        [Fact]
        public void DrawSpriteSavesIntoAGivenOutputFolder()
        {
            string output = Directory.CreateDirectory(Path.Combine(m_copy, "out")).FullName;

            SpriteLayerDrawer.SpriteLayerDrawer.DrawSprite(Path.Combine(Player, "spr_player.yy"), output);

            Assert.Equal(new Rgba32(255, 0, 0), Row(output, Frame1)[0]);
            Assert.False(File.Exists(Path.Combine(Player, Frame1 + ".png")));
        }

        [Fact]
        public void DrawSpriteAppliesAFoldersOpacityAndVisibilityToItsChildren()
        {
            string path = Path.Combine(Player, "spr_player.yy");
            string json = File.ReadAllText(path);

            // Replace needs the stub's exact "\n" and indentation, and a miss leaves the file
            // unchanged. The folder's 50 is multiplied into both children, so two half-opaque
            // layers stack to alpha 192.
            File.WriteAllText(path, json.Replace("\"name\": \"body\",\n            \"opacity\": 100", "\"name\": \"body\", \"opacity\": 50"));
            SpriteLayerDrawer.SpriteLayerDrawer.DrawSprite(path, "");
            Assert.Equal(192, Row(Player, Frame1)[1].A);

            // This starts again from the original json, so the opacity change is gone. Column 1
            // turning fully transparent shows that the folder's children are skipped along with
            // it.
            File.WriteAllText(path, json.Replace("\"visible\": true\n        }", "\"visible\": false }"));
            SpriteLayerDrawer.SpriteLayerDrawer.DrawSprite(path, "");
            Assert.Equal(new Rgba32(0, 0, 0, 0), Row(Player, Frame1)[1]);
        }
    }
}
