/*
 * Drives the web GUI over HTTP against the shared game and checks the game state behind each
 * answer: setting and clearing a dock's containers, refusing posts that are not JSON or carry a
 * foreign Origin, renames reaching the registry, a full route round trip, and routes surviving a
 * restart. Most posts go through Post, which needs a 200 and returns the reply's message, so
 * refusals are checked by their text. The restart test uses no shared game; it scripts two game
 * processes over standard input, on a folder and port of its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace TradeWind.Tests
{
    [Collection("world")]
    public class WebTests
    {
        private readonly World m_world;

        public WebTests(World world)
        {
            m_world = world;
        }

        [Fact]
        public void WebGuiServesThePageAndStateAndAssignsContainersToAJsonPostOnly()
        {
            (HttpStatusCode status, string page) = m_world.Http("GET", "/");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("<html>", page);
            Assert.Contains("<nav class='top'>", page);
            Assert.Equal(HttpStatusCode.NotFound, m_world.Http("GET", "/nothing").Status);

            // Area clears earlier tests' routes and registry and moves the player, so state lists
            // this test's harbors.
            Vector3 at = m_world.Area();
            string dock = m_world.Build("TradeWindDock", at.x, at.z);
            string depot = m_world.Build("TradeWindDepot", at.x + 10f, at.z - 10f);
            string chest = m_world.Build("piece_chest_wood", at.x - 10f, at.z - 10f);
            string ship = m_world.Build("TradeWindShip", at.x + 10f, at.z + 10f);

            Assert.Equal("Load container set.", Post("/dock/assign", new { zdo = dock, role = "load", container = chest }));
            Assert.Equal("Unload container set.", Post("/dock/assign", new { zdo = dock, role = "unload", container = depot }));
            // ToString turns the dock's stored container uid back into the user:id form Build
            // returned, so the ids compare as strings.
            Assert.Equal(chest, m_world.On(() => TradeWindZdo.ToString(m_world.Dock(dock).LoadContainer)));
            Assert.Equal(depot, m_world.On(() => TradeWindZdo.ToString(m_world.Dock(dock).UnloadContainer)));

            JObject state = State();
            JToken listed = state["docks"].Single(d => (string)d["zdo"] == dock);
            Assert.Equal(chest, (string)listed["load"]);
            Assert.Equal(depot, (string)listed["unload"]);
            // The plain chest is listed by the scan /state runs, beside the dock and the depot.
            Assert.Equal("dock depot chest", string.Join(" ", new[] { dock, depot, chest }
                .Select(id => (string)state["containers"].Single(c => (string)c["zdo"] == id)["kind"])));
            Assert.Contains(state["ships"], s => (string)s["zdo"] == ship);

            // A page of another site can send neither a form's content type nor its own origin.
            string clear = "{\"zdo\":\"" + dock + "\",\"role\":\"load\",\"container\":\"\"}";
            // Both bodies are valid JSON that would clear the slot; only the text/plain type or
            // the Origin header earns them the 403.
            Assert.Equal(HttpStatusCode.Forbidden, m_world.Http("POST", "/dock/assign", clear, "text/plain").Status);
            Assert.Equal(HttpStatusCode.Forbidden, m_world.Http("POST", "/dock/assign", clear, origin: "http://evil.example").Status);
            Assert.Equal(chest, m_world.On(() => TradeWindZdo.ToString(m_world.Dock(dock).LoadContainer)));

            Assert.Equal("Load container cleared.", Post("/dock/assign", new { zdo = dock, role = "load", container = "" }));
            Assert.True(m_world.On(() => m_world.Dock(dock).LoadContainer.IsNone()));
        }

        [Fact]
        public void EachRenameReachesTheRegistryAndAShipNotLoadedIsRefused()
        {
            Vector3 at = m_world.Area();
            string dock = m_world.Build("TradeWindDock", at.x, at.z);
            string chest = m_world.Build("piece_chest_wood", at.x - 10f, at.z - 10f);
            string ship = m_world.Build("TradeWindShip", at.x + 10f, at.z + 10f);

            Assert.Equal("Renamed to Saltmarsh.", Post("/dock/rename", new { zdo = dock, name = "Saltmarsh" }));
            Assert.Equal("Renamed to Grain Bin.", Post("/container/rename", new { zdo = chest, name = "Grain Bin" }));
            Assert.Equal("Renamed to Gull.", Post("/ship/rename", new { zdo = ship, name = "Gull" }));
            Assert.Equal("Saltmarsh", m_world.On(() => m_world.Dock(dock).Nickname));
            // The saved registry is read back, so each name is checked where it is stored and not
            // only on the live object.
            TradeWindRegistryFile reg = m_world.On(() => TradeWindRegistry.Load());
            Assert.Equal("Saltmarsh", TradeWindRegistry.Find(reg.Docks, dock).Name);
            Assert.Equal("Grain Bin", TradeWindRegistry.Find(reg.Containers, chest).Name);
            Assert.Equal("Gull", TradeWindRegistry.Find(reg.Ships, ship).Name);

            // An id with the ship's user part and a different number, for a ship that is not
            // loaded.
            string gone = ship.Split(':')[0] + ":987654321";
            Assert.Contains("not loaded", Post("/ship/rename", new { zdo = gone, name = "Ghost" }));
            Assert.Null(TradeWindRegistry.Find(m_world.On(() => TradeWindRegistry.Load()).Ships, gone));
        }

        [Fact]
        public void RoundTripCarriesLoadToUnloadBothWaysAndEndsWaitingThenDeletes()
        {
            Vector3 at = m_world.Area();
            string origin = m_world.Build("TradeWindDock", at.x, at.z);
            // The destination lies 200 m north, with its depot as unload and a second chest as
            // load for the way back; the origin gets a load container only.
            string dest = m_world.Build("TradeWindDock", at.x, at.z + 200f);
            string ship = m_world.Build("TradeWindShip", at.x + 10f, at.z + 10f);
            string outChest = m_world.Build("piece_chest_wood", at.x - 10f, at.z - 10f);
            string backChest = m_world.Build("piece_chest_wood", at.x - 10f, at.z + 210f);
            string depot = m_world.Build("TradeWindDepot", at.x + 10f, at.z + 210f);
            Post("/dock/assign", new { zdo = origin, role = "load", container = outChest });
            Post("/dock/assign", new { zdo = dest, role = "unload", container = depot });
            Post("/dock/assign", new { zdo = dest, role = "load", container = backChest });
            Stock(outChest, "Wood", 20);
            Stock(backChest, "Stone", 10);

            Assert.Contains("same dock", Post("/route/create", new { name = "Ferry", origin, destination = origin, ship }));
            Assert.Contains("not a known Trade Ship", Post("/route/create", new { name = "Ferry", origin, destination = dest, ship = ship.Split(':')[0] + ":987654321" }));
            Assert.Equal("Created Ferry.", Post("/route/create", new { name = "Ferry", origin, destination = dest, ship }));
            // RouteFrom gives the first saved route whose origin is this dock, and a new route
            // starts Idle.
            TradeWindRouteData route = m_world.RouteFrom(origin);
            Assert.Equal(TradeWindPhase.Idle, route.Phase);

            // The 20 Wood sit in one stack, hence "1 stack", and starting takes them all out of
            // the load chest.
            Assert.Equal("Ferry sails with 1 stack.", Post("/route/start", new { id = route.Id }));
            Assert.Equal(0, Count(outChest, "$item_wood"));
            Assert.Contains("already under way", Post("/route/start", new { id = route.Id }));
            Assert.Contains("Cargo is still aboard", Post("/route/delete", new { id = route.Id }));

            // EndLeg backdates the departure, so the next tick ends the outbound leg: the Wood
            // lands in the depot and the Stone is taken from the back chest for the return.
            m_world.EndLeg(route);
            m_world.WaitFor(() => route.Phase == TradeWindPhase.Returning);
            Assert.Equal(20, Count(depot, "$item_wood"));
            Assert.Equal(0, Count(backChest, "$item_stone"));
            m_world.EndLeg(route);
            m_world.WaitFor(() => route.Phase == TradeWindPhase.Waiting);
            // The origin has no unload container, so the goods wait in its incoming queue.
            Assert.Equal("Stone 10", m_world.On(() => string.Join(", ", m_world.Dock(origin).Incoming.Select(i => i.Prefab + " " + i.Stack))));
            Assert.Equal("Waiting", (string)State()["routes"].Single(r => (string)r["id"] == route.Id)["phase"]);

            // With no cargo aboard the delete goes through, the route is gone and the ship no
            // longer has one.
            Assert.Equal("Deleted Ferry.", Post("/route/delete", new { id = route.Id }));
            Assert.Null(m_world.RouteFrom(origin));
            Assert.False(m_world.On(() => m_world.Find<TradeWindShip>(ship).HasRoute));
        }

        [Fact]
        public void RoutesAndTheHarborRegistrySurviveARestartOfTheGame()
        {
            // Game.dll is launched with dotnet as a process of its own, which needs its
            // .runtimeconfig.json beside it.
            string game = Path.Combine(AppContext.BaseDirectory, "Game.dll");
            Assert.True(File.Exists(Path.ChangeExtension(game, ".runtimeconfig.json")));
            string dir = Path.Combine(Path.GetTempPath(), "tradewind-restart-" + Guid.NewGuid().ToString("N"));
            World.CopyDir(Path.Combine(World.InstalledGameDir(), "BepInEx", "plugins"), Path.Combine(dir, "BepInEx", "plugins"));
            int port = World.FreePort();
            World.WriteConfig(dir, port);
            try
            {
                using (Process first = StartGame(game, dir))
                {
                    first.StandardInput.WriteLine("build TradeWindDock 0 0");
                    string built = ReadUntil(first, "Built ");
                    string dock = built.Substring(built.LastIndexOf("Built ")).Split(' ')[2];
                    first.StandardInput.Write("build TradeWindDock 0 200\nbuild TradeWindShip 10 10\ngive Coins 100\ngive Wood 20\n"
                        + "put " + dock + " Wood 20\nuse " + dock + "\nclick Send\nquit\n");
                    // Finish returns everything printed after the first Built line, so "departed"
                    // must show there.
                    Assert.Contains("departed", Finish(first));
                }
                // The second session starts on the same folder, so the route and docks it reports
                // come from what the first one saved.
                using (Process second = StartGame(game, dir))
                {
                    second.StandardInput.Write("key LeftAlt+T\nscreen\nwait 3\nquit\n");
                    // The board is open and the game waits 3 s meanwhile.
                    string board = ReadUntil(second, "> wait 3");
                    string body;
                    using (HttpClient client = new HttpClient())
                    {
                        // The request is sent while the game waits, before quit is read; .Result
                        // blocks until the body arrives.
                        body = client.GetStringAsync("http://127.0.0.1:" + port + "/state").Result;
                    }
                    JObject state = JObject.Parse(body);
                    // The single route carries both docks' names; state writes the arrow as ->
                    // while the board label uses the arrow sign and two spaces.
                    Assert.Equal("Trade dock -> Trade dock", (string)state["routes"].Single()["name"]);
                    Assert.Equal(2, state["docks"].Count());
                    Assert.Contains("label \"Trade dock  →  Trade dock\"", board);
                    Finish(second);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Serializes the body as JSON with the default content type and no Origin, needs a 200 and
        /// returns the reply's message field.
        /// </summary>
        private string Post(string path, object body)
        {
            (HttpStatusCode status, string text) = m_world.Http("POST", path, Newtonsoft.Json.JsonConvert.SerializeObject(body));
            Assert.Equal(HttpStatusCode.OK, status);
            return (string)JObject.Parse(text)["message"];
        }

        private JObject State()
        {
            return JObject.Parse(m_world.Http("GET", "/state").Body);
        }

        /// <summary>
        /// The items are given to the player before put stores them in the container with the given
        /// id.
        /// </summary>
        private void Stock(string id, string item, int n)
        {
            m_world.Run("give " + item + " " + n);
            m_world.Run("put " + id + " " + item + " " + n);
        }

        private int Count(string id, string item)
        {
            // Counts by the item's name token, such as $item_wood, not by the prefab name Stock
            // takes.
            return m_world.On(() => m_world.Find<Container>(id).GetInventory().CountItems(item));
        }

        private static Process StartGame(string game, string dir)
        {
            // Runs through the host named by DOTNET_HOST_PATH, or dotnet on the path when that is
            // unset; input and output are redirected so the test can script and read the game.
            ProcessStartInfo info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add(game);
            info.ArgumentList.Add(dir);
            return Process.Start(info);
        }

        /// <summary>Reads the game's output up to the first line that starts with the text, and gives it back.</summary>
        private static string ReadUntil(Process game, string start)
        {
            string text = "";
            string line;
            while ((line = game.StandardOutput.ReadLine()) != null)
            {
                text += line + "\n";
                if (line.StartsWith(start))
                {
                    return text;
                }
            }
            throw new Xunit.Sdk.XunitException("the game ended before printing " + start);
        }

        private static string Finish(Process game)
        {
            // All output is read before waiting, so a full output pipe cannot hold the game up; a
            // game still running after 30 s is killed.
            string rest = game.StandardOutput.ReadToEnd();
            if (!game.WaitForExit(30000))
            {
                game.Kill();
            }
            return rest;
        }
    }
}
