/*
 * Keeps a JSON registry of docks, depots, containers and ships in the BepInEx config folder, keyed
 * by each object's ZDOID string and holding a name, world position and kind label. Each register,
 * rename and scan call loads the whole file, edits one list and writes it back, so no copy is held
 * in memory between calls. Init must run before any of them to set the path. Entries are matched
 * by their Zdo string: Upsert replaces an entry whole, while RegisterContainer and the rename
 * methods edit fields in place. Find and FindNearest are the lookups callers run on a loaded file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TradeWind
{
    /// <summary>
    /// One registry entry. Zdo is the key every method here matches on, and Kind holds the label
    /// its register call gave, such as dock, depot, ship or chest.
    /// </summary>
    public class TradeWindHarborInfo
    {
        public string Zdo;
        public string Name;
        public float X;
        public float Y;
        public float Z;
        public string Kind;
    }

    /// <summary>
    /// Each list is matched by Zdo on its own, so one object can be in Containers as well as in
    /// Docks or Depots; ScanContainers labels dock and depot containers there.
    /// </summary>
    public class TradeWindRegistryFile
    {
        public int Version = 1;
        public List<TradeWindHarborInfo> Docks = new List<TradeWindHarborInfo>();
        public List<TradeWindHarborInfo> Depots = new List<TradeWindHarborInfo>();
        public List<TradeWindHarborInfo> Containers = new List<TradeWindHarborInfo>();
        public List<TradeWindHarborInfo> Ships = new List<TradeWindHarborInfo>();
        // Set by Load for a file that is there but can't be read, so Save leaves that file as it
        // is. Internal, so it is not written to the file.
        internal bool Unreadable;
    }

    public static class TradeWindRegistry
    {
        private static string m_path;

        /// <summary>
        /// Must run before any Load or Save, since both use m_path.
        /// </summary>
        internal static void Init()
        {
            m_path = Path.Combine(BepInEx.Paths.ConfigPath, "tradewind_harbors.json");
        }

        /// <summary>
        /// A missing, unreadable or malformed file, or one holding JSON null, all give an empty
        /// registry. An unreadable or malformed one is marked, so Save does not write the empty
        /// registry over the entries it still holds. Nothing is logged here.
        /// </summary>
        public static TradeWindRegistryFile Load()
        {
            try
            {
                // A missing file is normal on first use and is not marked Unreadable, so the first
                // Save creates it.
                if (!File.Exists(m_path))
                {
                    return new TradeWindRegistryFile();
                }
                string text = File.ReadAllText(m_path);
                TradeWindRegistryFile file = Newtonsoft.Json.JsonConvert.DeserializeObject<TradeWindRegistryFile>(text);
                return file ?? new TradeWindRegistryFile();
            }
            catch (Exception)
            {
                TradeWindRegistryFile unreadable = new TradeWindRegistryFile();
                unreadable.Unreadable = true;
                return unreadable;
            }
        }

        /// <summary>
        /// A write failure is only logged, so the file on disk can lag behind what callers believe
        /// was saved. A registry that Load could not read is not written; that is logged too.
        /// </summary>
        public static void Save(TradeWindRegistryFile file)
        {
            if (file.Unreadable)
            {
                TradeWindPlugin.Debug("harbor registry could not be read, so it was not saved over");
                return;
            }
            try
            {
                // CreateDirectory does nothing when the folder already exists, so it only matters
                // on the first write.
                Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                File.WriteAllText(m_path, Newtonsoft.Json.JsonConvert.SerializeObject(file, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception e)
            {
                TradeWindPlugin.Debug("failed to save harbor registry: " + e.Message);
            }
        }

        /// <summary>
        /// Replaces the first entry with the same Zdo by the new object as a whole, so fields the
        /// caller did not fill are lost; when none matches it appends. List order is kept either
        /// way.
        /// </summary>
        private static void Upsert(List<TradeWindHarborInfo> list, TradeWindHarborInfo info)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Zdo == info.Zdo)
                {
                    list[i] = info;
                    return;
                }
            }
            list.Add(info);
        }

        /// <summary>
        /// Linear search returning the first entry whose Zdo matches; a null list or a null or
        /// empty key gives null. The result is the object inside the list, so editing it and then
        /// saving the file keeps the edit.
        /// </summary>
        public static TradeWindHarborInfo Find(List<TradeWindHarborInfo> list, string zdo)
        {
            if (list == null || string.IsNullOrEmpty(zdo))
            {
                return null;
            }
            foreach (TradeWindHarborInfo info in list)
            {
                if (info.Zdo == zdo)
                {
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// An object whose view has no ZDO yet (Uid is None) is skipped, and nothing is read or
        /// written.
        /// </summary>
        public static void RegisterDock(TradeWindDock dock)
        {
            if (dock.Uid.IsNone())
            {
                return;
            }
            TradeWindRegistryFile file = Load();
            TradeWindHarborInfo info = new TradeWindHarborInfo();
            info.Zdo = TradeWindZdo.ToString(dock.Uid);
            info.Name = dock.Nickname;
            info.X = dock.transform.position.x;
            info.Y = dock.transform.position.y;
            info.Z = dock.transform.position.z;
            info.Kind = "dock";
            Upsert(file.Docks, info);
            Save(file);
        }

        public static void RegisterDepot(TradeWindDepot depot)
        {
            if (depot.Uid.IsNone())
            {
                return;
            }
            TradeWindRegistryFile file = Load();
            TradeWindHarborInfo info = new TradeWindHarborInfo();
            info.Zdo = TradeWindZdo.ToString(depot.Uid);
            // Depot entries always carry an empty name, which replaces whatever name the previous
            // entry held.
            info.Name = "";
            info.X = depot.transform.position.x;
            info.Y = depot.transform.position.y;
            info.Z = depot.transform.position.z;
            info.Kind = "depot";
            Upsert(file.Depots, info);
            Save(file);
        }

        public static void RegisterShip(TradeWindShip ship)
        {
            if (ship.Uid.IsNone())
            {
                return;
            }
            TradeWindRegistryFile file = Load();
            TradeWindHarborInfo info = new TradeWindHarborInfo();
            info.Zdo = TradeWindZdo.ToString(ship.Uid);
            // Falls back to the GameObject's name when no nickname is set.
            info.Name = string.IsNullOrEmpty(ship.Nickname) ? ship.gameObject.name : ship.Nickname;
            info.X = ship.transform.position.x;
            info.Y = ship.transform.position.y;
            info.Z = ship.transform.position.z;
            info.Kind = "ship";
            Upsert(file.Ships, info);
            Save(file);
        }

        /// <summary>
        /// Unlike the other register methods, this edits an existing entry in place. Position and
        /// kind are always refreshed, but the stored name is kept when nickname is null or empty,
        /// so a later call without a name does not erase a rename.
        /// </summary>
        public static void RegisterContainer(ZDOID id, string nickname, string kind, Vector3 pos)
        {
            if (id.IsNone())
            {
                return;
            }
            TradeWindRegistryFile file = Load();
            string zdo = TradeWindZdo.ToString(id);
            TradeWindHarborInfo info = Find(file.Containers, zdo);
            if (info != null)
            {
                info.X = pos.x;
                info.Y = pos.y;
                info.Z = pos.z;
                info.Kind = kind;
                if (!string.IsNullOrEmpty(nickname))
                {
                    info.Name = nickname;
                }
            }
            else
            {
                TradeWindHarborInfo fresh = new TradeWindHarborInfo();
                fresh.Zdo = zdo;
                // A new entry never stores null as its name.
                fresh.Name = nickname ?? "";
                fresh.X = pos.x;
                fresh.Y = pos.y;
                fresh.Z = pos.z;
                fresh.Kind = kind;
                file.Containers.Add(fresh);
            }
            Save(file);
        }

        /// <summary>
        /// Adds an entry for each loaded, active Container that is not yet in the registry.
        /// Existing entries keep their name and position, and the file is written only when at
        /// least one entry was added.
        /// </summary>
        public static void ScanContainers()
        {
            Container[] all = UnityEngine.Object.FindObjectsOfType<Container>();
            if (all == null)
            {
                return;
            }
            TradeWindRegistryFile file = Load();
            bool changed = false;
            for (int i = 0; i < all.Length; i++)
            {
                Container c = all[i];
                if (c == null)
                {
                    continue;
                }
                ZNetView nview = c.GetComponent<ZNetView>();
                // A container without a valid network view has no ZDO, and so no key to store.
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }
                ZDOID id = nview.GetZDO().m_uid;
                if (id.IsNone())
                {
                    continue;
                }
                string kind = "chest";
                // Kind comes from components on the same GameObject. A container with both a dock
                // and a depot component counts as a dock, because that check comes first.
                if (c.GetComponent<TradeWindDock>() != null)
                {
                    kind = "dock";
                }
                else if (c.GetComponent<TradeWindDepot>() != null)
                {
                    kind = "depot";
                }
                string zdo = TradeWindZdo.ToString(id);
                if (Find(file.Containers, zdo) == null)
                {
                    TradeWindHarborInfo info = new TradeWindHarborInfo();
                    info.Zdo = zdo;
                    info.Name = "";
                    info.X = c.transform.position.x;
                    info.Y = c.transform.position.y;
                    info.Z = c.transform.position.z;
                    info.Kind = kind;
                    file.Containers.Add(info);
                    changed = true;
                }
            }
            if (changed)
            {
                Save(file);
            }
        }

        /// <summary>
        /// Renames only a dock already in the registry. An unknown key is ignored and the file is
        /// not written. A null name is stored as empty.
        /// </summary>
        public static void RenameDock(string zdo, string name)
        {
            TradeWindRegistryFile file = Load();
            TradeWindHarborInfo info = Find(file.Docks, zdo);
            if (info != null)
            {
                info.Name = name ?? "";
                Save(file);
            }
        }

        /// <summary>
        /// When the key is unknown, a new chest entry is created with this name and position left
        /// at 0,0,0, so a rename can come before any registration.
        /// </summary>
        public static void RenameContainer(string zdo, string name)
        {
            TradeWindRegistryFile file = Load();
            TradeWindHarborInfo info = Find(file.Containers, zdo);
            if (info != null)
            {
                info.Name = name ?? "";
                Save(file);
                return;
            }
            TradeWindHarborInfo fresh = new TradeWindHarborInfo();
            fresh.Zdo = zdo;
            fresh.Name = name ?? "";
            fresh.Kind = "chest";
            file.Containers.Add(fresh);
            Save(file);
        }

        /// <summary>
        /// Works the same as RenameContainer, but on the Ships list, creating a ship entry at 0,0,0
        /// when the key is unknown.
        /// </summary>
        public static void RenameShip(string zdo, string name)
        {
            TradeWindRegistryFile file = Load();
            TradeWindHarborInfo info = Find(file.Ships, zdo);
            if (info != null)
            {
                info.Name = name ?? "";
                Save(file);
                return;
            }
            TradeWindHarborInfo fresh = new TradeWindHarborInfo();
            fresh.Zdo = zdo;
            fresh.Name = name ?? "";
            fresh.Kind = "ship";
            file.Ships.Add(fresh);
            Save(file);
        }

        /// <summary>
        /// Returns null rather than an empty string when the entry is missing or unnamed, so
        /// callers test one value for no name. Reads the file on every call.
        /// </summary>
        public static string ContainerName(string zdo)
        {
            TradeWindRegistryFile file = Load();
            TradeWindHarborInfo info = Find(file.Containers, zdo);
            if (info == null || string.IsNullOrEmpty(info.Name))
            {
                return null;
            }
            return info.Name;
        }

        /// <summary>
        /// Picks the entry closest to point by straight 3D distance, strictly inside maxRange. Of
        /// equally near entries the first wins, and null means none is in range. Example: entries
        /// at 30 m and 80 m with maxRange 50 give the 30 m one; with maxRange 30 neither qualifies.
        /// </summary>
        public static TradeWindHarborInfo FindNearest(List<TradeWindHarborInfo> list, Vector3 point, float maxRange)
        {
            TradeWindHarborInfo best = null;
            float range = maxRange;
            foreach (TradeWindHarborInfo info in list)
            {
                // Entries created by a rename sit at 0,0,0 and are measured from there.
                Vector3 pos = new Vector3(info.X, info.Y, info.Z);
                float d = Vector3.Distance(point, pos);
                if (d < range)
                {
                    range = d;
                    best = info;
                }
            }
            return best;
        }
    }
}
