extern alias launcher;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using launcher::RALMENEX.Launcher;
using RALMENEX.Shared;
using Xunit;

namespace RALMENEX.Tests
{
    // The launcher's verbs as its page calls them, through LauncherForm.HandleVerb; the replies
    // are what the form sends to the page.
    public class LauncherTests
    {
        readonly string gameDir = Path.Combine(Path.GetTempPath(), "launcher-game-" + Guid.NewGuid().ToString("N"));
        readonly string gamePath;
        readonly List<string> sent = new List<string>();
        readonly LauncherForm form = new LauncherForm();

        public LauncherTests()
        {
            gamePath = Path.Combine(gameDir, "ralmenex.exe");
            Directory.CreateDirectory(Path.Combine(gameDir, "Data", "Maps"));
            Directory.CreateDirectory(Path.Combine(gameDir, "Data", "Mods"));
            WriteWad(Path.Combine(gameDir, "Data", "doom2d.wad"), "MAP01", "MAP02", "PLAYPAL");
            WriteWad(Path.Combine(gameDir, "Data", "Maps", "pack.wad"), "MAP01", "MAP02", "MAP03");
            File.WriteAllBytes(Path.Combine(gameDir, "Data", "Mods", "mod.wad"), new byte[3000]);
            // The game stands in as a script that writes where and with what it was started.
            File.WriteAllText(gamePath, "#!/bin/sh\necho \"$PWD $*\" > started.txt\nsleep 3\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + gamePath + "\"").WaitForExit();
            form.Sent += (verb, payload) => sent.Add(verb + "|" + payload);
        }

        static void WriteWad(string path, params string[] names)
        {
            var data = new List<byte>(Encoding.ASCII.GetBytes("IWAD"));
            data.AddRange(BitConverter.GetBytes(names.Length));
            data.AddRange(BitConverter.GetBytes(12));
            foreach (string name in names)
            {
                data.AddRange(new byte[8]);
                data.AddRange(Encoding.ASCII.GetBytes(name.PadRight(8, '\0')));
            }
            File.WriteAllBytes(path, data.ToArray());
        }

        string Settings(string extra)
        {
            return "game=" + gamePath + "\ndata=\npack=\nmods=\nwarp=0\n" + extra;
        }

        string Reply(string verb)
        {
            string found = sent.FindLast(line => line.StartsWith(verb + "|"));
            return found == null ? null : found.Substring(verb.Length + 1);
        }

        // Where and with what the stand-in game was started.
        string Started()
        {
            string started = Path.Combine(gameDir, "started.txt");
            for (int i = 0; i < 50 && !File.Exists(started); i++) Thread.Sleep(100);
            return File.ReadAllText(started).Trim();
        }

        [Fact]
        public void ReadyDescribesTheGameItsPacksLevelsModsAndPrototypes()
        {
            form.HandleVerb("pack", "");
            form.HandleVerb("preview", Settings(""));
            form.HandleVerb("ready", "");
            string[] game = Reply("game").Split('\n');
            Assert.Equal("ralmenex.exe", game[0]);
            Assert.Equal("pack.wad", game[2]);
            Assert.Equal("2", game[3]);
            Assert.Equal("mod.wad=2 КБ", game[4]);
            Assert.Equal("doom2d.wad=DOOM2D", game[5]);
            Assert.Equal(6, Reply("protos").Split('\n').Length);
            Assert.EndsWith("\n0", Reply("status"));

            form.HandleVerb("pack", "pack.wad");
            Assert.Equal("3", Reply("game").Split('\n')[3]);
        }

        [Fact]
        public void PreviewBuildsTheCommandLineTheGameParses()
        {
            form.HandleVerb("preview", Settings("data=freedoom2d.wad\npack=pack\nmods=mod.wad\nwarp=3\n"));
            Assert.Equal("-data freedoom2d.wad -map-pack pack -file mod.wad -warp 3", Reply("preview"));
            form.HandleVerb("mastersave", "127.0.0.1:25145");
            form.HandleVerb("preview", Settings("join=10.0.0.2:5041\nrelay=00112233445566778899aabbccddeeff\n"));
            Assert.Equal("-net join -address 10.0.0.2 -port 5041 -master 127.0.0.1:25145 -relay-session 00112233445566778899aabbccddeeff",
                Reply("preview"));
        }

        [Fact]
        public void LaunchStartsTheGameInItsFolderOnceAtATime()
        {
            form.HandleVerb("launch", Settings("warp=2\nmods=mod.wad\n"));
            Assert.Equal("1", Reply("running"));
            form.HandleVerb("launch", Settings(""));
            Assert.Equal("Игра уже запущена.\n1", Reply("status"));
            Assert.Equal(gameDir + " -file Data/Mods/mod.wad -warp 2", Started());
        }

        [Fact]
        public void ProtoStartsThePrototypeAndRefusesAnIdThatWouldSplit()
        {
            form.HandleVerb("preview", Settings(""));
            form.HandleVerb("proto", "planet \"x");
            Assert.Equal("Неверный прототип.\n1", Reply("status"));
            form.HandleVerb("proto", "planet");
            Assert.EndsWith("\n0", Reply("status"));
            Assert.Equal(gameDir + " --proto planet", Started());
        }

        [Fact]
        public void MasterRefreshListsSessionsWithTheirDataStatus()
        {
            using (var master = new MasterTests.Master(""))
            {
                int port = master.Port;
                MasterLease same = MasterClient.Register("127.0.0.1", port, new MasterSessionInfo { Name = "same", Port = 5041 }, 3000);
                var entries = new List<DataManifest.Entry> { DataManifest.HashFile(Path.Combine(gameDir, "Data", "doom2d.wad")) };
                MasterClient.PublishManifest("127.0.0.1", port, same.Auth, DataManifest.Encode(entries), 3000);
                MasterLease other = MasterClient.Register("127.0.0.1", port, new MasterSessionInfo { Name = "other", Port = 5042 }, 3000);
                entries[0].Hash ^= 1;
                MasterClient.PublishManifest("127.0.0.1", port, other.Auth, DataManifest.Encode(entries), 3000);

                form.HandleVerb("preview", Settings(""));
                form.HandleVerb("masterrefresh", "127.0.0.1:" + port);
                var rows = new List<string>(Reply("servers").Split('\n'));
                rows.Sort();
                Assert.Equal(2, rows.Count);
                Assert.Equal("ok", rows[1].Split('\t')[8]);
                Assert.Equal("missing", rows[0].Split('\t')[8]);
                Assert.Equal("doom2d.wad", rows[0].Split('\t')[9]);

                form.HandleVerb("masterrefresh", "127.0.0.1:x");
                Assert.EndsWith("\n1", Reply("status"));
            }
        }

        [Fact]
        public void SettingsComeBackFromLoadAndABarePackNameIsNotSettings()
        {
            form.HandleVerb("themesave", "light");
            form.HandleVerb("preview", Settings("pack=pack.wad\nwarp=4\n"));
            form.HandleVerb("pack", "other.wad");
            var loaded = LauncherSettings.Load();
            Assert.Equal("light", loaded.Theme);
            Assert.Equal(gamePath, loaded.GamePath);
            Assert.Equal("other.wad", loaded.MapPack);
            Assert.Equal(4, loaded.Warp);
        }
    }
}
