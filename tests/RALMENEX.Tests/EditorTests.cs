using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RALMENEX.Tests
{
    // The map editor's command modes and window, run from the build folder beside the game.
    public class EditorTests
    {
        readonly string tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "editor-" + Guid.NewGuid().ToString("N"))).FullName;

        string Editor(string arguments, int expectedExit = 0)
        {
            return GameTests.Run("ralmenex-editor.exe", arguments.Replace("{tmp}", tmp), expectedExit);
        }

        [Theory]
        [InlineData("--render MAP01 {tmp}/map.bmp", "map.bmp")]
        [InlineData("--shot MAP01 {tmp}/tab.bmp 3 -cam 200 200", "tab.bmp")]
        public void DrawsTheMapIntoABitmap(string arguments, string file)
        {
            Editor(arguments);
            Assert.True(new FileInfo(Path.Combine(tmp, file)).Length > 54);
        }

        [Fact]
        public void SavedAndNewMapsAreMapsTheGameReads()
        {
            Editor("--save MAP01 {tmp}/saved.wad");
            Editor("--newmap {tmp}/new.wad");
            foreach (string wad in new[] { "saved.wad", "new.wad" })
            {
                string map = GameTests.Run("ralmenex.exe", "--wadlist " + Path.Combine(tmp, wad));
                Assert.Contains("MAP01", map);
                Assert.Contains("map 1: 5 ticks", GameTests.Run("ralmenex.exe",
                    "-file " + Path.Combine(tmp, wad) + " --simulate 1 " + Path.Combine(tmp, wad + ".bmp") + " 5"));
            }
        }

        [Fact]
        public void UndoRestoresTheMapByteForByte()
        {
            Assert.Contains("restored", Editor("--undocheck"));
        }

        [Fact]
        public void WindowOpensAndRunsUntilClosed()
        {
            Process process = GameTests.Start("ralmenex-editor.exe", "");
            try
            {
                Assert.False(process.WaitForExit(4000), "the editor ended by itself");
            }
            finally
            {
                process.Kill();
            }
        }

        [Fact]
        public void UnknownMapIsAnErrorWithExit1()
        {
            Assert.Contains("NOSUCH", Editor("--render NOSUCH {tmp}/none.bmp", 1));
        }
    }
}
