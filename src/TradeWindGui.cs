/*
 * Paints the Trade Wind panel with Unity's immediate-mode GUI and keeps all of its state in static
 * fields that every call shares. The Open methods pick one of three pages by setting m_dock or
 * m_renameZdo, and DrawBody checks them in a fixed order each frame: the rename page when a rename
 * target is set, then the sheet of m_dock, and otherwise the board of routes under way. Render
 * paints a draggable standalone panel over a dimmed screen, while DrawHosted paints the same body
 * into a rectangle that Harbor Hall passes in. Maintain uses Time.deltaTime, so it runs once per
 * frame to age the status line and to close the panel when the player dies or walks away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TradeWind
{
    // The Trade Wind board, painted with IMGUI. It sits at the right of the
    // screen and can be dragged by its top edge; inside Harbor Hall it is
    // drawn in the hall's own window instead.
    public static class TradeWindGui
    {
        /// <summary>
        /// True while the standalone panel should be painted. Render returns at once when it is
        /// false, and each Open method sets it false when the hall takes the page.
        /// </summary>
        public static bool Visible;
        /// <summary>
        /// Recomputed after each draw. It is true when the focused control is "tw-dock-name", and
        /// the dock name field and the rename field both use that control name.
        /// </summary>
        public static bool Typing;

        /// <summary>
        /// Raised only around the container.Interact call in OpenContainer and lowered right after
        /// it, so it reads true only while that call runs.
        /// </summary>
        internal static bool OpeningContainer;

        /// <summary>
        /// The dock whose sheet is shown; null means the board or rename page. Close and the
        /// header's close button can clear it in the middle of a draw, so the draw methods check it
        /// again after those buttons.
        /// </summary>
        private static TradeWindDock m_dock;
        /// <summary>
        /// Status text under the current page. SetStatus gives it a 5 second life, and Maintain
        /// counts that down and clears it.
        /// </summary>
        private static string m_status;
        private static float m_statusTimer;
        /// <summary>
        /// Scroll position shared by the offer list on a dock sheet and the route list on the
        /// board.
        /// </summary>
        private static Vector2 m_scroll;
        private static Vector2 m_listScroll;
        private static Vector2 m_inScroll;
        /// <summary>
        /// Offers and the outgoing stack count are cached together by RefreshOffers. m_shipsReady
        /// is filled again by CountShips on every DrawDock.
        /// </summary>
        private static List<TradeWindOffer> m_offers;
        private static int m_stacks;
        private static int m_shipsReady;
        /// <summary>
        /// Rename target id, its kind, and the text being edited. The kind "ship" shows SKIFF and
        /// calls RenameShip; any other kind is treated as a chest.
        /// </summary>
        private static string m_renameZdo;
        private static string m_renameKind;
        private static string m_renameName;
        /// <summary>
        /// Panel rectangle in screen space. A width under 10 means it has not been placed yet.
        /// DrawBody narrows it for a while and then restores it.
        /// </summary>
        private static Rect m_panel;
        private static bool m_dragging;
        private static Vector2 m_dragOffset;
        /// <summary>
        /// A 1x1 white texture. DrawRect tints it through GUI.color to fill a rectangle with any
        /// colour.
        /// </summary>
        private static Texture2D m_white;
        private static GUIStyle m_field;
        /// <summary>
        /// Text of the last exception logged by DrawHosted, so a failure that repeats every frame
        /// is written to the log only once in a row.
        /// </summary>
        private static string m_lastDrawError;
        private static string m_editName = "";
        /// <summary>
        /// Time of the last offer refresh. Setting it to -100 makes the next RefreshOffers reload
        /// at once, because Time.unscaledTime minus -100 is at least 100 seconds, well past the 1.5
        /// second window.
        /// </summary>
        private static float m_offerAt = -100f;

        /// <summary>
        /// Backdrop is 40% black and dims the whole screen behind the standalone panel.
        /// </summary>
        private static readonly Color ColBackdrop = new Color(0f, 0f, 0f, 0.4f);
        private static readonly Color ColWindowBg = new Color(0.08f, 0.1f, 0.14f, 0.98f);
        private static readonly Color ColWindowBorder = new Color(0.74f, 0.58f, 0.28f, 1f);
        private static readonly Color ColWindowBorderInner = new Color(0.18f, 0.23f, 0.32f, 0.85f);
        private static readonly Color ColCardBg = new Color(0.09f, 0.11f, 0.16f, 0.96f);
        private static readonly Color ColCardBorder = new Color(0.22f, 0.28f, 0.38f, 0.85f);
        private static readonly Color ColCardHeaderBg = new Color(0.12f, 0.16f, 0.22f, 1f);
        private static readonly Color ColGold = new Color(1f, 0.84f, 0.38f, 1f);
        private static readonly Color ColWhite = new Color(0.92f, 0.95f, 0.98f, 1f);
        private static readonly Color ColMuted = new Color(0.6f, 0.66f, 0.75f, 1f);
        private static readonly Color ColCyan = new Color(0.4f, 0.8f, 1f, 1f);
        private static readonly Color ColGreen = new Color(0.38f, 0.88f, 0.48f, 1f);
        private static readonly Color ColRed = new Color(0.95f, 0.38f, 0.38f, 1f);
        /// <summary>
        /// Label styles cached by Style, keyed on size, weight, anchor, wrap and colour.
        /// </summary>
        private static readonly Dictionary<string, GUIStyle> m_styles = new Dictionary<string, GUIStyle>();

        /// <summary>
        /// Closes only when the visible page is the board, meaning no dock and no rename target.
        /// From a dock sheet, the rename page or a hidden panel it switches to the board instead.
        /// For example, pressing it while a dock sheet shows brings up the board rather than
        /// closing.
        /// </summary>
        public static void Toggle()
        {
            if (Visible && m_dock == null && string.IsNullOrEmpty(m_renameZdo)) { Close(); return; }
            OpenBoard();
        }

        /// <summary>
        /// Clearing m_dock and m_renameZdo makes DrawBody choose the board. When the hall's TryOpen
        /// returns true, the standalone panel stays hidden.
        /// </summary>
        public static void OpenBoard()
        {
            m_dock = null;
            m_renameZdo = null;
            m_status = null;
            if (MyMods.HallClient.TryOpen("tradewind")) { Visible = false; return; }
            Visible = true;
        }

        // Shift or the alt-place key asks for the chest rather than the board.
        internal static bool ChestModifier(bool alt)
        {
            // Either a true alt argument or the AltPlace button is enough on its own; otherwise
            // the result is whether either shift key is held.
            if (alt || ZInput.GetButton("AltPlace")) return true;
            return UnityEngine.Input.GetKey(KeyCode.LeftShift) ||
                   UnityEngine.Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>
        /// Leaves nothing open on the panel. OpenContainer calls Close, which hides the panel and
        /// sets m_dock back to null, so after this call only the chest is open.
        /// </summary>
        public static void OpenStorage(TradeWindDock dock)
        {
            if (dock == null || dock.Container == null) return;
            m_dock = dock;
            OpenContainer(dock.Container);
        }

        /// <summary>
        /// Resets the name field, the cached offers and the scroll position, so a sheet never shows
        /// leftovers from the dock it showed before.
        /// </summary>
        public static void OpenFor(TradeWindDock dock)
        {
            if (dock == null) return;
            m_dock = dock;
            m_editName = dock.Nickname ?? "";
            m_renameZdo = null;
            m_offers = null;
            m_offerAt = -100f;
            m_scroll = Vector2.zero;
            m_status = null;
            if (MyMods.HallClient.TryOpen("tradewind")) { Visible = false; return; }
            Visible = true;
        }

        /// <summary>
        /// Setting m_renameZdo gives the rename page priority in DrawBody over any dock or board. A
        /// null currentName becomes an empty field.
        /// </summary>
        public static void OpenRename(string zdo, string kind, string currentName)
        {
            m_renameZdo = zdo;
            m_renameKind = kind;
            m_renameName = currentName ?? "";
            m_dock = null;
            m_status = null;
            if (MyMods.HallClient.TryOpen("tradewind")) { Visible = false; return; }
            Visible = true;
        }

        /// <summary>
        /// Restarts the 5 second timer even when the text is unchanged. A null text simply shows
        /// nothing.
        /// </summary>
        public static void SetStatus(string text)
        {
            m_status = text;
            m_statusTimer = 5f;
        }

        /// <summary>
        /// IsHosting is read before the state is cleared, and the hall is closed only when it was
        /// hosting this page. Typing is reset because no text field is drawn anymore.
        /// </summary>
        public static void Close()
        {
            bool hosting = MyMods.HallClient.IsHosting("tradewind");
            Visible = false;
            m_dock = null;
            m_renameZdo = null;
            m_dragging = false;
            Typing = false;
            if (hosting) MyMods.HallClient.Close();
        }

        // Close once the player walks away from the dock.
        public static void Maintain()
        {
            // Neither the standalone panel nor a hosted page is up, so there is nothing to
            // maintain.
            bool hosting = MyMods.HallClient.IsHosting("tradewind");
            if (!Visible && !hosting) return;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) { Close(); return; }

            // Renewed every frame with a quarter second, so player input stays held back for as
            // long as the panel or hosted page is up.
            PlayerController.SetTakeInputDelay(0.25f);

            if (m_statusTimer > 0f)
            {
                m_statusTimer -= Time.deltaTime;
                if (m_statusTimer <= 0f) m_status = null;
            }

            // The board and rename pages are not tied to a place, so only a dock sheet has a
            // distance or lifetime to check.
            if (m_dock == null) return;
            // The dock's object is gone or inactive. The standalone panel closes, while a hosted
            // page keeps m_dock and stays open.
            if (m_dock.gameObject == null || !m_dock.gameObject.activeInHierarchy)
            {
                if (!hosting) Close();
                return;
            }
            // Hosted panes stay open across a walk.
            if (hosting) return;
            // Standalone sheets close once the player is more than 8 metres from the dock.
            if (Vector3.Distance(player.transform.position, m_dock.transform.position) > 8f)
                Close();
        }

        public static void Render()
        {
            // While the hall hosts this page it is drawn through DrawHosted instead, so painting
            // here as well would draw it twice.
            if (MyMods.HallClient.IsHosting("tradewind")) return;   // drawn inside Harbor Hall
            if (!Visible || Player.m_localPlayer == null) return;
            Ensure();
            DrawRect(new Rect(0f, 0f, Screen.width, Screen.height), ColBackdrop);
            float width = 470f;
            // Height is capped at 680 and keeps a 32 px margin. On a 600 px tall screen, for
            // example, it becomes 568.
            float height = Mathf.Min(680f, Screen.height - 32f);
            // First placement puts the panel 24 px from the right edge and centres it vertically.
            // On a 1920x1080 screen that is x = 1426 and y = 200.
            if (m_panel.width < 10f)
                m_panel = new Rect(Screen.width - width - 24f, (Screen.height - height) * 0.5f, width, height);
            m_panel.width = width;
            m_panel.height = height;
            // Clamping keeps a dragged panel, or one left over from a resize, fully on screen. The
            // Max(0, …) keeps the upper bound valid when the screen is narrower or shorter than
            // the panel.
            m_panel.x = Mathf.Clamp(m_panel.x, 0f, Mathf.Max(0f, Screen.width - width));
            m_panel.y = Mathf.Clamp(m_panel.y, 0f, Mathf.Max(0f, Screen.height - height));

            DrawBox(m_panel, ColWindowBg, ColWindowBorder, 2f);
            DrawBorder(new Rect(m_panel.x + 3f, m_panel.y + 3f, m_panel.width - 6f, m_panel.height - 6f),
                       ColWindowBorderInner, 1f);
            // Drag runs before DrawBody so a press on the grip is used up before any body control
            // can take it.
            Drag();
            DrawBody();
            // Read after DrawBody, because only then does the focused control name reflect this
            // frame's text fields.
            Typing = GUI.GetNameOfFocusedControl() == "tw-dock-name";
        }

        // Used by Harbor Hall: the page renders inside the hall's window.
        public static void DrawHosted(Rect panel)
        {
            if (Player.m_localPlayer == null) return;
            Ensure();
            m_panel = panel;
            try
            {
                DrawBody();
            }
            catch (Exception ex) when (!(ex is ExitGUIException))
            {
                string text = ex.ToString();
                if (text != m_lastDrawError)
                {
                    m_lastDrawError = text;
                    Jotunn.Logger.LogError("Trade Wind: board tab failed: " + text);
                }
                throw;
            }
            Typing = GUI.GetNameOfFocusedControl() == "tw-dock-name";
        }

        // ----- Layout ------------------------------------------------------

        private static void DrawBody()
        {
            Rect whole = m_panel;
            // A harbor list 220 px wide is added on the left only when no rename is pending and
            // the panel is wider than 720. Render fixes the width at 470, so in practice only a
            // wide hosted rectangle shows it. The page then draws in the remaining area, which
            // starts 240 px in.
            if (string.IsNullOrEmpty(m_renameZdo) && whole.width > 720f)
            {
                DrawHarborList(new Rect(whole.x + 10f, whole.y + 10f, 220f, whole.height - 20f));
                m_panel = new Rect(whole.x + 240f, whole.y, whole.width - 240f, whole.height);
            }
            // Checked in this order: rename wins over a dock sheet, and a dock sheet wins over the
            // board.
            if (!string.IsNullOrEmpty(m_renameZdo)) { DrawRename(); }
            else if (m_dock != null) { DrawDock(); }
            else { DrawBoard(); }
            // Restoring the full rectangle means the next frame starts from the same size instead
            // of shrinking by 240 px each time.
            m_panel = whole;
        }

        // The harbors in the world, and the way back to each one's sheet.
        private static void DrawHarborList(Rect r)
        {
            DrawCard(r, "HARBORS", TradeWindDock.All.Count.ToString());
            List<TradeWindDock> docks = TradeWindDock.All;
            int n = docks != null ? docks.Count : 0;

            Rect viewRect = new Rect(r.x + 8f, r.y + 36f, r.width - 16f, r.height - 46f);
            if (n == 0)
            {
                Label(new Rect(viewRect.x, viewRect.y, viewRect.width, 40f),
                      "No trade docks are loaded.", 12, false, TextAnchor.UpperLeft, ColMuted, true);
                return;
            }

            float rowH = 52f;
            // Content is n rows of 52 px and is 18 px narrower than the view to leave room for the
            // vertical scrollbar.
            Rect scrollRect = new Rect(0f, 0f, viewRect.width - 18f, n * rowH);
            m_listScroll = GUI.BeginScrollView(viewRect, m_listScroll, scrollRect);
            for (int i = 0; i < n; i++)
            {
                TradeWindDock dock = docks[i];
                if (dock == null) continue;
                // Each row is 48 px tall inside its 52 px slot, which leaves a 4 px gap between
                // rows.
                Rect row = new Rect(0f, i * rowH, scrollRect.width, rowH - 4f);
                bool current = m_dock == dock;
                DrawBox(row,
                        current ? new Color(0.22f, 0.18f, 0.08f, 0.98f) : new Color(0.07f, 0.09f, 0.13f, 0.95f),
                        current ? ColGold : ColCardBorder, 1f);
                string name = string.IsNullOrEmpty(dock.Nickname) ? "Trade dock" : dock.Nickname;
                Label(new Rect(row.x + 8f, row.y + 4f, row.width - 16f, 20f), name, 13, true,
                      TextAnchor.MiddleLeft, ColWhite, false);
                int held = dock.Incoming != null ? dock.Incoming.Count : 0;
                // Shows the tier name, outgoing stacks against slots and incoming items against
                // slots. It turns red when BoatWaiting finds a route with cargo unloading at this
                // dock.
                string detail = dock.TierName + "  ·  out " + TradeWindManager.StackCount(dock) + "/" + dock.SlotCount +
                                "  ·  in " + held + "/" + dock.SlotCount;
                Label(new Rect(row.x + 8f, row.y + 26f, row.width - 16f, 16f), detail, 11, false,
                      TextAnchor.MiddleLeft, BoatWaiting(dock) ? ColRed : ColMuted, false);
                // An invisible button over the whole row makes the row clickable. Choosing a dock
                // clears the cached offers and sets m_offerAt to -100, so that dock's offers load
                // on the next draw.
                if (GUI.Button(row, GUIContent.none, GUIStyle.none))
                {
                    m_dock = dock;
                    m_editName = dock.Nickname ?? "";
                    m_offers = null;
                    m_offerAt = -100f;
                    m_inScroll = Vector2.zero;
                }
            }
            GUI.EndScrollView();
        }

        // A boat with cargo at this dock and nowhere to put it.
        private static bool BoatWaiting(TradeWindDock dock)
        {
            // Matches routes to this dock by comparing DockZdo with the dock's Uid turned into a
            // string. Only routes that still carry cargo and sit in an unloading phase at this
            // dock's end count.
            if (dock == null) return false;
            string zdo = TradeWindZdo.ToString(dock.Uid);
            List<TradeWindRouteData> routes = TradeWindManager.Routes;
            if (routes == null) return false;
            for (int i = 0; i < routes.Count; i++)
            {
                TradeWindRouteData r = routes[i];
                if (r == null || r.Cargo == null || r.Cargo.Count == 0) continue;
                if (r.Phase == TradeWindPhase.UnloadingDest && r.Destination != null && r.Destination.DockZdo == zdo) return true;
                if (r.Phase == TradeWindPhase.UnloadingOrigin && r.Origin != null && r.Origin.DockZdo == zdo) return true;
            }
            return false;
        }

        // Open the dock's own chest.
        private static void OpenDockChest()
        {
            if (m_dock == null) return;
            // Takes the Container component straight from the dock's object, not dock.Container as
            // OpenStorage does, and reports a status when the dock has none.
            Container container = m_dock.GetComponent<Container>();
            Player player = Player.m_localPlayer;
            if (container == null || player == null) { SetStatus("This dock has no chest."); return; }
            OpenContainer(container);
        }

        private static void OpenContainer(Container container)
        {
            Player player = Player.m_localPlayer;
            if (container == null || player == null) return;
            // Close runs first, so the panel and any hosted page are already shut before the chest
            // opens. It also clears m_dock, which is why callers check m_dock again right after
            // the Open button.
            Close();
            OpeningContainer = true;
            container.Interact(player, false, false);
            OpeningContainer = false;
        }

        private static void DrawDock()
        {
            float y = m_panel.y + 8f;
            Rect header = new Rect(m_panel.x + 10f, y, m_panel.width - 20f, 32f);
            string title = string.IsNullOrEmpty(m_dock.Nickname) ? "TRADE DOCK" : m_dock.Nickname.ToUpperInvariant();
            // The header's close button may clear m_dock or close the panel during this call.
            DrawHeader(header, title, TradeWindManager.PlayerCoins() + " coins");
            // The close button may have just left the sheet; the rest of it needs the dock.
            if (m_dock == null) return;
            y += 40f;

            Rect nameCard = new Rect(m_panel.x + 10f, y, m_panel.width - 20f, 96f);
            DrawCard(nameCard, "HARBOR NAME", null);
            GUI.SetNextControlName("tw-dock-name");
            // The field holds at most 24 characters. m_editName is written back every frame and is
            // only applied when Rename is pressed.
            m_editName = GUI.TextField(new Rect(nameCard.x + 10f, nameCard.y + 36f, nameCard.width - 118f, 26f),
                                       m_editName ?? "", 24, m_field);
            // The name is trimmed before it is sent, and whatever string RenameDock returns
            // becomes the status line.
            if (Button(new Rect(nameCard.xMax - 100f, nameCard.y + 36f, 88f, 26f), "Rename", ColGold))
                SetStatus(TradeWindManager.RenameDock(TradeWindZdo.ToString(m_dock.Uid), (m_editName ?? "").Trim()));
            Label(new Rect(nameCard.x + 10f, nameCard.y + 68f, nameCard.width - 20f, 18f),
                  "E opens this board. Shift+E opens outgoing storage.", 11, false, TextAnchor.MiddleLeft,
                  ColMuted, true);
            y += 104f;
            // DrawStorage returns the y just below its card, and the routes card fills the space
            // from there to the panel's bottom edge.
            y = DrawStorage(y);
            if (m_dock == null) return;

            Rect offerRect = new Rect(m_panel.x + 10f, y, m_panel.width - 20f, m_panel.yMax - y - 10f);
            // Throttled, so the offers and stack count used below may be up to 1.5 seconds old.
            RefreshOffers();
            int atSea;
            TradeWindManager.CountShips(m_dock, out m_shipsReady, out atSea);
            string routesTag = m_stacks > 0 ? m_stacks + " out" : "outgoing empty";
            DrawCard(offerRect, "WATER ROUTES", routesTag);

            // What sails, and how many boats are around to sail it.
            int range = TradeWindPlugin.ShipRange != null
                ? Mathf.RoundToInt(TradeWindPlugin.ShipRange.Value) : 40;
            // Shows one message when there are no ships ready and none at sea, and the counts
            // otherwise. The line is green only when at least one ship is ready.
            string shipLine = m_shipsReady == 0 && atSea == 0
                ? "No Trade Ship within " + range + " m. Build one by this dock to send goods."
                : "Trade ships within " + range + " m:  " + m_shipsReady + " ready  ·  " + atSea + " at sea";
            Label(new Rect(offerRect.x + 10f, offerRect.y + 30f, offerRect.width - 20f, 18f),
                  shipLine, 12, true, TextAnchor.MiddleLeft, m_shipsReady > 0 ? ColGreen : ColRed, false);

            // The list stops 34 px above the card's bottom edge, which leaves room for the status
            // line drawn at yMax - 28.
            Rect listRect = new Rect(offerRect.x + 8f, offerRect.y + 52f, offerRect.width - 16f, offerRect.height - 86f);
            int count = m_offers != null ? m_offers.Count : 0;
            if (count == 0)
            {
                Label(new Rect(listRect.x, listRect.y + 8f, listRect.width, 40f),
                      "Build another trade dock on the water.", 13, false, TextAnchor.UpperLeft, ColWhite, true);
            }
            else
            {
                const float rowH = 58f;
                Rect view = new Rect(0f, 0f, listRect.width - 18f, count * rowH);
                m_scroll = GUI.BeginScrollView(listRect, m_scroll, view);
                for (int i = 0; i < count; i++)
                    DrawOffer(new Rect(0f, i * rowH, view.width, rowH - 6f), m_offers[i]);
                GUI.EndScrollView();
            }

            if (!string.IsNullOrEmpty(m_status))
            {
                // Statuses that start with one of these words are shown in green; every other
                // status is shown in gold.
                Color col = m_status.StartsWith("Sent") || m_status.StartsWith("Renamed") || m_status.StartsWith("Took")
                            || m_status.StartsWith("Harbor") || m_status.StartsWith("Port") || m_status.StartsWith("Wharf")
                            ? ColGreen : ColGold;
                Label(new Rect(offerRect.x + 10f, offerRect.yMax - 28f, offerRect.width - 20f, 20f),
                      m_status, 12, false, TextAnchor.MiddleLeft, col, false);
            }
        }

        // One dock, two places to keep things. Outgoing waits in the dock's
        // chest for a route to take it away; incoming is what's been brought
        // in and waits for someone to stand here and take it.
        private static float DrawStorage(float y)
        {
            // The card is a fixed 188 px tall, so callers always get y + 196 back, whether the
            // method returns early or not.
            float h = 188f;
            Rect r = new Rect(m_panel.x + 10f, y, m_panel.width - 20f, h);
            int held = m_dock.Incoming != null ? m_dock.Incoming.Count : 0;
            string boat = BoatWaiting(m_dock) ? "skiff waiting" : null;
            DrawCard(r, "STORAGE", m_dock.TierName + "  " + m_dock.SlotCount);

            Label(new Rect(r.x + 10f, r.y + 32f, r.width - 120f, 18f),
                  "Outgoing  " + TradeWindManager.StackCount(m_dock) + " / " + m_dock.SlotCount + "   ·   goods sent from here",
                  12, false, TextAnchor.MiddleLeft, ColWhite, false);
            if (Button(new Rect(r.xMax - 100f, r.y + 28f, 88f, 24f), "Open", ColGold))
                OpenDockChest();
            // Open closes the sheet to show the chest; the rest of it needs the dock.
            if (m_dock == null) return y + h + 8f;
            Label(new Rect(r.x + 10f, r.y + 54f, r.width - 20f, 16f),
                  "Incoming  " + held + " / " + m_dock.SlotCount + (boat != null ? "   ·   " + boat : ""),
                  12, false, TextAnchor.MiddleLeft, boat != null ? ColRed : ColCyan, false);

            List<TradeWindCargoItem> inc = m_dock.Incoming;
            int n = inc != null ? inc.Count : 0;
            Rect viewRect = new Rect(r.x + 8f, r.y + 74f, r.width - 16f, 52f);
            if (n == 0)
            {
                Label(new Rect(viewRect.x, viewRect.y, viewRect.width, 20f), "Nothing has arrived.",
                      11, false, TextAnchor.MiddleLeft, ColMuted, false);
            }
            else
            {
                float rowH = 24f;
                // Incoming rows are 24 px tall inside a 52 px high view, so about two rows are
                // visible before the list scrolls.
                Rect scroll = new Rect(0f, 0f, viewRect.width - 18f, n * rowH);
                m_inScroll = GUI.BeginScrollView(viewRect, m_inScroll, scroll);
                for (int i = 0; i < n; i++)
                {
                    TradeWindCargoItem item = inc[i];
                    if (item == null) continue;
                    Rect row = new Rect(0f, i * rowH, scroll.width, rowH - 2f);
                    Label(new Rect(row.x, row.y, row.width - 70f, row.height), item.Stack + "  " + GoodName(item.Prefab),
                          11, false, TextAnchor.MiddleLeft, ColWhite, false);
                    // Passes the row's position in Incoming, not the item itself, to TakeIncoming.
                    if (Button(new Rect(row.xMax - 64f, row.y, 60f, row.height), "Take", ColGold))
                        SetStatus(m_dock.TakeIncoming(i));
                }
                GUI.EndScrollView();
            }

            // Only tiers below 3 can upgrade. The slot count of the next tier is 8 times its
            // HeightFor value, and the next tier is named Harbor from tier 1 and Port from any
            // other tier.
            if (m_dock.Tier < 3)
            {
                int cost = TradeWindDock.UpgradeCost(m_dock.Tier);
                int slots = 8 * TradeWindDock.HeightFor(m_dock.Tier + 1);
                string next = m_dock.Tier == 1 ? "Harbor" : "Port";
                if (Button(new Rect(r.x + 10f, r.yMax - 32f, r.width - 20f, 24f),
                           "Upgrade to " + next + " (" + slots + " slots, " + cost + " coins)", ColGold))
                    SetStatus(TradeWindManager.Upgrade(m_dock));
            }
            else
            {
                Label(new Rect(r.x + 10f, r.yMax - 28f, r.width - 20f, 18f),
                      "Port — fully upgraded.", 11, false, TextAnchor.MiddleLeft, ColGreen, false);
            }
            return y + h + 8f;
        }

        /// <summary>
        /// Looks up the item prefab in ObjectDB and returns its shared name. It falls back to the
        /// raw prefab name, or to "goods" when the prefab name is empty.
        /// </summary>
        private static string GoodName(string prefab)
        {
            if (!string.IsNullOrEmpty(prefab) && ObjectDB.instance != null)
            {
                GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                    !string.IsNullOrEmpty(drop.m_itemData.m_shared.m_name))
                    return drop.m_itemData.m_shared.m_name;
            }
            if (!string.IsNullOrEmpty(prefab)) return prefab;
            return "goods";
        }

        private static void DrawOffer(Rect r, TradeWindOffer offer)
        {
            DrawBox(r, new Color(0.07f, 0.09f, 0.13f, 0.95f), ColCardBorder, 1f);
            Label(new Rect(r.x + 8f, r.y + 4f, r.width - 90f, 20f),
                  offer.Name, 13, true, TextAnchor.MiddleLeft, ColWhite, false);
            string meta;
            Color metaColor = ColMuted;
            // Three cases: no route shows in red; a route with an empty outgoing store shows
            // distance and time; and with stacks waiting it also shows the coin figure, in cyan.
            if (!offer.Connected)
            {
                meta = "No water route"; metaColor = ColRed;
            }
            else if (m_stacks <= 0)
            {
                meta = TradeWindQuote.FormatDistance(offer.Meters) + "  ·  " + TradeWindQuote.FormatDuration(offer.Seconds);
            }
            else
            {
                meta = TradeWindQuote.FormatDistance(offer.Meters) + "  ·  " + TradeWindQuote.FormatDuration(offer.Seconds)
                       + "  ·  " + offer.Coins + " coins";
                metaColor = ColCyan;
            }
            if (offer.Connected && !offer.Loaded) meta += "  ·  unloads when loaded";
            Label(new Rect(r.x + 8f, r.y + 28f, r.width - 16f, 18f),
                  meta, 11, false, TextAnchor.MiddleLeft, metaColor, false);
            // With cargo ready and a route, but no ship ready, the row shows "No ship" and no Send
            // button.
            if (offer.Connected && m_stacks > 0 && m_shipsReady <= 0)
            {
                Label(new Rect(r.xMax - 96f, r.y + 6f, 88f, 24f), "No ship", 11, true, TextAnchor.MiddleRight, ColRed, false);
                return;
            }
            if (offer.Connected && m_stacks > 0 && Button(new Rect(r.xMax - 78f, r.y + 6f, 68f, 24f), "Send", ColGold))
            {
                SetStatus(TradeWindManager.Dispatch(m_dock, offer.DockZdo));
                // Sending changes the outgoing stacks, so the cache is marked stale and the next
                // draw reloads offers and the stack count.
                m_offerAt = -100f;
            }
        }

        // ----- Board: every route under way ---------------------------------

        private static void DrawBoard()
        {
            float y = m_panel.y + 8f;
            DrawHeader(new Rect(m_panel.x + 10f, y, m_panel.width - 20f, 32f), "TRADE WIND", "shipments");
            y += 40f;
            Rect card = new Rect(m_panel.x + 10f, y, m_panel.width - 20f, m_panel.yMax - y - 10f);

            List<TradeWindRouteData> routes = TradeWindManager.Routes;
            int n = routes != null ? routes.Count : 0;
            // Adds "s" to "route" for every count except 1, so 0 shows as "0 routes".
            DrawCard(card, "UNDER WAY", n + " route" + (n == 1 ? "" : "s"));
            string hint = "Pick a harbor on the left. E on a dock opens it here. Shift+E opens outgoing storage.";
            Label(new Rect(card.x + 10f, card.y + 30f, card.width - 20f, 18f),
                  hint, 11, false, TextAnchor.MiddleLeft, ColMuted, false);

            Rect viewRect = new Rect(card.x + 8f, card.y + 52f, card.width - 16f, card.height - 86f);
            if (n == 0)
            {
                Label(new Rect(viewRect.x + 4f, viewRect.y + 8f, viewRect.width - 8f, 48f),
                      "Nothing is sailing. Put goods in outgoing storage, then send them.",
                      13, false, TextAnchor.UpperLeft, ColWhite, true);
            }
            else
            {
                // Each route gets an 84 px slot and its box is 78 px tall, which leaves a 6 px
                // gap.
                float rowH = 84f;
                Rect scroll = new Rect(0f, 0f, viewRect.width - 18f, n * rowH);
                m_scroll = GUI.BeginScrollView(viewRect, m_scroll, scroll);
                for (int i = 0; i < n; i++)
                    DrawShipment(new Rect(0f, i * rowH, scroll.width, rowH - 6f), routes[i]);
                GUI.EndScrollView();
            }

            if (!string.IsNullOrEmpty(m_status))
                Label(new Rect(card.x + 10f, card.yMax - 28f, card.width - 20f, 20f),
                      m_status, 12, false, TextAnchor.MiddleLeft, ColGold, false);
        }

        private static void DrawShipment(Rect r, TradeWindRouteData route)
        {
            DrawBox(r, new Color(0.07f, 0.09f, 0.13f, 0.95f), ColCardBorder, 1f);
            string left = route.Origin != null ? route.Origin.Name : "?";
            string right = route.Destination != null ? route.Destination.Name : "?";
            Label(new Rect(r.x + 8f, r.y + 4f, r.width - 90f, 20f),
                  left + "  →  " + right, 13, true, TextAnchor.MiddleLeft, ColWhite, false);

            // Only casting off, outbound and returning count as sailing, and only those phases
            // turn the state label green.
            bool sailing = route.Phase == TradeWindPhase.Outbound || route.Phase == TradeWindPhase.Returning
                || route.Phase == TradeWindPhase.Departing;
            int carried = route.Cargo != null ? route.Cargo.Count : 0;
            // A boat counts as stuck when it still has cargo aboard in an unloading phase. The
            // label then says it is waiting outside, in red, and the timing line says the incoming
            // store is full.
            bool stuck = carried > 0 &&
                (route.Phase == TradeWindPhase.UnloadingDest || route.Phase == TradeWindPhase.UnloadingOrigin);
            string stateText = stuck ? "Waiting outside" : PhaseLabel(route.Phase);
            Color stateColor = stuck ? ColRed : (sailing ? ColGreen : ColMuted);
            Label(new Rect(r.xMax - 110f, r.y + 4f, 100f, 20f),
                  stateText, 11, true, TextAnchor.MiddleRight, stateColor, false);

            // When TotalSeconds is 0.5 or less, the total falls back to the remaining time, with a
            // floor of 1. So TotalSeconds 0 with 30 s left gives a total of 30 and progress 0.
            // With a total of 120 and 30 s left, progress is 0.75 and the bar is three quarters
            // full.
            float total = route.TotalSeconds > 0.5f ? route.TotalSeconds : Mathf.Max(route.RemainingSeconds, 1f);
            float remaining = Mathf.Max(0f, route.RemainingSeconds);
            float progress = Mathf.Clamp01(1f - remaining / total);
            Rect barRect = new Rect(r.x + 8f, r.y + 30f, r.width - 16f, 8f);
            DrawRect(barRect, new Color(0.04f, 0.06f, 0.08f, 0.9f));
            if (progress > 0f)
                DrawRect(new Rect(barRect.x, barRect.y, barRect.width * progress, barRect.height),
                         new Color(0.24f, 0.7f, 0.44f, 0.95f));
            // A time left is shown only while sailing, unloading at the destination or arriving
            // there; in other phases the phase label is repeated.
            string timing = stuck ? "Incoming is full"
                : ((sailing || route.Phase == TradeWindPhase.UnloadingDest || route.Phase == TradeWindPhase.ArrivingDest)
                    ? TradeWindQuote.FormatDuration(remaining) + " left" : stateText);
            Label(new Rect(r.x + 8f, r.y + 42f, r.width - 90f, 18f),
                  timing + (carried > 0 ? "  ·  " + carried + " stacks aboard" : ""),
                  11, false, TextAnchor.MiddleLeft, ColCyan, false);
            // Recall is offered on every row, whatever its phase.
            if (Button(new Rect(r.xMax - 78f, r.y + 50f, 68f, 24f), "Recall", ColRed))
                SetStatus(TradeWindManager.Recall(route.Id));
        }

        private static void DrawRename()
        {
            float y = m_panel.y + 8f;
            DrawHeader(new Rect(m_panel.x + 10f, y, m_panel.width - 20f, 32f), "RENAME", null);
            y += 48f;
            Rect card = new Rect(m_panel.x + 10f, y, m_panel.width - 20f, 120f);
            DrawCard(card, m_renameKind == "ship" ? "SKIFF" : "CHEST", null);
            GUI.SetNextControlName("tw-dock-name");
            m_renameName = GUI.TextField(new Rect(card.x + 10f, card.y + 40f, card.width - 20f, 26f),
                                         m_renameName ?? "", 24, m_field);
            if (Button(new Rect(card.x + 10f, card.y + 76f, 100f, 28f), "Save", ColGold))
            {
                string name = (m_renameName ?? "").Trim();
                // The kind chooses which manager call stores the trimmed name.
                string result = m_renameKind == "ship"
                    ? TradeWindManager.RenameShip(m_renameZdo, name)
                    : TradeWindManager.RenameContainer(m_renameZdo, name);
                SetStatus(result);
                // Closes only when a result came back that does not mention "not loaded".
                // Otherwise the page stays open, with that message shown as the status beside
                // Save.
                if (result != null && !result.Contains("not loaded")) Close();
            }
            if (!string.IsNullOrEmpty(m_status))
                Label(new Rect(card.x + 120f, card.y + 78f, card.width - 130f, 24f),
                      m_status, 12, false, TextAnchor.MiddleLeft, ColGold, false);
        }

        private static void RefreshOffers()
        {
            // Reloads only when nothing is cached or at least 1.5 seconds of unscaled time have
            // passed. Unscaled time keeps counting even when Time.timeScale is zero.
            if (m_offers != null && Time.unscaledTime - m_offerAt < 1.5f) return;
            m_offerAt = Time.unscaledTime;
            m_stacks = TradeWindManager.StackCount(m_dock);
            m_offers = TradeWindManager.OffersFor(m_dock);
        }

        private static string PhaseLabel(TradeWindPhase phase)
        {
            // The two arriving phases share "Arriving" and the two unloading phases share
            // "Unloading", and any value not listed shows as "Idle".
            switch (phase)
            {
                case TradeWindPhase.Departing: return "Casting off";
                case TradeWindPhase.Outbound: return "Outbound";
                case TradeWindPhase.ArrivingDest: return "Arriving";
                case TradeWindPhase.UnloadingDest: return "Unloading";
                case TradeWindPhase.LoadingDest: return "Loading";
                case TradeWindPhase.Returning: return "Returning";
                case TradeWindPhase.ArrivingOrigin: return "Arriving";
                case TradeWindPhase.UnloadingOrigin: return "Unloading";
                case TradeWindPhase.Waiting: return "Docked";
                default: return "Idle";
            }
        }

        // ----- Drawing helpers ---------------------------------------------

        // Inside Harbor Hall the close button steps back to the board first.
        private static void DrawHeader(Rect r, string title, string badge)
        {
            DrawBox(r, new Color(0.1f, 0.13f, 0.18f, 0.95f), new Color(0.25f, 0.32f, 0.44f, 0.85f), 1f);
            Label(new Rect(r.x + 8f, r.y + 4f, r.width - 150f, 24f), title, 13, true, TextAnchor.MiddleLeft, ColGold, false);
            if (!string.IsNullOrEmpty(badge))
                Label(new Rect(r.xMax - 150f, r.y + 4f, 112f, 24f), badge, 11, true, TextAnchor.MiddleRight, ColCyan, false);
            if (Button(new Rect(r.xMax - 28f, r.y + 4f, 24f, 24f), "✕", Color.white))
            {
                // When hosted and on a dock sheet or the rename page, the close button only clears
                // them so the board shows on the next frame. Every other case closes outright.
                // Callers check m_dock again after this.
                if (MyMods.HallClient.IsHosting("tradewind") && (m_dock != null || !string.IsNullOrEmpty(m_renameZdo)))
                {
                    m_dock = null;
                    m_renameZdo = null;
                    return;
                }
                Close();
            }
        }

        private static void Drag()
        {
            Event e = Event.current;
            if (e == null) return;
            // The grip is the top 36 px of the panel, without the rightmost 36 px, so the header's
            // close-button area is not grabbed by a drag.
            Rect grip = new Rect(m_panel.x, m_panel.y, m_panel.width - 36f, 36f);
            if (e.type == EventType.MouseDown && grip.Contains(e.mousePosition))
            {
                m_dragging = true;
                // The offset keeps the grabbed point under the cursor. For example, a click at
                // (1500, 200) on a panel at (1426, 200) stores (74, 0).
                m_dragOffset = e.mousePosition - new Vector2(m_panel.x, m_panel.y);
                e.Use();
                return;
            }
            if (e.type == EventType.MouseDrag && m_dragging)
            {
                // No clamping here; Render clamps the new position before it paints the panel.
                m_panel.x = e.mousePosition.x - m_dragOffset.x;
                m_panel.y = e.mousePosition.y - m_dragOffset.y;
                e.Use();
                return;
            }
            // The release ends the drag but is not used up, so other controls still see it.
            if (e.type == EventType.MouseUp && m_dragging)
                m_dragging = false;
        }

        private static void DrawCard(Rect r, string title, string badge)
        {
            DrawBox(r, ColCardBg, ColCardBorder, 1f);
            // Header strip is 26 px tall. The badge is right-aligned in a 152 px box that ends 8
            // px from the card's right edge.
            Rect head = new Rect(r.x, r.y, r.width, 26f);
            DrawBox(head, ColCardHeaderBg, ColCardBorder, 1f);
            Label(new Rect(head.x + 8f, head.y + 3f, head.width - 16f, 20f), title, 12, true, TextAnchor.MiddleLeft, ColGold, false);
            if (!string.IsNullOrEmpty(badge))
                Label(new Rect(head.xMax - 160f, head.y + 3f, 152f, 20f), badge, 11, true, TextAnchor.MiddleRight, ColCyan, false);
        }

        private static bool Button(Rect r, string text, Color textColor)
        {
            // The hover look comes from the current event's mouse position, which inside a scroll
            // view is already in the view's local coordinates, matching r.
            bool hover = r.Contains(Event.current != null ? Event.current.mousePosition : Vector2.zero);
            Color bg = hover ? new Color(0.2f, 0.28f, 0.4f, 1f) : new Color(0.12f, 0.16f, 0.22f, 1f);
            Color border = hover ? new Color(0.4f, 0.75f, 1f, 0.9f) : new Color(0.24f, 0.3f, 0.4f, 0.85f);
            DrawBox(r, bg, border, 1f);
            Label(r, text, 12, true, TextAnchor.MiddleCenter, textColor, false);
            // A transparent button over the same rectangle supplies the click, after the box and
            // label give the look.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        private static void Label(Rect r, string text, int size, bool bold, TextAnchor anchor, Color color, bool wrap = false)
        {
            GUI.Label(r, text, Style(size, bold, anchor, color, wrap));
        }

        private static GUIStyle Style(int size, bool bold, TextAnchor anchor, Color color, bool wrap = false)
        {
            string key = size + "_" + (bold ? 1 : 0) + "_" + (int)anchor + "_" + (wrap ? 1 : 0) + "_" +
                         color.r.ToString("F2") + color.g.ToString("F2") + color.b.ToString("F2");
            GUIStyle style;
            if (!m_styles.TryGetValue(key, out style))
            {
                style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                    alignment = anchor,
                    clipping = TextClipping.Clip,
                    wordWrap = wrap
                };
                style.normal.textColor = color;
                // Hover keeps the same text colour, so labels do not change colour under the
                // mouse.
                style.hover.textColor = color;
                m_styles[key] = style;
            }
            return style;
        }

        private static void Ensure()
        {
            // Built lazily from Render or DrawHosted because GUI.skin is only usable during OnGUI.
            // Both paths call it before they draw.
            if (m_white == null)
            {
                m_white = new Texture2D(1, 1);
                m_white.SetPixel(0, 0, Color.white);
                m_white.Apply();
            }
            if (m_field == null)
            {
                // The text field style is copied from the skin with a 14 px font. Text is white,
                // and gold while the field has focus.
                m_field = new GUIStyle(GUI.skin.textField) { fontSize = 14, alignment = TextAnchor.MiddleLeft };
                m_field.normal.textColor = ColWhite;
                m_field.focused.textColor = ColGold;
            }
        }

        private static void DrawRect(Rect r, Color c)
        {
            // GUI.color is restored afterwards so the tint does not carry over to the controls
            // drawn next.
            Color previous = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, m_white);
            GUI.color = previous;
        }

        private static void DrawBorder(Rect r, Color c, float t)
        {
            // Draws four strips of thickness t, all inside r: top, bottom, left and right.
            DrawRect(new Rect(r.x, r.y, r.width, t), c);
            DrawRect(new Rect(r.x, r.yMax - t, r.width, t), c);
            DrawRect(new Rect(r.x, r.y, t, r.height), c);
            DrawRect(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        private static void DrawBox(Rect r, Color bg, Color border, float t)
        {
            DrawRect(r, bg);
            // A thickness of zero or less draws the fill without a border.
            if (t > 0f) DrawBorder(r, border, t);
        }
    }
}
