/*
 * Checks the rules that sit beneath the player's jobs: the colon text form of ZDO ids, how the
 * route store and registry files cope with missing or broken JSON, the quote arithmetic, dock
 * tiers and upgrade prices, the limits of a dock's incoming list, dispatches that must be refused,
 * and water paths round land. Pure calls such as TradeWindQuote are asserted directly. The others
 * build docks and ships in the shared world and run through m_world.On. The file test backs up
 * both JSON files and writes them back in a finally block. SetCoins gives the player an exact coin
 * count before each priced action.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TradeWind.Tests
{
    [Collection("world")]
    public class RuleTests
    {
        /// <summary>
        /// The item name SetCoins counts and removes from the player's inventory.
        /// </summary>
        private const string Coins = "$item_coins";
        private readonly World m_world;

        public RuleTests(World world)
        {
            m_world = world;
        }

        [Fact]
        public void ZdoTextFormRoundTripsAndMalformedTextIsNone()
        {
            // The text form is the two parts of the id joined by a colon.
            Assert.Equal("123:45", TradeWindZdo.ToString(new ZDOID(123L, 45u)));
            // A negative first part and the largest second part must both survive the round trip.
            ZDOID far = new ZDOID(-7L, uint.MaxValue);
            Assert.Equal(far, TradeWindZdo.FromString(TradeWindZdo.ToString(far)));
            // Cases: null, empty, one part, three parts, a non-number, a negative second part, and
            // 4294967296 (one past uint.MaxValue). Each must give None rather than throw.
            foreach (string bad in new[] { null, "", "12", "1:2:3", "x:1", "1:-1", "1:4294967296" })
            {
                Assert.True(TradeWindZdo.FromString(bad).IsNone(), "'" + bad + "' should give None");
            }
        }

        [Fact]
        public void RoutesFileAndRegistryLoadEmptyWhenMissingOrBrokenAndKeepTheirEntries()
        {
            m_world.On(() =>
            {
                string routes = TradeWindStore.FilePath;
                string harbors = Path.Combine(BepInEx.Paths.ConfigPath, "tradewind_harbors.json");
                // Each backup holds the file's bytes, or null when the file is absent. Restore
                // uses the null to delete the file again.
                byte[] routesBackup = File.Exists(routes) ? File.ReadAllBytes(routes) : null;
                byte[] harborsBackup = File.Exists(harbors) ? File.ReadAllBytes(harbors) : null;
                try
                {
                    // A missing file, broken JSON and a literal "null" must each load as empty
                    // lists.
                    File.Delete(routes);
                    File.Delete(harbors);
                    AssertEmpty();
                    foreach (string broken in new[] { "{ not json", "null" })
                    {
                        File.WriteAllText(routes, broken);
                        File.WriteAllText(harbors, broken);
                        AssertEmpty();
                    }
                    // A registry file that can't be read is kept, not saved over with an empty one.
                    File.WriteAllText(harbors, "{ not json");
                    TradeWindRegistry.RenameShip("1:1", "Ship");
                    Assert.Equal("{ not json", File.ReadAllText(harbors));
                    // Replacing "b" keeps it at index 1 as the very same object, and "d" is
                    // appended. Load then returns all four, so each Upsert also writes the file.
                    List<TradeWindRouteData> list = new List<TradeWindRouteData> { Route("a", "A"), Route("b", "B"), Route("c", "C") };
                    TradeWindRouteData renamed = Route("b", "B2");
                    TradeWindStore.Upsert(list, renamed);
                    TradeWindStore.Upsert(list, Route("d", "D"));
                    Assert.Same(renamed, list[1]);
                    List<TradeWindRouteData> saved = TradeWindStore.Load();
                    Assert.Equal("a b c d", string.Join(" ", saved.Select(r => r.Id)));
                    Assert.Equal("B2", saved[1].Name);

                    File.WriteAllText(harbors, "{\"Docks\":[{\"Zdo\":\"1:1\",\"Name\":\"Old\",\"Kind\":\"dock\"}]}");
                    string before = File.ReadAllText(harbors);
                    // Renaming a dock the registry does not hold leaves the file byte for byte as
                    // it was.
                    TradeWindRegistry.RenameDock("9:9", "New");
                    Assert.Equal(before, File.ReadAllText(harbors));
                    TradeWindRegistry.RenameDock("1:1", "New");
                    Assert.Equal("New", Assert.Single(TradeWindRegistry.Load().Docks).Name);
                }
                finally
                {
                    Restore(routes, routesBackup);
                    Restore(harbors, harborsBackup);
                }
            });
        }

        [Fact]
        public void QuoteBillsWholeBlocksAndStacksWithFloors()
        {
            // Blocks round up, and a whole block is not billed twice.
            Assert.Equal(9, TradeWindQuote.Cost(250f, 1, 0, 3, 0));
            Assert.Equal(6, TradeWindQuote.Cost(200f, 1, 0, 3, 0));
            Assert.Equal(5 + 1 + 4 * 2, TradeWindQuote.Cost(10f, 4, 5, 1, 2));
            // Goods cost at least a coin; no goods cost nothing.
            Assert.Equal(1, TradeWindQuote.Cost(0f, 1, 0, 0, 0));
            Assert.Equal(0, TradeWindQuote.Cost(500f, 0, 5, 1, 1));
            // Negative distance and rates count as zero.
            Assert.Equal(1, TradeWindQuote.Cost(-300f, 2, -5, -1, -3));
            Assert.Equal(5 + 1, TradeWindQuote.Cost(300f, 1, 5, -4, 1));

            // Seconds is distance over speed, 100 m at 5 giving 20 s. Any speed below 0.5 acts as
            // 0.5, so 0.2 and −3 both give 200 s, not 500. A negative distance gives 0 s.
            Assert.Equal(20f, TradeWindQuote.Seconds(100f, 5f), 3);
            Assert.Equal(200f, TradeWindQuote.Seconds(100f, 0.2f), 3);
            Assert.Equal(200f, TradeWindQuote.Seconds(100f, -3f), 3);
            Assert.Equal(0f, TradeWindQuote.Seconds(-50f, 5f));
        }

        [Fact]
        public void UpgradeTakesCoinsAndTiersGrowTheChestTo48To80Slots()
        {
            Vector3 at = m_world.Area();
            TradeWindDock dock = m_world.Dock(m_world.Build("TradeWindDock", at.x, at.z));
            // A new dock has 48 slots and a chest 6 rows high, so each row holds 8. The heights
            // checked below are therefore slots / 8.
            m_world.WaitFor(() => dock.Container.GetInventory().GetHeight() == 6);
            Assert.Equal(48, m_world.On(() => dock.SlotCount));

            // One coin short of the 40 price: the reply names the price, and both the tier and the
            // coins stay as they were.
            SetCoins(39);
            Assert.Contains("40", m_world.On(() => TradeWindManager.Upgrade(dock)));
            Assert.Equal((1, 39), m_world.On(() => (dock.Tier, TradeWindManager.PlayerCoins())));

            // Tier 1 to 2 costs 40 for 64 slots, and 2 to 3 costs 90 for 80. Paying the exact
            // price leaves 0 coins.
            foreach ((int cost, string name, int slots) in new[] { (40, "Harbor", 64), (90, "Port", 80) })
            {
                SetCoins(cost);
                string reply = m_world.On(() => TradeWindManager.Upgrade(dock));
                Assert.StartsWith(name, reply);
                Assert.Contains(slots.ToString(), reply);
                Assert.Equal((slots, 0), m_world.On(() => (dock.SlotCount, TradeWindManager.PlayerCoins())));
                // The chest follows the tier on the dock's next frame.
                m_world.WaitFor(() => dock.Container.GetInventory().GetHeight() == slots / 8);
            }

            // Tier 3 is the last. A further upgrade takes no coins and leaves the tier at 3.
            SetCoins(90);
            m_world.On(() => TradeWindManager.Upgrade(dock));
            Assert.Equal((3, 90), m_world.On(() => (dock.Tier, TradeWindManager.PlayerCoins())));
        }

        [Fact]
        public void IncomingMergesCapsDistinctGoodsAndTakesOnlyWhatFits()
        {
            Vector3 at = m_world.Area();
            TradeWindDock dock = m_world.Dock(m_world.Build("TradeWindDock", at.x, at.z));
            m_world.On(() =>
            {
                // A second Wood merges into the first entry, making 15. The loop then fills the
                // other 47 slots.
                Assert.True(dock.TryStoreIncoming("Wood", 10));
                Assert.True(dock.TryStoreIncoming("Wood", 5));
                Assert.Equal(15, Assert.Single(dock.Incoming).Stack);
                for (int i = 1; i < dock.SlotCount; i++)
                {
                    Assert.True(dock.TryStoreIncoming("Good" + i, 1));
                }
                // With all 48 slots used, a new good is refused, but more of a good already queued
                // still merges.
                Assert.False(dock.TryStoreIncoming("Flint", 1));
                Assert.True(dock.TryStoreIncoming("Wood", 1));
                Assert.Equal(48, dock.Incoming.Count);
                Assert.Equal(16, dock.Incoming[0].Stack);

                // Far more Stone than the player's 8 x 4 slots of 50 hold.
                dock.Tier = 2;
                // Raising the tier gives room for a 49th entry.
                Assert.True(dock.TryStoreIncoming("Stone", 5000));
                Inventory inv = Player.m_localPlayer.GetInventory();
                ZDO zdo = dock.View.GetZDO();
                string queued = zdo.GetString(TradeWindDock.KeyIncoming);
                int stone = inv.CountItems("$item_stone");
                // Taking the stone fails as a whole. The queued ZDO string and the player's stone
                // count are both unchanged.
                Assert.Equal("Your inventory is full.", dock.TakeIncoming(dock.Incoming.Count - 1));
                Assert.Equal(queued, zdo.GetString(TradeWindDock.KeyIncoming));
                Assert.Equal(stone, inv.CountItems("$item_stone"));

                int wood = inv.CountItems("$item_wood");
                // Taking the 16 wood removes its entry, so 49 entries drop back to 48.
                Assert.StartsWith("Took 16 Wood", dock.TakeIncoming(0));
                Assert.Equal(wood + 16, inv.CountItems("$item_wood"));
                Assert.Equal(48, dock.Incoming.Count);
                Assert.DoesNotContain(dock.Incoming, c => c.Prefab == "Wood");
            });
        }

        [Fact]
        public void DispatchWithAnEmptyChestOrTooFewCoinsChangesNothing()
        {
            Vector3 at = m_world.Area();
            string a = m_world.Build("TradeWindDock", at.x, at.z);
            string b = m_world.Build("TradeWindDock", at.x, at.z + 200f);
            string ship = m_world.Build("TradeWindShip", at.x + 10f, at.z + 10f);
            TradeWindDock dock = m_world.Dock(a);
            // The route count before the test, so AssertNoRoute can tell that no route was added.
            int routes = m_world.On(() => TradeWindManager.Routes.Count);

            SetCoins(100);
            // An empty chest is refused before any coins are taken.
            Assert.Contains("empty", m_world.On(() => TradeWindManager.Dispatch(dock, b)));
            Assert.Equal(100, m_world.On(() => TradeWindManager.PlayerCoins()));
            AssertNoRoute(ship, routes);

            m_world.Run("give Wood 20");
            m_world.Run("put " + a + " Wood 20");
            SetCoins(3);
            // The price is read from the offer itself, so the assertions do not depend on the
            // configured rates.
            int cost = m_world.On(() => TradeWindManager.OffersFor(dock).Single(o => o.DockZdo == b).Coins);
            Assert.True(cost > 3);
            string reply = m_world.On(() => TradeWindManager.Dispatch(dock, b));
            Assert.Contains("need " + cost, reply);
            Assert.Contains("have 3", reply);
            Assert.Equal(3, m_world.On(() => TradeWindManager.PlayerCoins()));
            // A refused dispatch leaves both the coins and the chest's wood where they were.
            Assert.Equal(20, m_world.On(() => dock.Container.GetInventory().CountItems("$item_wood")));
            AssertNoRoute(ship, routes);
        }

        [Fact]
        public void DispatchSailsRoundAnIslandAndALandlockedDockIsNotConnected()
        {
            Vector3 at = m_world.Area();
            // A hill halfway between the first two docks forms the island the ship must sail
            // round.
            m_world.Run("land " + at.x + " " + (at.z + 100f) + " 40");
            // A lake: a ring of overlapping hills round the third dock.
            Vector3 lake = at + new Vector3(400f, 0f, 0f);
            for (int i = 0; i < 24; i++)
            {
                // 24 points 15° apart complete the circle, each 70 m from the third dock.
                Vector3 p = lake + Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward * 70f;
                // The points have fractions, so they are formatted with invariant digits to parse
                // the same in any culture.
                m_world.Run(string.Format(CultureInfo.InvariantCulture, "land {0} {1} 20", p.x, p.z));
            }
            string a = m_world.Build("TradeWindDock", at.x, at.z);
            string b = m_world.Build("TradeWindDock", at.x, at.z + 200f);
            string c = m_world.Build("TradeWindDock", lake.x, lake.z);
            m_world.Build("TradeWindShip", at.x + 10f, at.z - 10f);
            TradeWindDock dock = m_world.Dock(a);
            m_world.Run("give Wood 5");
            m_world.Run("put " + a + " Wood 5");

            List<TradeWindOffer> offers = m_world.On(() => TradeWindManager.OffersFor(dock));
            Assert.False(offers.Single(o => o.DockZdo == c).Connected);
            TradeWindOffer across = offers.Single(o => o.DockZdo == b);
            Assert.True(across.Connected);
            // The berths lie 200 m apart straight across the island.
            Assert.True(across.Meters > 201f, "path of " + across.Meters + " m");

            // Exactly the quoted price, so the dispatch is not refused for lack of coins.
            SetCoins(across.Coins);
            Assert.StartsWith("Sent", m_world.On(() => TradeWindManager.Dispatch(dock, b)));
            TradeWindRouteData route = m_world.RouteFrom(a);
            string path = m_world.On(() => ZDOMan.instance.GetZDO(TradeWindZdo.FromString(route.ShipZdo)).GetString(TradeWindShip.KeyPath));
            // The ship's path is stored as "x,z" points separated by ';'. More than two points
            // means at least one turn.
            Vector3[] points = path.Split(';').Select(Point).ToArray();
            Assert.True(points.Length > 2, path);
            // Every leg of it stays on water.
            Assert.True(m_world.On(() => Enumerable.Range(1, points.Length - 1).All(i => Enumerable.Range(0, 51)
                .All(t => TradeWindManager.SeaLevel() - TradeWindManager.GroundHeight(Vector3.Lerp(points[i - 1], points[i], t / 50f)) >= 1.5f))), path);

            // Leaves no voyage running for the later tests.
            m_world.EndLeg(route);
            m_world.WaitFor(() => m_world.RouteFrom(a) == null);
        }

        /// <summary>
        /// Removes every coin and then gives n. Zero or less leaves the player with none, since the
        /// give command only runs for a positive n.
        /// </summary>
        private void SetCoins(int n)
        {
            m_world.On(() =>
            {
                Inventory inv = Player.m_localPlayer.GetInventory();
                inv.RemoveItem(Coins, inv.CountItems(Coins));
            });
            if (n > 0)
            {
                m_world.Run("give Coins " + n);
            }
        }

        /// <summary>
        /// Checks that the manager's route count is unchanged and that the ship holds no route.
        /// </summary>
        private void AssertNoRoute(string shipId, int routes)
        {
            Assert.Equal(routes, m_world.On(() => TradeWindManager.Routes.Count));
            Assert.False(m_world.On(() => m_world.Find<TradeWindShip>(shipId).HasRoute));
        }

        private static void AssertEmpty()
        {
            Assert.Empty(TradeWindStore.Load());
            TradeWindRegistryFile file = TradeWindRegistry.Load();
            // Empty means all four registry lists, not only the dock list.
            Assert.Empty(file.Docks.Concat(file.Depots).Concat(file.Containers).Concat(file.Ships));
        }

        private static TradeWindRouteData Route(string id, string name)
        {
            // Only Id and Name are set. The store matches entries by Id, as the Upsert checks
            // show.
            return new TradeWindRouteData { Id = id, Name = name };
        }

        /// <summary>
        /// Deletes the file when it did not exist beforehand, otherwise writes back the saved
        /// bytes.
        /// </summary>
        private static void Restore(string path, byte[] backup)
        {
            if (backup == null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllBytes(path, backup);
            }
        }

        private static Vector3 Point(string text)
        {
            // Parses one "x,z" point of a ship's path onto the ground plane, with y set to 0.
            string[] xz = text.Split(',');
            return new Vector3(float.Parse(xz[0], CultureInfo.InvariantCulture), 0f, float.Parse(xz[1], CultureInfo.InvariantCulture));
        }
    }
}
