using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Lidgren.Network;
using Newtonsoft.Json;
using Xunit;
using ZData;
using ZServer.Game.DataBase;
using ZServer.Game.Global;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests
{
    // A working directory holding the data that ships with the server (002_App/data).
    public static class TestWorld
    {
        /// <summary>
        /// The files copied into each new directory; a game or world file the server reads at start
        /// must be listed here.
        /// </summary>
        static readonly string[] shipped =
        {
            "game/items.json", "game/blocks.json", "game/crafts.json", "game/techs.json", "game/abilities.json",
            "game/species.json", "game/missions.json", "game/portal.json", "world/space_game.json"
        };

        /// <summary>
        /// The compile-time path of this file, two folders up (tests/Server.Tests), is the
        /// repository root, so the shipped data is found only where the sources still are.
        /// </summary>
        public static string RepoRoot => Path.GetFullPath(Path.Combine(SourceDir(), "..", ".."));

        static string SourceDir([CallerFilePath] string path = "") => Path.GetDirectoryName(path);

        public static string NewDir(int port = 0)
        {
            // A new directory on each call keeps saved users, maps and stations from one test out
            // of the next.
            string dir = Path.Combine(Path.GetTempPath(), "zserver-test-" + Guid.NewGuid().ToString("N"));
            foreach (string file in shipped)
            {
                string target = Path.Combine(dir, "data", file);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(RepoRoot, "002_App", "data", file), target);
            }
            // Only the port is set; 0 is the value in-process tests use.
            File.WriteAllText(Path.Combine(dir, "data", "settings.json"), "{\"gameConfig\":{\"port\":" + port + "}}");
            return dir;
        }

        /// <summary>
        /// Static and unguarded, which relies on the assembly-wide DisableTestParallelization
        /// above.
        /// </summary>
        static bool storesLoaded;

        // A fresh working directory, loaded as Program.Main does; the content and the static stores load once a
        // process (their Init is not repeatable), the settings and the world settings for each directory.
        public static string Enter()
        {
            string dir = NewDir();
            // The current directory is process-wide and the stores read and write relative paths
            // such as data/maps.
            Directory.SetCurrentDirectory(dir);
            if (!storesLoaded)
            {
                storesLoaded = true;
                ZServer.Program.Load();
                return dir;
            }
            // Later entries repeat only the per-directory part: the folders, the settings and the
            // world settings.
            foreach (string folder in ZServer.Program.folders) Directory.CreateDirectory(folder);
            ZServer.Data.Load();
            ZServer.Game.Global.SpaceGameInfo.Init();
            return dir;
        }

        // Waits until the condition holds.
        public static void Until(Func<bool> condition, string what, int timeoutMs = 10000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < timeoutMs, "timeout: " + what);
                Thread.Sleep(10);
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose; the listener is stopped so that the server can bind
            // the port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    // The server program started as the README says, in its own working directory.
    public class ServerProcess : IDisposable
    {
        public readonly string dir;
        public readonly int port;
        Process process;
        readonly StringBuilder output = new StringBuilder();

        public ServerProcess()
        {
            // The port is picked first because NewDir writes it into settings.json.
            port = TestWorld.FreePort();
            dir = TestWorld.NewDir(port);
        }

        // Before the start: a player (name, code) whose unit the test prepares, saved as the database does.
        public void SeedPlayer(string name, string code, Action<Unit> prepare) => SeedUser(name, code, (user, unit) => prepare(unit));

        // A player (code "1") at pos, of a level that may take land, holding pairs (item type, count); the first is equipped.
        public User SeedPlayerAt(string name, Vector2w pos, Action<Unit> more, params int[] items) => SeedUser(name, "1", (user, unit) =>
        {
            unit.pos = pos;
            unit.GetParam(UnitParamTypeLong.level).val = 5;
            more?.Invoke(unit);
            // Items must come in pairs: an odd count makes items[i + 1] run past the end.
            for (int i = 0; i < items.Length; i += 2) unit.AddItem(items[i], items[i + 1], 1e12);
            if (items.Length > 0) unit.Inventory.Equip(unit.Inventory.GetItem(0));
        });

        // The same, with the user too (its role, map, clan...).
        public User SeedUser(string name, string code, Action<User, Unit> prepare)
        {
            // The stores load from the server's directory, so their saves land in dir/data; the
            // caller's directory is restored even when a step throws.
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try
            {
                ZServer.Data.Load();
                GameData.Load();
                ZServer.Game.Global.SpaceGameInfo.Init();
                ZServer.Game.Global.ZSpeciesManager.Init();
                GameDataBase db = new GameDataBase();
                db.Load();
                User user = db.CreateUser(out Unit unit);
                user.name = name;
                user.code = code;
                prepare(user, unit);
                db.SaveUser(user.id, name, code, Bytes(w => user.Write(w)));
                db.SaveUnit(unit.id, Bytes(w => unit.Write(w)));
                return user;
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        // Before the start: the start planet's map as the server makes it (size, land type, ores), all water
        // with a little land (under 512 cells: no wild bots), no seeds, no stone spots (nothing moves or grows on
        // its own), then edited by the test.
        public void SeedMap(Action<Map> edit)
        {
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try
            {
                ZServer.Data.Load();
                GameData.Load();
                // The star is generated as the server generates it at start, so its first object
                // gives the size, land type and id the server will expect.
                SpaceObject so = new StarSystem(1, new Random(), 1).data.spaceObjects[0];
                OreResources ore = new OreResources();
                ore.Init(so.resources, so.landType);
                Map map = new Map(so.size, 0, 0f, so.landType, ore, 0);
                for (int x = 0; x < map.Size.x; x++)
                {
                    for (int y = 0; y < map.Size.y; y++)
                    {
                        map.ChangeGround(new Vector2w(x, y), false);
                        map.Cells[x, y].underground = null;
                    }
                }
                map.stonePos.Clear();
                edit(map);
                // A fresh directory holds only data/game and data/world, so the map folders must
                // exist before the save.
                Directory.CreateDirectory("data/maps");
                Directory.CreateDirectory("data/map_info");
                // The name must be the one the server loads for this object id.
                map.Save(so.id, "data/maps/map" + so.id + ".dt", 0);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        // A client logged in as a seeded player (code "1").
        public GameClient Play(string name, out Unit unit)
        {
            GameClient client = new GameClient(port);
            // Only players seeded with code "1" can log in this way.
            unit = client.Login(name, "1", out _);
            return client;
        }

        internal static byte[] Bytes(Action<BinaryWriter> write)
        {
            using MemoryStream ms = new MemoryStream();
            using BinaryWriter w = new BinaryWriter(ms);
            // Saved records begin with the version, as the database's own saves do.
            w.Write(GameConst.mapVersion);
            write(w);
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Output lines arrive on the process's reader threads, so every read and write takes the
        /// lock.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public void Start()
        {
            // Cleared so that, on a restart, WaitOutput does not match a line from the earlier
            // run.
            lock (output) output.Clear();
            string dll = typeof(ZServer.Program).Assembly.Location;
            ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + dll + "\"")
            {
                WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The handlers are attached before BeginOutputReadLine so that no line is missed.
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            WaitOutput("Listening on port", 60000);
        }

        public void WaitOutput(string text, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                // A server that exits fails at once, with its output, instead of waiting out the
                // timeout.
                Assert.False(process.HasExited, "server exited:\n" + Output);
                Assert.True(sw.ElapsedMilliseconds < timeoutMs, "no '" + text + "':\n" + Output);
                Thread.Sleep(50);
            }
        }

        // Stops the server the way an operator does: exit.txt in its working directory.
        public void Stop()
        {
            File.WriteAllText(Path.Combine(dir, "exit.txt"), "");
            Assert.True(process.WaitForExit(60000), "server did not stop:\n" + Output);
            process.WaitForExit(); // the timed wait does not wait for the redirected output to drain
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree when a test fails before Stop.
            if (process != null && !process.HasExited) process.Kill(true);
            // The directory can only be deleted once the process no longer uses it.
            process?.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    // Plays the game client: sends MsgClient* messages, reads MsgServer* messages.
    public class GameClient : IDisposable
    {
        readonly NetClient net = new NetClient();

        public GameClient(int port)
        {
            net.Connect("127.0.0.1", port);
        }

        // Logs in (empty name and code: a new user) and waits for the user and its unit.
        public Unit Login(string name, string code, out UserData user)
        {
            Send(EMsgNetClient.loginCode, new MsgClientLoginCode { name = name, code = code });
            // Wait drops the messages it skips, so this relies on the user arriving before the
            // unit.
            user = Wait<MsgServerUser>(EMsgNetServer.user).user;
            return Wait<MsgServerUnit>(EMsgNetServer.unit).unit;
        }

        public void Send(EMsgNetClient type, object body)
        {
            NetOutgoingMessage msg = net.CreateMessage();
            msg.Write((int)type);
            msg.Write(JsonConvert.SerializeObject(body));
            net.SendMessage(msg);
        }

        // Waits for the next server message of this type, skipping the others.
        public T Wait<T>(EMsgNetServer type, int timeoutMs = 30000) where T : MsgNetServer, new()
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                // The one-second poll lets the timeout be checked; a call can overrun it by up to
                // a second.
                NetIncomingMessage msg = net.WaitMessage(1000);
                if (msg == null || msg.MessageType != NetIncomingMessageType.Data) continue;
                EMsgNetServer t = (EMsgNetServer)msg.ReadInt32();
                string json = msg.ReadString();
                if (t != type) continue;
                T result = new T();
                // An empty JSON string means the body follows in binary form, read by the message
                // itself.
                if (json != "") JsonConvert.PopulateObject(json, result);
                else result.Read(msg);
                return result;
            }
            throw new TimeoutException("no server message " + type);
        }

        // Waits for the next server message of this type that matches, skipping the others.
        public T WaitFor<T>(EMsgNetServer type, Func<T, bool> match, int timeoutMs = 30000) where T : MsgNetServer, new()
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                // The remaining time is passed on: 30000 ms with 29500 spent leaves 500. At least
                // 1 keeps a spent budget from skipping the last read.
                T msg = Wait<T>(type, Math.Max(1, timeoutMs - (int)sw.ElapsedMilliseconds));
                if (match(msg)) return msg;
            }
        }

        public void Dispose()
        {
            net.Disconnect("");
        }
    }
}
