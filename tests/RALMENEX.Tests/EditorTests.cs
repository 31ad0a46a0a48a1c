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
        public void SelectionStaysValidAfterUndoAndPanelDrags()
        {
            // Things tab: the right button places a thing and selects it, and Ctrl+Z takes it away again.
            Assert.Contains("осталось 0", Window(Move(300, 190), "key 4", Click(60, 40, 3), Move(300, 190), Undo));
            // Buttons tab: both buttons make a button and select it; after Ctrl+Z a flag row is clicked.
            Assert.Contains("осталось 0", Window(Move(300, 190), "key 5", Click(60, 40, 1, 3), Move(300, 190), Undo,
                Click(28, 158, 1)));
            // A press on the things list dragged into the view leaves the placed thing where it is, so a
            // left press on it picks it up, which is a second undo step.
            Assert.Contains("осталось 1", Window(Move(300, 190), "key 4", Click(60, 40, 3), Move(50, 150), "mousedown 1",
                Move(120, 50), "mouseup 1", Click(60, 40, 1), Move(300, 190), Undo));
        }

        const string Undo = "keydown ctrl sleep 0.2 key z sleep 0.2 keyup ctrl";

        // Frame pixel (x, y) in the window at the editor's default scale 3.
        static string Move(int x, int y)
        {
            return "mousemove --window %1 " + (3 * x + 1) + " " + (3 * y + 1);
        }

        static string Click(int x, int y, params int[] buttons)
        {
            return Move(x, y) + " mousedown " + string.Join(" mousedown ", buttons) + " sleep 0.3 mouseup " +
                string.Join(" mouseup ", buttons);
        }

        // The window on a display of its own, so that no other test's window takes the input, driven
        // by xdotool; gives the window's title, which carries the editor's status.
        string Window(params string[] steps)
        {
            Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string display = ":" + xvfb.StandardOutput.ReadLine();
            Process editor = GameTests.Start("ralmenex-editor.exe", "", display);
            try
            {
                var info = new ProcessStartInfo("xdotool", "search --sync --onlyvisible --name . sleep 1 " +
                    string.Join(" sleep 0.3 ", steps) + " sleep 1 getwindowname %1")
                    { UseShellExecute = false, RedirectStandardOutput = true };
                info.EnvironmentVariables["DISPLAY"] = display;
                Process xdotool = Process.Start(info);
                var title = xdotool.StandardOutput.ReadToEndAsync();
                Assert.True(xdotool.WaitForExit(60000), "no editor window");
                if (editor.HasExited)
                    Assert.Fail("the editor ended: " + editor.StandardOutput.ReadToEnd() + editor.StandardError.ReadToEnd());
                return title.Result;
            }
            finally
            {
                if (!editor.HasExited) editor.Kill();
                xvfb.Kill();
            }
        }

        [Fact]
        public void UnknownMapIsAnErrorWithExit1()
        {
            Assert.Contains("NOSUCH", Editor("--render NOSUCH {tmp}/none.bmp", 1));
        }
    }
}
