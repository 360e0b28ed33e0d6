/*
 * Reads and writes the list of trade routes as one JSON file in the BepInEx config folder. Callers
 * load the list, then change it through Upsert or Remove, which find routes by Id and write the
 * whole list back at once, or they call SaveAll themselves. Init must run first to set the path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TradeWind
{
    public static class TradeWindStore
    {
        private static string m_path;

        internal static void Init()
        {
            m_path = Path.Combine(BepInEx.Paths.ConfigPath, "tradewind_routes.json");
        }

        public static string FilePath
        {
            get { return m_path; }
        }

        public static List<TradeWindRouteData> Load()
        {
            try
            {
                if (!File.Exists(m_path))
                {
                    return new List<TradeWindRouteData>();
                }
                string text = File.ReadAllText(m_path);
                TradeWindFile file = Newtonsoft.Json.JsonConvert.DeserializeObject<TradeWindFile>(text);
                if (file == null || file.Routes == null)
                {
                    return new List<TradeWindRouteData>();
                }
                // Routes that are null or have no name are dropped on load, so they also leave the
                // file at the next save.
                file.Routes.RemoveAll(delegate(TradeWindRouteData r)
                {
                    return r == null || string.IsNullOrEmpty(r.Name);
                });
                return file.Routes;
            }
            catch (Exception e)
            {
                TradeWindPlugin.Debug("failed to load route file: " + e.Message);
                return new List<TradeWindRouteData>();
            }
        }

        /// <summary>
        /// Overwrites the file with the full list; a null list writes an empty one. Failures are
        /// only logged.
        /// </summary>
        public static void SaveAll(List<TradeWindRouteData> routes)
        {
            try
            {
                TradeWindFile file = new TradeWindFile();
                file.Routes = routes ?? new List<TradeWindRouteData>();
                Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                File.WriteAllText(m_path, Newtonsoft.Json.JsonConvert.SerializeObject(file, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception e)
            {
                TradeWindPlugin.Debug("failed to save route file: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the first route whose Id matches. A null list or an empty id gives null.
        /// </summary>
        public static TradeWindRouteData Find(List<TradeWindRouteData> routes, string id)
        {
            if (routes == null || string.IsNullOrEmpty(id))
            {
                return null;
            }
            foreach (TradeWindRouteData r in routes)
            {
                if (r.Id == id)
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Replacing keeps the old route's index, so list order stays stable. The file is saved on
        /// every call.
        /// </summary>
        public static void Upsert(List<TradeWindRouteData> routes, TradeWindRouteData route)
        {
            TradeWindRouteData old = Find(routes, route.Id);
            if (old != null)
            {
                int idx = routes.IndexOf(old);
                routes[idx] = route;
            }
            else
            {
                routes.Add(route);
            }
            SaveAll(routes);
        }

        /// <summary>
        /// Writes the file only when a route was actually removed.
        /// </summary>
        public static void Remove(List<TradeWindRouteData> routes, string id)
        {
            TradeWindRouteData old = Find(routes, id);
            if (old != null)
            {
                routes.Remove(old);
                SaveAll(routes);
            }
        }
    }
}
