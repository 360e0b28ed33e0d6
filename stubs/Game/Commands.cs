// The game stand-in's commands: what a player does with keyboard and mouse, typed one a line
// (goto, land, build, give, put, inv, show, use, key, screen, click, type, wait, quit).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Game
{
    public sealed partial class GameHost
    {
        private static readonly Dictionary<string, string> s_usage = new Dictionary<string, string>
        {
            { "goto", "goto X Z" }, { "land", "land X Z R" }, { "build", "build PREFAB X Z [YAW]" },
            { "give", "give ITEM N" }, { "put", "put ID ITEM N" }, { "inv", "inv" }, { "show", "show ID" },
            { "use", "use ID [CHILD] [shift]" }, { "key", "key KEY[+KEY...] [S]" }, { "screen", "screen" },
            { "click", "click TEXT [N]" }, { "type", "type TEXT" }, { "wait", "wait S" }, { "quit", "quit" },
        };

        /// <summary>
        /// Runs one typed command on the main thread between frames (`wait` lets the frames run
        /// meanwhile) and returns the lines printed while it ran; they also go to the console.
        /// </summary>
        public string Run(string line)
        {
            string text = (line ?? "").Trim();
            string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "";
            }
            string verb = words[0].ToLowerInvariant();
            string rest = text.Substring(words[0].Length).Trim();
            int from = LineCount;
            try
            {
                if (!s_usage.ContainsKey(verb))
                {
                    Console.WriteLine("Unknown command '" + words[0] + "'. Commands: " + string.Join(", ", s_usage.Values));
                }
                else if (verb == "wait")
                {
                    float seconds = Num(words, 1);
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    Console.WriteLine("Waited " + seconds + " s; game time " + Invoke(() => Time.time).ToString("0.0") + " s.");
                }
                else if (verb == "quit")
                {
                    Quit();
                    Console.WriteLine("Quit: the plugins are destroyed.");
                }
                else
                {
                    Invoke(() => { Execute(verb, words, rest); return 0; });
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException)
            {
                Console.WriteLine("Usage: " + s_usage[verb]);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            lock (s_linesLock)
            {
                return string.Join("\n", s_lines.Skip(from));
            }
        }

        private void Execute(string verb, string[] words, string rest)
        {
            switch (verb)
            {
                case "goto":
                {
                    Vector3 to = Surface(Num(words, 1), Num(words, 2));
                    m_player.transform.position = to;
                    Console.WriteLine("Player at " + Fmt(to) + ".");
                    break;
                }
                case "land":
                {
                    float x = Num(words, 1), z = Num(words, 2), r = Num(words, 3);
                    ZoneSystem.instance.RaiseLand(x, z, r);
                    Console.WriteLine("Land raised within " + r + " m of (" + x + ", " + z + "): ground at "
                                      + ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)).ToString("0.0") + ".");
                    break;
                }
                case "build":
                    Build(words[1], Num(words, 2), Num(words, 3), words.Length > 4 ? Num(words, 4) : 0f);
                    break;
                case "give":
                {
                    GameObject item = ItemPrefab(words[1]);
                    int n = Int(words, 2);
                    Inventory inventory = m_player.GetInventory();
                    Console.WriteLine(inventory.AddItem(item, n)
                        ? "Gave " + n + " " + item.name + "; you have " + inventory.CountItems(SharedName(item)) + "."
                        : "No room for " + n + " " + item.name + ".");
                    break;
                }
                case "put":
                    Put(Find(words[1]), ItemPrefab(words[2]), Int(words, 3));
                    break;
                case "inv":
                    Console.WriteLine("Inventory: " + Items(m_player.GetInventory()));
                    break;
                case "show":
                    Show(words[1]);
                    break;
                case "use":
                    Use(Find(words[1]), words.Skip(2).FirstOrDefault(w => !IsShift(w)), words.Skip(2).Any(IsShift));
                    break;
                case "key":
                {
                    KeyCode[] keys = words[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                    Console.WriteLine("Pressing " + string.Join("+", keys) + ".");
                    // A press lasts a tenth of a second unless S is given: that many seconds of frames
                    // one fixed step apart, so a tap of a move key moves the player a step that the
                    // printed position shows, and a longer hold walks further.
                    int frames = (int)Math.Round((words.Length > 2 ? Num(words, 2) : 0.1f) / Time.fixedDeltaTime);
                    for (int frame = 0; frame < frames; frame++)
                    {
                        Input.Held.UnionWith(keys);
                        double wait = m_lastFrame + Time.fixedDeltaTime - m_clock.Elapsed.TotalSeconds;
                        if (wait > 0.0)
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(wait));
                        }
                        Tick();
                    }
                    // A frame with the keys let go makes each line one whole press, as a player's is.
                    Tick();
                    Console.WriteLine("Player at " + Fmt(m_player.transform.position) + ".");
                    break;
                }
                case "screen":
                    Screen();
                    break;
                case "click":
                    Click(rest);
                    break;
                case "type":
                    GUI.QueueTyping(rest);
                    Tick();
                    Console.WriteLine("Typed \"" + rest + "\" into '" + GUI.GetNameOfFocusedControl() + "'.");
                    break;
            }
        }

        // As the player places a piece: the ghost first (its patches dress it), then the piece.
        private void Build(string prefabName, float x, float z, float yaw)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null || prefab.GetComponent<Piece>() == null)
            {
                Console.WriteLine("No piece named " + prefabName + ".");
                return;
            }
            m_player.SetSelectedPiece(prefab.GetComponent<Piece>());
            Call(m_player, "SetupPlacementGhost");
            Call(m_player, "UpdatePlacementGhost", false);
            Tick();

            Vector3 at = Surface(x, z);
            // The piece is created straight from its prefab, so nothing is taken from the player's
            // inventory. When a player places a piece in the game, the piece's build resources are
            // spent unless no-cost building is on.
            GameObject built = Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            ZNetView view = built.GetComponent<ZNetView>();
            string id = view != null && view.GetZDO() != null ? Id(view.GetZDO().m_uid) : "(no id)";
            Console.WriteLine("Built " + prefabName + " " + id + " at " + Fmt(at) + ", yaw " + yaw + ".");

            FieldInfo ghostField = typeof(Player).GetField("m_placementGhost", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var ghost = (GameObject)ghostField.GetValue(m_player);
            if (ghost != null)
            {
                Object.Destroy(ghost);
                ghostField.SetValue(m_player, null);
            }
        }

        private void Put(GameObject target, GameObject item, int n)
        {
            Container container = target.GetComponent<Container>();
            if (container == null)
            {
                Console.WriteLine(target.name + " has no container.");
                return;
            }
            Inventory from = m_player.GetInventory();
            string shared = SharedName(item);
            if (from.CountItems(shared) < n)
            {
                Console.WriteLine("You have only " + from.CountItems(shared) + " " + item.name + ".");
                return;
            }
            // The container takes all or nothing, so the player loses the items only once they are in.
            if (!container.GetInventory().AddItem(item, n))
            {
                Console.WriteLine("No room for " + n + " " + item.name + " in " + container.m_name + ".");
                return;
            }
            from.RemoveItem(shared, n);
            Console.WriteLine("Put " + n + " " + item.name + " into " + container.m_name + ": " + Items(container.GetInventory()));
        }

        private void Show(string id)
        {
            GameObject target = Find(id);
            ZDO zdo = target.GetComponent<ZNetView>().GetZDO();
            Console.WriteLine(target.name + " " + Id(zdo.m_uid) + " at " + Fmt(zdo.GetPosition())
                              + ", yaw " + target.transform.eulerAngles.y.ToString("0") + ".");
            Container container = target.GetComponent<Container>();
            if (container != null)
            {
                Inventory inventory = container.GetInventory();
                Console.WriteLine("  " + container.m_name + " (" + inventory.GetWidth() + "x" + inventory.GetHeight() + "): " + Items(inventory));
            }
        }

        // E on the object or its named child; Left Shift is held only while the press is handled.
        private void Use(GameObject root, string childName, bool shift)
        {
            Transform where = childName == null ? root.transform : FindChild(root.transform, childName);
            if (where == null)
            {
                Console.WriteLine(root.name + " has no child named " + childName + ".");
                return;
            }
            Interactable target = where.GetComponents<MonoBehaviour>().OfType<Interactable>().FirstOrDefault();
            if (target == null)
            {
                Console.WriteLine("Nothing to use on " + where.name + ".");
                return;
            }
            Console.WriteLine("Using " + target.GetType().Name + " on " + where.name + (shift ? " with Left Shift" : "") + ".");
            if (shift)
            {
                Input.Held.Add(KeyCode.LeftShift);
            }
            try
            {
                target.Interact(m_player, false, false);
            }
            finally
            {
                if (shift)
                {
                    Input.Held.Remove(KeyCode.LeftShift);
                }
            }
            // A frame follows the press, so what it opened is on the screen for `screen`.
            Tick();
        }

        private static void Screen()
        {
            List<GUI.Control> controls = Shown();
            Console.WriteLine("Screen: " + controls.Count + " texts.");
            foreach (GUI.Control c in controls)
            {
                Console.WriteLine("  " + c.Kind + " \"" + c.Text.Replace("\n", "\\n") + "\" at " + Fmt(c.Rect));
            }
        }

        // What `screen` lists: the texts, and text fields even when empty, so an empty field can be
        // clicked (`click ""`) though the invisible buttons cannot.
        private static List<GUI.Control> Shown()
        {
            return GUI.Recorded.Where(c => !string.IsNullOrEmpty(c.Text) || c.Kind == "textfield").ToList();
        }

        // The Nth listed control with that text in the last GUI pass; frames then run so the click is handled.
        private void Click(string rest)
        {
            string[] words = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int n = 1;
            string text = rest;
            if (words.Length > 1 && int.TryParse(words[words.Length - 1], out int nth))
            {
                n = nth;
                text = rest.Substring(0, rest.LastIndexOf(words[words.Length - 1], StringComparison.Ordinal)).Trim();
            }
            // Quotes keep spaces or an empty text (an empty field) as the text to find.
            if (text.Length == 0)
            {
                throw new FormatException();
            }
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
            {
                text = text.Substring(1, text.Length - 2);
            }
            List<GUI.Control> matches = Shown().Where(c => c.Text == text).ToList();
            if (matches.Count < n)
            {
                Console.WriteLine("No control \"" + text + "\" #" + n + " on screen (" + matches.Count + " found).");
                return;
            }
            GUI.Control control = matches[n - 1];
            Console.WriteLine("Clicking " + control.Kind + " \"" + text + "\" at " + Fmt(control.Rect) + ".");
            GUI.QueueClick(control.Rect.center);
            Tick();
            Tick();
        }

        // ---- helpers ----

        // Standing height at x, z: the ground, or the water surface above a sunken one.
        private static Vector3 Surface(float x, float z)
        {
            ZoneSystem zones = ZoneSystem.instance;
            return new Vector3(x, Mathf.Max(zones.GetGroundHeight(new Vector3(x, 0f, z)), zones.m_waterLevel), z);
        }

        private static GameObject Find(string id)
        {
            // A bare counter means this session's user, so a script written ahead (the user id is
            // random each session) can name what it builds: the Nth networked object is N.
            string[] parts = id.Contains(':') ? id.Split(':') : new[] { ZDOMan.GetSessionID().ToString(), id };
            if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint n))
            {
                throw new InvalidOperationException("'" + id + "' is not an id (USER:ID or ID).");
            }
            GameObject found = ZNetScene.instance.FindInstance(new ZDOID(user, n));
            if (found == null)
            {
                throw new InvalidOperationException("Nothing with id " + id + ".");
            }
            return found;
        }

        // TradeWindZdo's form, written here so the game never needs the plugin's assembly.
        private static string Id(ZDOID id)
        {
            return id.UserID + ":" + id.ID;
        }

        private static Transform FindChild(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name)
                {
                    return child;
                }
                Transform deeper = FindChild(child, name);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        private static GameObject ItemPrefab(string name)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(name);
            if (item == null || item.GetComponent<ItemDrop>() == null)
            {
                throw new InvalidOperationException("No item named " + name + ".");
            }
            return item;
        }

        private static string SharedName(GameObject item)
        {
            return item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }

        private static string Items(Inventory inventory)
        {
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items.Count == 0)
            {
                return "(empty)";
            }
            return string.Join(", ", items.Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + " x" + i.m_stack));
        }

        private static bool IsShift(string word)
        {
            return string.Equals(word, "shift", StringComparison.OrdinalIgnoreCase);
        }

        private static float Num(string[] words, int index)
        {
            return float.Parse(words[index], CultureInfo.InvariantCulture);
        }

        private static int Int(string[] words, int index)
        {
            return int.Parse(words[index], CultureInfo.InvariantCulture);
        }

        private static string Fmt(Rect r)
        {
            return "(" + r.x.ToString("0") + ", " + r.y.ToString("0") + ") " + r.width.ToString("0") + "x" + r.height.ToString("0");
        }
    }
}
