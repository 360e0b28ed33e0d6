using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Game;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TradeWind.Tests
{
    /// <summary>
    /// One game for the whole run, started as a player starts it: the game stand-in's loader with
    /// the installed plugin, in a folder of its own, with the web GUI on a free port. The engine's
    /// state is static, so every test shares it and builds in an area of its own.
    /// </summary>
    public sealed class World : IDisposable
    {
        public readonly GameHost Host;
        public readonly string Dir;
        public readonly int Port;
        private static int s_area;

        public World()
        {
            Dir = Path.Combine(Path.GetTempPath(), "tradewind-" + Guid.NewGuid().ToString("N"));
            CopyDir(Path.Combine(InstalledGameDir(), "BepInEx", "plugins"), Path.Combine(Dir, "BepInEx", "plugins"));
            Port = FreePort();
            WriteConfig(Dir, Port);
            // The process's own TradeWind.dll is loaded first, so the loader reuses it and the tests
            // see the plugin's statics.
            Assert.NotNull(typeof(TradeWindPlugin).Assembly);
            Host = GameHost.Start(Dir);
        }

        public static string InstalledGameDir()
        {
            return typeof(GameHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameDir").Value;
        }

        public static void WriteConfig(string dir, int port)
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.tradewind.tradewind.cfg"),
                "[General]\nWebPort = " + port + "\nTickInterval = 0.1\n");
        }

        public static void CopyDir(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// A fresh stretch of open sea, 3 km from any other test's, with the player there. The
        /// saved routes and harbors of earlier tests, and the player's items, are cleared, as in a
        /// new save, so the board and the dock sheet list only this test's.
        /// </summary>
        public Vector3 Area()
        {
            On(() =>
            {
                TradeWindManager.Routes.Clear();
                TradeWindStore.SaveAll(TradeWindManager.Routes);
                TradeWindRegistry.Save(new TradeWindRegistryFile());
                TradeWindGui.Close();
                Inventory inventory = Player.m_localPlayer.GetInventory();
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                {
                    inventory.RemoveItem(item);
                }
            });
            Vector3 at = new Vector3(3000f * Interlocked.Increment(ref s_area), 0f, 0f);
            Run("goto " + at.x + " " + at.z);
            return at;
        }

        public string Run(string command)
        {
            return Host.Run(command);
        }

        public T On<T>(Func<T> f)
        {
            return Host.Invoke(f);
        }

        public void On(Action a)
        {
            Host.Invoke(() => { a(); return 0; });
        }

        /// <summary>Builds a piece as the player does and gives back its id, "user:id".</summary>
        public string Build(string prefab, float x, float z)
        {
            string text = Run("build " + prefab + " " + x + " " + z);
            string line = text.Split('\n').Last(l => l.StartsWith("Built "));
            return line.Split(' ')[2];
        }

        public TradeWindDock Dock(string id)
        {
            return On(() => TradeWindDock.All.First(d => TradeWindZdo.ToString(d.Uid) == id));
        }

        public T Find<T>(string id) where T : Component
        {
            return On(() => ZNetScene.instance.FindInstance(TradeWindZdo.FromString(id)).GetComponent<T>());
        }

        public TradeWindRouteData RouteFrom(string dockId)
        {
            return On(() => TradeWindManager.Routes.FirstOrDefault(r => r.Origin.DockZdo == dockId));
        }

        /// <summary>Waits, with the frames running, until the condition holds on the main thread.</summary>
        public void WaitFor(Func<bool> condition, float seconds = 10f)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!On(condition))
            {
                Assert.True(DateTime.UtcNow < until, "timed out waiting");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Ends the leg under way at once: the ship's departure is moved back by the whole leg, so
        /// the wall-clock voyage is over at the next tick.
        /// </summary>
        public void EndLeg(TradeWindRouteData route)
        {
            WaitFor(() => route.Phase == TradeWindPhase.Outbound || route.Phase == TradeWindPhase.Returning);
            On(() => ZDOMan.instance.GetZDO(TradeWindZdo.FromString(route.ShipZdo))
                .Set(TradeWindShip.KeyDepart, DateTime.UtcNow.Ticks - (long)((route.TotalSeconds + 1f) * TimeSpan.TicksPerSecond)));
        }

        public bool OnScreen(string text)
        {
            return On(() => GUI.Recorded.Any(c => c.Text == text));
        }

        /// <summary>Sets the hub's own board on or off, as its .cfg does.</summary>
        public void HubBoard(bool on)
        {
            On(() => UnityEngine.Object.FindObjectsOfType<MyMods.HubPlugin>()[0].Config.Bind("Board", "Enabled", true, "").Value = on);
        }

        public (HttpStatusCode Status, string Body) Http(string method, string path, string json = null,
            string contentType = "application/json", string origin = null)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + Port + path);
                if (json != null)
                {
                    request.Content = new StringContent(json, Encoding.UTF8);
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                }
                if (origin != null)
                {
                    request.Headers.Add("Origin", origin);
                }
                HttpResponseMessage response = client.Send(request);
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        public void Dispose()
        {
            Host.Quit();
        }
    }

    [CollectionDefinition("world")]
    public class WorldCollection : ICollectionFixture<World>
    {
    }
}
