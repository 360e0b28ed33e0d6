// The game stand-in: does the host's part for the plugins (BepInEx's loader, the game world they
// look up, and Unity's frame loop on its own "main thread"), and no more. Commands.cs plays it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Game
{
    public sealed partial class GameHost
    {
        private static readonly object s_linesLock = new object();
        private static readonly List<string> s_lines = new List<string>();

        private readonly Queue<Action> m_work = new Queue<Action>();
        private readonly AutoResetEvent m_wake = new AutoResetEvent(false);
        private readonly List<GameObject> m_plugins = new List<GameObject>();
        private Thread m_thread;
        private volatile bool m_running = true;
        private Player m_player;
        private float m_fixedDebt;
        private readonly System.Diagnostics.Stopwatch m_clock = System.Diagnostics.Stopwatch.StartNew();
        private double m_lastFrame;

        /// <summary>Every line printed to the console since the first host started.</summary>
        public static IReadOnlyList<string> Lines
        {
            get { lock (s_linesLock) { return s_lines.ToArray(); } }
        }

        /// <summary>True once `quit` (or Quit) has destroyed the plugins and stopped the frames.</summary>
        public bool HasQuit { get; private set; }

        private GameHost()
        {
        }

        /// <summary>Loads the plugins from gameDir/BepInEx/plugins, builds the world and starts the frames.</summary>
        public static GameHost Start(string gameDir)
        {
            Tee.Install();
            Paths.SetGameDir(Path.GetFullPath(gameDir));
            var host = new GameHost();
            Exception error = null;
            using (var ready = new ManualResetEventSlim(false))
            {
                // Everything, the loading included, happens on the one thread that plays Unity's main
                // thread, because the plugins take the thread that ran Awake as theirs.
                host.m_thread = new Thread(() =>
                {
                    try
                    {
                        host.LoadPlugins();
                        host.BuildWorld();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                        host.m_running = false;
                    }
                    host.m_lastFrame = host.m_clock.Elapsed.TotalSeconds;
                    ready.Set();
                    host.Loop();
                });
                host.m_thread.Name = "main thread";
                host.m_thread.IsBackground = true;
                host.m_thread.Start();
                ready.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return host;
        }

        /// <summary>Runs f on the main thread between two frames and hands back its result.</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (Thread.CurrentThread == m_thread)
            {
                return f();
            }
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim(false))
            {
                lock (m_work)
                {
                    if (!m_running)
                    {
                        throw new InvalidOperationException("The game has quit.");
                    }
                    m_work.Enqueue(() =>
                    {
                        try { result = f(); }
                        catch (Exception ex) { error = ex; }
                        finally { done.Set(); }
                    });
                }
                m_wake.Set();
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        /// <summary>Destroys the plugins (their OnDestroy runs: the web GUI stops) and stops the frames.</summary>
        public void Quit()
        {
            if (HasQuit)
            {
                return;
            }
            Invoke(() =>
            {
                foreach (GameObject plugin in m_plugins)
                {
                    Object.Destroy(plugin);
                }
                Frame.EndOfFrame();
                // Then the world, as leaving it does, so a later host in the same process (the
                // tests may start several) begins with an empty scene; what a plugin keeps in
                // DontDestroyOnLoad (its model templates) stays, as it would in the game.
                foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (go != null && go.scene.IsValid() && go.scene.name != "DontDestroyOnLoad" && go.transform.parent == null)
                    {
                        Object.Destroy(go);
                    }
                }
                Frame.EndOfFrame();
                return 0;
            });
            lock (m_work)
            {
                m_running = false;
            }
            m_wake.Set();
            m_thread.Join();
            HasQuit = true;
        }

        // ---- the loader (BepInEx's chainloader) ----

        private void LoadPlugins()
        {
            var found = new List<Type>();
            if (Directory.Exists(Paths.PluginPath))
            {
                foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p))
                {
                    found.AddRange(PluginTypes(LoadAssembly(path)));
                }
            }
            // Jotunn and the hub live in the stand-in assembly, as BepInEx's own folder would hold them.
            found.AddRange(PluginTypes(typeof(BaseUnityPlugin).Assembly));

            var byGuid = new Dictionary<string, Type>();
            foreach (Type type in found)
            {
                // When two plugin types share a GUID, the first one found is kept and the rest are
                // dropped silently, whereas BepInEx keeps the newer version and logs that it
                // skipped the other.
                byGuid.TryAdd(type.GetCustomAttribute<BepInPlugin>().GUID, type);
            }
            var accepted = new Dictionary<Type, bool>();
            var order = new List<Type>();
            foreach (Type type in byGuid.Values)
            {
                Accept(type, byGuid, accepted, order);
            }
            foreach (Type type in order)
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                // Each plugin gets its own GameObject named by its GUID. BepInEx instead adds
                // every plugin as a component on its single manager object, so plugins here do not
                // share a GameObject.
                var go = new GameObject(info.GUID);
                Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
                m_plugins.Add(go);
            }
        }

        private static Assembly LoadAssembly(string path)
        {
            // A copy the process already has (the tests reference TradeWind.dll) is the one to use:
            // loading a second copy would split the plugin's statics in two.
            string name = AssemblyName.GetAssemblyName(path).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null)
            {
                return loaded;
            }
            string own = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "";
            if (own.Split(Path.PathSeparator).Any(p => Path.GetFileNameWithoutExtension(p) == name))
            {
                return Assembly.Load(new AssemblyName(name));
            }
            return Assembly.LoadFrom(path);
        }

        private static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                                    && t.GetCustomAttribute<BepInPlugin>() != null);
        }

        // Puts a plugin after what it depends on; false (and says why) when a hard dependency is
        // missing or refused itself. A dependency cycle counts as missing.
        private static bool Accept(Type type, Dictionary<string, Type> byGuid, Dictionary<Type, bool> accepted, List<Type> order)
        {
            if (accepted.TryGetValue(type, out bool ok))
            {
                return ok;
            }
            accepted[type] = false;
            BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
            // Only two things about a dependency are checked: whether its GUID is present and
            // whether it is hard. BepInEx also compares the dependency's MinimumVersion and
            // honours BepInIncompatibility and BepInProcess, none of which is read here.
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                bool there = byGuid.TryGetValue(dependency.DependencyGUID, out Type other) && Accept(other, byGuid, accepted, order);
                if (!there && (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                {
                    Console.WriteLine("[Error  :   BepInEx] Could not load [" + info.Name + " " + info.Version
                                      + "] because it has missing dependencies: " + dependency.DependencyGUID);
                    return false;
                }
            }
            accepted[type] = true;
            order.Add(type);
            return true;
        }

        // ---- the world, in the host's order ----

        private void BuildWorld()
        {
            ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(new[] { Chest(), Karve(), Floor(), PlayerPrefab(), Greydwarf() });

            ObjectDB db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            db.m_items.Add(Item("Coins", "$item_coins", 999));
            db.m_items.Add(Item("Wood", "$item_wood", 50));
            db.m_items.Add(Item("FineWood", "$item_finewood", 50));
            db.m_items.Add(Item("Iron", "$item_iron", 30));
            db.m_items.Add(Item("Stone", "$item_stone", 50));
            db.m_items.Add(Item("Resin", "$item_resin", 100));
            db.m_items.Add(Item("Flint", "$item_flint", 50));
            db.m_items.Add(Item("Bronze", "$item_bronze", 30));
            GameObject hammerTable = Prefab("_HammerPieceTable", typeof(PieceTable));
            PieceManager.Instance.AddPieceTable(hammerTable);

            PrefabManager.FireVanillaPrefabsAvailable();
            PieceManager.FirePiecesRegistered();

            ZoneSystem zones = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            zones.m_waterLevel = 30f;
            new GameObject("_MessageHud").AddComponent<MessageHud>();
            new GameObject("_InventoryGui").AddComponent<InventoryGui>();

            GameObject player = Object.Instantiate(scene.GetPrefab("Player"), new Vector3(0f, 30f, 0f), Quaternion.identity);
            player.AddComponent<PlayerController>();
            m_player = player.GetComponent<Player>();
            m_player.SetLocalPlayer();
            Console.WriteLine("Spawned the player at " + Fmt(player.transform.position));
        }

        // A prefab asset: marked before its components are added, so none of them wakes up.
        private static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            GameObject.MarkAsset(go);
            foreach (Type type in components)
            {
                go.AddComponent(type);
            }
            return go;
        }

        private static GameObject Piece(string name, string shader, params Type[] components)
        {
            GameObject go = Prefab(name, components.Concat(new[] { typeof(ZNetView), typeof(MeshFilter), typeof(MeshRenderer) }).ToArray());
            go.GetComponent<Piece>().m_name = "$piece_" + name.ToLowerInvariant();
            go.GetComponent<MeshFilter>().sharedMesh = Box(1f, 1f, 1f);
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(shader));
            return go;
        }

        private static GameObject Chest()
        {
            GameObject go = Piece("piece_chest_wood", "Custom/Piece", typeof(Piece), typeof(Container));
            Container container = go.GetComponent<Container>();
            container.m_name = "Chest";
            container.m_width = 5;
            container.m_height = 2;
            return go;
        }

        private static GameObject Karve()
        {
            return Piece("Karve", "Custom/Piece", typeof(Piece), typeof(Ship), typeof(Rigidbody));
        }

        private static GameObject Floor()
        {
            return Piece("wood_floor", "Custom/Piece", typeof(Piece), typeof(WearNTear));
        }

        private static GameObject PlayerPrefab()
        {
            GameObject go = Prefab("Player", typeof(Player));
            // The layers a player's E reaches, which TradeWind reads for its use targets.
            typeof(Player).GetField("m_interactMask", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(go.GetComponent<Player>(), (LayerMask)new[] { "item", "piece", "piece_nonsolid", "Default", "static_solid", "vehicle" }
                    .Select(LayerMask.NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l));
            return go;
        }

        private static GameObject Greydwarf()
        {
            GameObject go = Prefab("Greydwarf");
            var body = new GameObject("Body");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = Box(1f, 1.8f, 1f);
            body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = "greydwarf_mat" };
            return go;
        }

        private static GameObject Item(string name, string sharedName, int stack)
        {
            GameObject go = Prefab(name, typeof(ItemDrop));
            ItemDrop drop = go.GetComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = sharedName;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        private static Mesh Box(float x, float y, float z)
        {
            var mesh = new Mesh { name = "box" };
            float hx = x / 2f, hz = z / 2f;
            mesh.vertices = new[]
            {
                new Vector3(-hx, 0f, -hz), new Vector3(hx, 0f, -hz), new Vector3(hx, y, -hz), new Vector3(-hx, y, -hz),
                new Vector3(-hx, 0f, hz), new Vector3(hx, 0f, hz), new Vector3(hx, y, hz), new Vector3(-hx, y, hz),
            };
            mesh.triangles = new[]
            {
                0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4,
                3, 6, 2, 3, 7, 6, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5,
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---- the frames ----

        private void Loop()
        {
            while (m_running)
            {
                RunQueued();
                // Frames are paced at a fixed 20 ms, and commands queued through Invoke run
                // between them. Unity has no such cap by default, since its targetFrameRate of -1
                // leaves the rate to the platform.
                double wait = m_lastFrame + 0.02 - m_clock.Elapsed.TotalSeconds;
                if (wait > 0.0)
                {
                    m_wake.WaitOne(TimeSpan.FromSeconds(wait));
                    continue;
                }
                Tick();
            }
            RunQueued();
        }

        // One frame over the real time since the last one (commands that let frames run call it too).
        private void Tick()
        {
            double now = m_clock.Elapsed.TotalSeconds;
            Step((float)(now - m_lastFrame));
            m_lastFrame = now;
        }

        private void RunQueued()
        {
            while (true)
            {
                Action work;
                lock (m_work)
                {
                    if (m_work.Count == 0)
                    {
                        return;
                    }
                    work = m_work.Dequeue();
                }
                work();
            }
        }

        // One frame in Unity's order; a throw is printed (as Unity logs it) and the next frame runs.
        private void Step(float dt)
        {
            try
            {
                Frame.Advance(dt);
                // Update runs before the fixed steps in each frame. Unity runs the FixedUpdate
                // loop first, then Update, so code that depends on that order sees it reversed
                // here.
                Frame.Update();
                // Fixed steps keep up with real time, at most five a frame, as Unity does.
                m_fixedDebt = Mathf.Min(m_fixedDebt + dt, 5f * Time.fixedDeltaTime);
                while (m_fixedDebt >= Time.fixedDeltaTime)
                {
                    m_fixedDebt -= Time.fixedDeltaTime;
                    if (m_player != null)
                    {
                        Call(m_player, "CustomFixedUpdate", Time.fixedDeltaTime);
                    }
                    Frame.FixedUpdate();
                }
                Frame.LateUpdate();
                if (InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen())
                {
                    Call(InventoryGui.instance, "UpdateContainer", m_player);
                }
                Frame.OnGUI();
                Frame.EndOfFrame();
            }
            catch (Exception ex)
            {
                // One throw here ends the whole frame's remaining steps, such as LateUpdate, OnGUI
                // and end of frame, though Input.EndFrame still runs. Unity instead logs an
                // exception per callback and goes on calling the other components.
                Console.WriteLine("[Error  : Unity Log] " + ex);
            }
            Input.EndFrame();
        }

        // Calls a game method whatever its access level: the host reaches what a player's input would.
        private static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length);
            try
            {
                return info.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static string Fmt(Vector3 p)
        {
            return "(" + p.x.ToString("0.0") + ", " + p.y.ToString("0.0") + ", " + p.z.ToString("0.0") + ")";
        }

        private static int LineCount
        {
            get { lock (s_linesLock) { return s_lines.Count; } }
        }

        // Prints to the console and records every finished line (standard output and error alike).
        private sealed class Tee : TextWriter
        {
            private readonly TextWriter m_inner;
            private readonly StringBuilder m_line = new StringBuilder();

            private Tee(TextWriter inner)
            {
                m_inner = inner;
            }

            public override Encoding Encoding => m_inner.Encoding;

            public static void Install()
            {
                // Once a process: a second host (tests start several) must not tee the tee.
                if (!s_installed)
                {
                    s_installed = true;
                    Console.SetOut(new Tee(Console.Out));
                    Console.SetError(new Tee(Console.Error));
                }
            }

            private static bool s_installed;

            public override void Write(char value)
            {
                Write(value.ToString());
            }

            public override void Write(char[] buffer, int index, int count)
            {
                Write(new string(buffer, index, count));
            }

            public override void Write(string value)
            {
                if (value == null)
                {
                    return;
                }
                lock (s_linesLock)
                {
                    m_inner.Write(value);
                    foreach (char c in value)
                    {
                        if (c == '\n')
                        {
                            s_lines.Add(m_line.ToString().TrimEnd('\r'));
                            m_line.Clear();
                        }
                        else
                        {
                            m_line.Append(c);
                        }
                    }
                }
            }

            public override void Flush()
            {
                m_inner.Flush();
            }
        }
    }
}
