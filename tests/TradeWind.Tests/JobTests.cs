/*
 * Drives one shared game world through typed commands (use, click, type, goto, wait, key, give,
 * put) and checks the results in on-screen text, dock and route state, the host's log and the HTTP
 * /state body. Each test builds its docks, chests and ships around the point m_world.Area()
 * returns. Calls that read or change game objects go through m_world.On, which hands back the
 * lambda's value. Tests that turn the hub board off turn it back on in a finally block, so the
 * next test in the "world" collection starts with the board on.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TradeWind.Tests
{
    /// <summary>The player's jobs, played through the dock sheet, the board and the signs.</summary>
    [Collection("world")]
    public class JobTests
    {
        private readonly World m_world;

        public JobTests(World world)
        {
            m_world = world;
        }

        /// <summary>
        /// Returns the container the inventory screen has open, or null once none is open. Tests
        /// compare it with a dock's Container to tell which chest is open.
        /// </summary>
        private Container OpenContainer()
        {
            return m_world.On(() => InventoryGui.instance.CurrentContainer);
        }

        [Fact]
        public void UsingADockOpensItsSheetOrItsChest()
        {
            // The dock is 4 m north of the area point and the plain chest 3 m east of it.
            Vector3 at = m_world.Area();
            string dock = m_world.Build("TradeWindDock", at.x, at.z + 4f);
            string chest = m_world.Build("piece_chest_wood", at.x + 3f, at.z);

            // With the hub's board on, the sheet opens inside its hall.
            m_world.Run("use " + dock);
            // With the board on, the sheet is hosted in the hall under "tradewind" and the mod's
            // own window stays hidden.
            Assert.True(m_world.On(() => MyMods.HallClient.IsHosting("tradewind") && !TradeWindGui.Visible));
            Assert.True(m_world.OnScreen("TRADE DOCK"));
            Assert.DoesNotContain("failed", m_world.Run("click Open"));
            Assert.Equal(m_world.Dock(dock).Container, OpenContainer());

            // With the board off, using the dock shows the mod's own window instead. Clicking Open
            // in it closes that window and opens the dock's chest.
            m_world.HubBoard(false);
            try
            {
                m_world.Run("use " + dock);
                Assert.True(m_world.On(() => TradeWindGui.Visible));
                Assert.DoesNotContain("Exception", m_world.Run("click Open"));
                Assert.False(m_world.On(() => TradeWindGui.Visible));
                Assert.Equal(m_world.Dock(dock).Container, OpenContainer());

                // The dock's chest stays open out to 18 m; a plain chest closes at the usual distance.
                m_world.Run("goto " + at.x + " " + (at.z + 20f));
                m_world.Run("wait 0.1");
                Assert.NotNull(OpenContainer());
                m_world.Run("goto " + at.x + " " + (at.z + 24f));
                m_world.Run("wait 0.1");
                Assert.Null(OpenContainer());

                m_world.Run("goto " + at.x + " " + at.z);
                // A shift-use skips the sheet and opens the dock's chest directly.
                m_world.Run("use " + dock + " shift");
                Assert.Equal(m_world.Dock(dock).Container, OpenContainer());
                // Opening the plain chest replaces the dock's chest. At the next spot the player
                // is about 8.5 m from it (3 m across, 8 m along), and it is already shut there.
                m_world.Run("use " + chest);
                m_world.Run("goto " + at.x + " " + (at.z + 8f));
                m_world.Run("wait 0.1");
                Assert.Null(OpenContainer());
            }
            finally
            {
                // Restored even when an assertion fails, so the next test does not inherit a board
                // that is off.
                m_world.HubBoard(true);
            }
        }

        [Fact]
        public void DockSheetRenamesUpgradesAndListsTheWaterRoutes()
        {
            Vector3 at = m_world.Area();
            // The second dock is 300 m due north, and its row on the sheet is checked below.
            string dock = m_world.Build("TradeWindDock", at.x, at.z);
            m_world.Build("TradeWindDock", at.x, at.z + 300f);
            // A third dock ringed by land: no water route reaches it.
            m_world.Run("land " + (at.x + 400f) + " " + at.z + " 60");
            m_world.Build("TradeWindDock", at.x + 400f, at.z);

            m_world.Run("use " + dock);
            // Clicks the control whose label is empty, which is the name field while it is blank,
            // so the typed text goes into it.
            m_world.Run("click \"\"");
            m_world.Run("type Stormhaven");
            m_world.Run("click Rename");
            Assert.True(m_world.OnScreen("Renamed to Stormhaven."));
            // The new name must reach the dock's hover text and the /state JSON, not only the
            // sheet.
            Assert.Equal("Stormhaven", m_world.On(() => m_world.Dock(dock).GetComponentInChildren<TradeWindDockInteract>().GetHoverName()));
            Assert.Contains("\"name\":\"Stormhaven\"", m_world.Http("GET", "/state").Body);

            Assert.True(m_world.OnScreen("Trade dock"));
            Assert.True(m_world.OnScreen("300 m  ·  1m"));
            Assert.True(m_world.OnScreen("No water route"));

            // Goods in the chest but no Trade Ship near: the offer is priced and says so.
            m_world.Run("give Stone 10");
            m_world.Run("put " + dock + " Stone 10");
            // The wait gives the sheet time to requote after the chest is filled, so the row can
            // show a coin price.
            m_world.Run("wait 1.6");
            Assert.True(m_world.OnScreen("300 m  ·  1m  ·  9 coins"));
            Assert.True(m_world.OnScreen("No ship"));

            // 40 coins is exactly the price on the upgrade button.
            m_world.Run("give Coins 40");
            m_world.Run("click \"Upgrade to Harbor (64 slots, 40 coins)\"");
            Assert.True(m_world.OnScreen("Harbor now, with 64 slots."));
        }

        [Fact]
        public void SentGoodsSailToTheOtherDockAndAreTaken()
        {
            Vector3 at = m_world.Area();
            string from = m_world.Build("TradeWindDock", at.x, at.z);
            string to = m_world.Build("TradeWindDock", at.x, at.z + 200f);
            // The ship stands near the origin dock, 200 m from the destination.
            string ship = m_world.Build("TradeWindShip", at.x + 10f, at.z + 10f);
            m_world.Run("give Coins 100");
            m_world.Run("give Wood 20");
            m_world.Run("put " + from + " Wood 20");

            m_world.Run("use " + from);
            string sent = m_world.Run("click Send");
            Assert.Contains("Message: Trade Ship departed for Trade dock.", sent);
            // The 20 wood is one stack. Paying for it takes 8 of the 100 coins, leaving 92.
            Assert.True(m_world.OnScreen("Sent 1 stack to Trade dock for 8 coins."));
            Assert.Equal(92, m_world.On(() => TradeWindManager.PlayerCoins()));

            // Back on the board the shipment sails; half way through its leg the hull is half way.
            Assert.DoesNotContain("failed", m_world.Run("click ✕"));
            TradeWindRouteData route = m_world.RouteFrom(from);
            m_world.WaitFor(() => route.Phase == TradeWindPhase.Outbound);
            Assert.True(m_world.OnScreen("Outbound"));
            // Sets the stored departure back by half the leg's seconds, in UtcNow ticks, so the
            // ship's clock reads half way. With the berths 200 m apart, the hull's z must then lie
            // 90 to 120 m past the origin.
            m_world.On(() => ZDOMan.instance.GetZDO(TradeWindZdo.FromString(route.ShipZdo))
                .Set(TradeWindShip.KeyDepart, System.DateTime.UtcNow.Ticks - (long)(route.TotalSeconds * 0.5f * System.TimeSpan.TicksPerSecond)));
            m_world.Run("wait 0.2");
            Assert.InRange(m_world.Find<TradeWindShip>(ship).transform.position.z, at.z + 90f, at.z + 120f);
            Assert.True(m_world.OnScreen("20s left  ·  1 stacks aboard"));

            // Ending the leg completes the delivery and removes the route, so RouteFrom turns
            // null.
            m_world.EndLeg(route);
            m_world.WaitFor(() => m_world.RouteFrom(from) == null);
            // These messages are checked in the host's full line log because they are printed
            // while the test is waiting, not in the reply of any one command.
            string log = string.Join("\n", Game.GameHost.Lines);
            Assert.Contains("Message: Trade Ship arrived at Trade dock.", log);
            Assert.Contains("Message: Trade Ship delivered its goods to Trade dock.", log);

            m_world.Run("goto " + at.x + " " + (at.z + 200f));
            m_world.Run("use " + to);
            Assert.True(m_world.OnScreen("20  $item_wood"));
            m_world.Run("click Take");
            Assert.True(m_world.OnScreen("Took 20 Wood."));
            Assert.Equal(20, m_world.On(() => Player.m_localPlayer.GetInventory().CountItems("$item_wood")));
            // Take moves the goods into the player's inventory and leaves the dock's incoming list
            // empty.
            Assert.Empty(m_world.Dock(to).Incoming);
        }

        [Fact]
        public void BoardRecallsAShipmentAndHoldsItOutsideAFullDock()
        {
            Vector3 at = m_world.Area();
            string from = m_world.Build("TradeWindDock", at.x, at.z);
            string to = m_world.Build("TradeWindDock", at.x, at.z + 200f);
            m_world.Build("TradeWindShip", at.x + 10f, at.z + 10f);
            m_world.Run("give Coins 100");
            m_world.Run("give Wood 20");

            // Recalled on the way out, the goods come back to the origin.
            m_world.Run("put " + from + " Wood 10");
            // Dispatches directly instead of through the sheet. The board is then opened with its
            // key to recall the shipment.
            m_world.On(() => TradeWindManager.Dispatch(m_world.Dock(from), to));
            TradeWindRouteData route = m_world.RouteFrom(from);
            m_world.WaitFor(() => route.Phase == TradeWindPhase.Outbound);
            m_world.Run("key LeftAlt+T");
            m_world.Run("click Recall");
            // Recall switches the route to Returning at once, before any further frame runs.
            Assert.Equal(TradeWindPhase.Returning, route.Phase);
            m_world.EndLeg(route);
            m_world.WaitFor(() => m_world.RouteFrom(from) == null);
            // Recalled goods land in the origin's incoming list, not back in its chest.
            Assert.Equal(10, m_world.Dock(from).Incoming.Single(i => i.Prefab == "Wood").Stack);

            // The destination's incoming is full: the cargo waits aboard until room is made.
            m_world.On(() =>
            {
                TradeWindDock dest = m_world.Dock(to);
                // Five stone plus SlotCount−1 distinct one-item goods fill every incoming slot. No
                // Wood entry exists that the coming cargo could merge into.
                dest.TryStoreIncoming("Stone", 5);
                for (int i = 1; i < dest.SlotCount; i++)
                {
                    dest.TryStoreIncoming("Good" + i, 1);
                }
            });
            m_world.Run("put " + from + " Wood 10");
            m_world.On(() => TradeWindManager.Dispatch(m_world.Dock(from), to));
            route = m_world.RouteFrom(from);
            m_world.EndLeg(route);
            m_world.WaitFor(() => route.Phase == TradeWindPhase.UnloadingDest);
            m_world.Run("wait 0.3");
            // Some time after unloading begins, the one stack is still aboard because there is no
            // room for it.
            Assert.Single(route.Cargo);
            Assert.True(m_world.OnScreen("Waiting outside"));

            m_world.Run("goto " + at.x + " " + (at.z + 200f));
            // Closes the board so that using the dock opens its sheet.
            m_world.On(() => TradeWindGui.Close());
            m_world.Run("use " + to);
            // Taking an entry frees a slot. The waiting ship then unloads into it and its route
            // ends.
            m_world.Run("click Take");
            m_world.WaitFor(() => m_world.RouteFrom(from) == null);
            Assert.Equal(10, m_world.Dock(to).Incoming.Single(i => i.Prefab == "Wood").Stack);
        }

        [Fact]
        public void NameSignRenamesADepot()
        {
            Vector3 at = m_world.Area();
            string depot = m_world.Build("TradeWindDepot", at.x + 3f, at.z);

            // Using the depot through its name sign opens a rename page instead of the depot
            // itself.
            m_world.Run("use " + depot + " TradeWindNameSign");
            Assert.True(m_world.OnScreen("RENAME"));
            m_world.Run("click \"\"");
            m_world.Run("type North Store");
            m_world.Run("click Save");
            // The name is stored in the registry under the depot's id and shows up in /state.
            Assert.Equal("North Store", m_world.On(() => TradeWindRegistry.ContainerName(depot)));
            Assert.Contains("\"name\":\"North Store\"", m_world.Http("GET", "/state").Body);

            // The page opens again with the name it has now.
            m_world.Run("use " + depot + " TradeWindNameSign");
            // GUI.Recorded holds the controls drawn for the current page. A text field already
            // showing the saved name proves the page reopens with it.
            Assert.True(m_world.On(() => GUI.Recorded.Any(c => c.Kind == "textfield" && c.Text == "North Store")));
            m_world.On(() => TradeWindGui.Close());
        }

        [Fact]
        public void OpenBoardHoldsThePlayersInputUntilEscape()
        {
            Vector3 at = m_world.Area();
            string dock = m_world.Build("TradeWindDock", at.x, at.z + 4f);
            m_world.HubBoard(false);
            try
            {
                // A mouse delta set before the board opens must be hidden while it is open and
                // visible again after Escape.
                m_world.On(() => ZInput.SetMouseDelta(new Vector2(3f, 4f)));
                m_world.Run("use " + dock);
                Assert.False(m_world.On(() => ForwardHeld()));
                Assert.Equal(Vector2.zero, m_world.On(() => ZInput.GetMouseDelta()));
                Vector3 before = m_world.On(() => Player.m_localPlayer.transform.position);
                // Two presses of W while the board is open must leave the player where they stood.
                m_world.Run("key W");
                m_world.Run("key W");
                Assert.Equal(before, m_world.On(() => Player.m_localPlayer.transform.position));

                m_world.Run("key Escape");
                Assert.False(m_world.On(() => TradeWindGui.Visible));
                Assert.True(m_world.On(() => ForwardHeld()));
                Assert.Equal(new Vector2(3f, 4f), m_world.On(() => ZInput.GetMouseDelta()));
                // The wait runs a few frames, so the next W press can move the player.
                m_world.Run("wait 0.3");
                m_world.Run("key W");
                Assert.NotEqual(before, m_world.On(() => Player.m_localPlayer.transform.position));

                // The menu key held for many frames opens the board once.
                m_world.Run("key LeftAlt+T 0.2");
                Assert.True(m_world.On(() => TradeWindGui.Visible));
            }
            finally
            {
                // Clears the mouse delta so that no stray motion reaches the tests that follow.
                m_world.On(() => ZInput.SetMouseDelta(Vector2.zero));
                m_world.HubBoard(true);
            }
        }

        private static bool ForwardHeld()
        {
            Input.Held.Add(KeyCode.W);
            bool held = ZInput.GetButton("Forward") && ZInput.GetButtonDown("Forward");
            Input.Held.Remove(KeyCode.W);
            return held;
        }
    }
}
