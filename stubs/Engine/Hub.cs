// Stand-in for the hub mod (GUID com.dfghub.dfghub) that TradeWind depends on: its client API
// (MyMods.HallClient: mods bind pages into the hub's shared board, the "hall"; MyMods.Web.WebNav:
// the nav bar of the mods' web pages) and the hub plugin itself, which reads its own .cfg
// (board on by default), opens and closes the hall (Alt+T, Escape) and draws the open hall's page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MyMods
{
    /// <summary>
    /// A mod's side of the hall. Bind records a page; Flush hands recorded pages to the hall once
    /// the hub plugin is there; TryOpen opens the hall on a page when Ready.
    /// </summary>
    public static class HallClient
    {
        internal sealed class Page
        {
            public string Id;
            public string Title;
            public int Order;
            public Action<Rect> Draw;
        }

        private static readonly object s_lock = new object();
        private static readonly List<Page> s_bound = new List<Page>();
        private static HubPlugin s_hall;

        /// <summary>True once a page is bound to a hall whose board is on.</summary>
        public static bool Ready
        {
            get
            {
                HubPlugin hall = s_hall;
                return hall != null && hall.BoardOn && hall.PageCount > 0;
            }
        }

        /// <summary>True while the hall is open.</summary>
        public static bool IsOpen
        {
            get
            {
                HubPlugin hall = s_hall;
                return hall != null && hall.OpenPage != null;
            }
        }

        /// <summary>Records a page (replacing an earlier one of that id) and hands it over if the hall is there.</summary>
        public static void Bind(string id, string title, int order, Action<Rect> draw)
        {
            if (string.IsNullOrEmpty(id) || draw == null)
            {
                return;
            }
            lock (s_lock)
            {
                s_bound.RemoveAll(p => p.Id == id);
                s_bound.Add(new Page { Id = id, Title = title ?? id, Order = order, Draw = draw });
            }
            Flush();
        }

        /// <summary>Hands the recorded pages to the hall, once it is there.</summary>
        public static void Flush()
        {
            HubPlugin hall = s_hall;
            if (hall == null)
            {
                return;
            }
            lock (s_lock)
            {
                foreach (Page page in s_bound)
                {
                    hall.Take(page);
                }
            }
        }

        /// <summary>Opens the hall on that page; false (nothing opens) unless Ready and the page is the hall's.</summary>
        public static bool TryOpen(string id)
        {
            Flush();
            HubPlugin hall = s_hall;
            if (!Ready || hall == null)
            {
                return false;
            }
            return hall.Open(id);
        }

        /// <summary>True while the hall is open on that page.</summary>
        public static bool IsHosting(string id)
        {
            HubPlugin hall = s_hall;
            return hall != null && hall.OpenPage != null && hall.OpenPage.Id == id;
        }

        public static void Close()
        {
            HubPlugin hall = s_hall;
            if (hall != null)
            {
                hall.Close();
            }
        }

        /// <summary>The bound pages, in their order (for the web nav bar).</summary>
        internal static List<Page> BoundPages()
        {
            lock (s_lock)
            {
                return s_bound.OrderBy(p => p.Order).ThenBy(p => p.Id, StringComparer.Ordinal).ToList();
            }
        }

        internal static void Attach(HubPlugin hall)
        {
            s_hall = hall;
        }

        internal static void Detach(HubPlugin hall)
        {
            if (s_hall == hall)
            {
                s_hall = null;
            }
        }
    }

    /// <summary>
    /// The hub plugin: the hall is its board window. With the board off (its .cfg), the hub is
    /// there but takes no pages, so mods use their own windows.
    /// </summary>
    [BepInPlugin(Guid, "ELVOTIAHub", "1.0.0")]
    public class HubPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.dfghub.dfghub";

        // The hall window, centred on the screen; the page gets the area below the tab row.
        private const float PageWidth = 900f;
        private const float PageHeight = 620f;
        private const float TabRow = 36f;
        private const float Margin = 12f;

        private readonly List<HallClient.Page> m_pages = new List<HallClient.Page>();
        private ConfigEntry<bool> m_board;
        private ConfigEntry<KeyboardShortcut> m_key;
        private HallClient.Page m_open;
        private string m_lastError;

        internal bool BoardOn
        {
            get { return m_board != null && m_board.Value; }
        }

        internal int PageCount
        {
            get { return m_pages.Count; }
        }

        internal HallClient.Page OpenPage
        {
            get { return m_open; }
        }

        private void Awake()
        {
            m_board = Config.Bind("Board", "Enabled", true,
                "Show the hub's board: mods' pages open in one window. Off, each mod uses its own window.");
            m_key = Config.Bind("Board", "MenuKey", new KeyboardShortcut(KeyCode.T, KeyCode.LeftAlt),
                "Opens and closes the board.");
            HallClient.Attach(this);
            Logger.LogInfo("Board " + (BoardOn ? "on" : "off") + ".");
        }

        private void OnDestroy()
        {
            HallClient.Detach(this);
        }

        internal void Take(HallClient.Page page)
        {
            if (!BoardOn)
            {
                return;
            }
            int known = m_pages.FindIndex(p => p.Id == page.Id);
            if (known >= 0)
            {
                m_pages[known] = page;
            }
            else
            {
                m_pages.Add(page);
                m_pages.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.CompareOrdinal(a.Id, b.Id));
            }
        }

        internal bool Open(string id)
        {
            HallClient.Page page = m_pages.Find(p => p.Id == id);
            if (page == null)
            {
                return false;
            }
            m_open = page;
            return true;
        }

        internal void Close()
        {
            m_open = null;
        }

        private void Update()
        {
            if (!BoardOn || m_pages.Count == 0)
            {
                return;
            }
            if (m_open != null && Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
            else if (m_key.Value.IsDown())
            {
                if (m_open != null)
                {
                    Close();
                }
                else
                {
                    m_open = m_pages[0];
                }
            }
        }

        private void OnGUI()
        {
            HallClient.Page open = m_open;
            if (open == null)
            {
                return;
            }
            float width = PageWidth + 2f * Margin;
            float height = PageHeight + TabRow + 2f * Margin;
            Rect window = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);

            // One tab a page; the open one is shown, the others switch to theirs.
            float x = window.x + Margin;
            foreach (HallClient.Page page in m_pages.ToList())
            {
                Rect tab = new Rect(x, window.y + Margin, 140f, TabRow - 8f);
                if (page == open)
                {
                    GUI.Label(tab, "[" + page.Title + "]");
                }
                else if (GUI.Button(tab, page.Title))
                {
                    m_open = page;
                }
                x += 148f;
            }

            Rect area = new Rect(window.x + Margin, window.y + Margin + TabRow, PageWidth, PageHeight);
            try
            {
                open.Draw(area);
            }
            catch (ExitGUIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A page that fails every frame is reported once, not fifty times a second.
                string text = ex.ToString();
                if (text != m_lastError)
                {
                    m_lastError = text;
                    Logger.LogError("The page '" + open.Id + "' failed to draw: " + text);
                }
            }
        }
    }
}

namespace MyMods.Web
{
    /// <summary>The nav bar the mods' web pages share: the brand, then one link per bound page.</summary>
    public static class WebNav
    {
        public static string Html(string current)
        {
            StringBuilder html = new StringBuilder();
            html.Append("<nav class='top'><span class='brand'>ELVOTIA</span>");
            foreach (HallClient.Page page in HallClient.BoundPages())
            {
                // The current page is this server's own root; the others are named anchors, as
                // the hub does not know the other mods' addresses.
                string href = page.Id == current ? "/" : "#" + WebUtility.HtmlEncode(page.Id);
                html.Append("<a href='").Append(href).Append('\'');
                if (page.Id == current)
                {
                    html.Append(" class='here'");
                }
                html.Append('>').Append(WebUtility.HtmlEncode(page.Title)).Append("</a>");
            }
            html.Append("</nav>");
            return html.ToString();
        }
    }
}
