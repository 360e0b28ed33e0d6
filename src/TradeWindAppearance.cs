/*
 * Builds the look and hit boxes of two building pieces, a dock and a ship. ApplyDock makes a
 * fallback dock from the prefab's first textured mesh plus primitive pilings, a sign and a skiff.
 * ApplyModel and ApplyShipModel instead parent a loaded model into the prefab, fit its size and
 * base to the prefab origin, then move it into a persistent inactive holder as a template. A
 * TradeWindModelAttacher on each prefab later copies that template into live and ghost instances
 * near the local player. TradeWindHideSource keeps only the model's renderers switched on.
 */
using UnityEngine;
using BepInEx;
using System;
using System.IO;

namespace TradeWind
{
    internal static class TradeWindAppearance
    {
        public const string ModelFileName = "tradedock.glb";
        public const string ShipModelFileName = "thetradeship.glb";
        /// <summary>
        /// Target horizontal length in meters for a dock model whose raw size falls outside 4 to 24
        /// m.
        /// </summary>
        public const float ModelLength = 12f;
        /// <summary>
        /// Length every ship model is scaled to along its longer horizontal axis.
        /// </summary>
        public const float ShipLength = 8f;
        /// <summary>
        /// Deck footprint in meters, used for the deck mesh scale, the box collider, the piling
        /// corners and the sign offset.
        /// </summary>
        public const float DeckWidth = 8f;
        public const float DeckLength = 6f;
        /// <summary>
        /// Height of each piling, clamped to at least 1 m where it is used.
        /// </summary>
        public const float PilingLength = 8f;

        /// <summary>
        /// Set by StashTemplate and read by TradeWindModelAttacher.Attach; null until the matching
        /// Apply call succeeds, and attaching waits until then.
        /// </summary>
        internal static GameObject DockTemplate;
        internal static GameObject ShipTemplate;
        /// <summary>
        /// Caches filled on the first PieceIcon call for each kind.
        /// </summary>
        internal static Sprite DockIcon;
        internal static Sprite ShipIcon;
        /// <summary>
        /// Inactive parent kept across scene loads, so stashed templates neither render nor get
        /// destroyed.
        /// </summary>
        private static GameObject m_holder;

        public static void ApplyDock(GameObject prefab)
        {
            // Takes the first child mesh that has both a mesh and a renderer with a material; that
            // mesh and material are reused for the deck, pilings, sign post and skiff.
            Mesh source = null;
            Material material = null;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || renderer.sharedMaterial == null) continue;
                source = filter.sharedMesh;
                material = renderer.sharedMaterial;
                break;
            }

            // Every original renderer and collider is switched off; the objects added below are
            // created afterwards, so they stay enabled.
            foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = false;
            foreach (var c in prefab.GetComponentsInChildren<Collider>(true)) c.enabled = false;

            // Deck thickness used for the collider when no source mesh was found.
            float deckHeight = 0.3f;
            if (source != null)
            {
                var b = source.bounds;
                deckHeight = Mathf.Max(0.1f, b.size.y);
                // Clamps keep the scale divisions below finite when the mesh is flat along an
                // axis.
                float sx = Mathf.Max(0.01f, b.size.x);
                float sz = Mathf.Max(0.01f, b.size.z);

                var deck = new GameObject("TradeWindDeck");
                deck.transform.SetParent(prefab.transform, false);
                // Stretches the mesh so its footprint becomes 8 x 6 m while keeping its own
                // height, e.g. a 2 x 0.4 x 2 mesh gets scale (4, 1, 3).
                deck.transform.localScale = new Vector3(DeckWidth / sx, 1f, DeckLength / sz);
                // Moving down by the mesh's top puts the deck's upper surface at the prefab
                // origin, so the deck hangs below the pivot.
                deck.transform.localPosition = new Vector3(0f, -b.max.y, 0f);
                deck.AddComponent<MeshFilter>().sharedMesh = source;
                deck.AddComponent<MeshRenderer>().sharedMaterial = material;
            }

            var collider = prefab.AddComponent<BoxCollider>();
            // The box spans the deck from y = 0 down to -deckHeight, matching the shifted mesh.
            collider.size = new Vector3(DeckWidth, deckHeight, DeckLength);
            collider.center = new Vector3(0f, -deckHeight * 0.5f, 0f);

            if (material != null)
            {
                // Corners are inset 0.6 m from each edge, here 3.4 m and 2.4 m from the center.
                float halfX = DeckWidth * 0.5f - 0.6f;
                float halfZ = DeckLength * 0.5f - 0.6f;
                float pileHeight = Mathf.Max(1f, PilingLength);
                Vector3[] corners = {
                    new Vector3(-halfX, 0f, -halfZ), new Vector3(halfX, 0f, -halfZ),
                    new Vector3(-halfX, 0f,  halfZ), new Vector3(halfX, 0f,  halfZ)
                };
                for (int i = 0; i < corners.Length; i++)
                {
                    var pile = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    pile.name = "TradeWindPiling" + i;
                    // Only the prefab's box collider blocks movement, so each piling's primitive
                    // collider is removed.
                    UnityEngine.Object.DestroyImmediate(pile.GetComponent<Collider>());
                    pile.transform.SetParent(prefab.transform, false);
                    // A Unity cylinder primitive is 2 units tall, so a y scale of half the height
                    // gives a pile 8 m long whose top sits at the deck surface.
                    pile.transform.localPosition = new Vector3(corners[i].x, -pileHeight * 0.5f, corners[i].z);
                    pile.transform.localScale = new Vector3(0.3f, pileHeight * 0.5f, 0.3f);
                    pile.GetComponent<MeshRenderer>().sharedMaterial = material;
                }
            }

            // Sign and skiff are built even without a material; their primitives then keep their
            // default material.
            BuildSign(prefab, material);
            BuildSkiff(prefab, material);
        }

        private static void BuildSign(GameObject prefab, Material material)
        {
            var root = new GameObject("TradeWindDockSign");
            root.transform.SetParent(prefab.transform, false);
            // Sign stands 0.05 m above the deck near the -Z edge, inset 0.6 m (z = -2.4).
            root.transform.localPosition = new Vector3(0f, 0.05f, -(DeckLength * 0.5f - 0.6f));

            var post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            post.name = "SignPost";
            UnityEngine.Object.DestroyImmediate(post.GetComponent<Collider>());
            post.transform.SetParent(root.transform, false);
            post.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            // Post is 2.2 m tall (cylinder 2 units times 1.1), from the deck up to just under the
            // board at 2.4 m.
            post.transform.localScale = new Vector3(0.08f, 1.1f, 0.08f);
            if (material != null) post.GetComponent<MeshRenderer>().sharedMaterial = material;

            var board = GameObject.CreatePrimitive(PrimitiveType.Cube);
            board.name = "SignBoard";
            UnityEngine.Object.DestroyImmediate(board.GetComponent<Collider>());
            board.transform.SetParent(root.transform, false);
            board.transform.localPosition = new Vector3(0f, 2.4f, 0f);
            board.transform.localScale = new Vector3(0.6f, 0.35f, 0.06f);

            // One collider on the root covers post and board, from -0.2 to 2.8 m, and is the hit
            // target for TradeWindDockInteract.
            var collider = root.AddComponent<BoxCollider>();
            collider.isTrigger = false;
            collider.center = new Vector3(0f, 1.3f, 0f);
            collider.size = new Vector3(0.8f, 3f, 0.4f);
            root.AddComponent<TradeWindDockInteract>();
        }

        private static void BuildSkiff(GameObject prefab, Material material)
        {
            var root = new GameObject("TradeWindSkiff");
            root.transform.SetParent(prefab.transform, false);
            // Skiff sits at z = 3.35, just past the deck's +Z edge at 3.0.
            root.transform.localPosition = new Vector3(0f, 0.05f, 3.35f);

            // Cube primitives are one unit, so these scales are sizes in meters in the skiff
            // root's space; the mast cylinder ends up 1 m tall.
            AddPart(root, PrimitiveType.Cube, "Hull", new Vector3(0f, 0.12f, 0.15f), new Vector3(2.3f, 0.26f, 0.9f), material);
            AddPart(root, PrimitiveType.Cube, "Bow", new Vector3(0f, 0.2f, 0.62f), new Vector3(1.15f, 0.14f, 0.32f), material);
            AddPart(root, PrimitiveType.Cylinder, "Mast", new Vector3(0.15f, 0.7f, 0f), new Vector3(0.06f, 0.5f, 0.06f), material);

            // The skiff carries the same interaction component as the sign, so either one opens
            // the dock interaction.
            var collider = root.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 0.45f, 0.25f);
            collider.size = new Vector3(2.6f, 1.4f, 1.6f);
            root.AddComponent<TradeWindDockInteract>();
        }

        /// <summary>
        /// Creates a collider-free primitive under parent at the given local position and scale,
        /// with the material applied when one exists.
        /// </summary>
        private static void AddPart(GameObject parent, PrimitiveType type, string name, Vector3 localPos, Vector3 scale, Material material)
        {
            var part = GameObject.CreatePrimitive(type);
            part.name = name;
            UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = localPos;
            part.transform.localScale = scale;
            if (material != null)
            {
                var renderer = part.GetComponent<MeshRenderer>();
                if (renderer != null) renderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// Adds a small board at a caller-chosen local position with its own solid collider and
        /// TradeWindNameInteract; the board keeps the primitive's default material.
        /// </summary>
        public static void AddNameSign(GameObject prefab, Vector3 localPosition)
        {
            var root = new GameObject("TradeWindNameSign");
            root.transform.SetParent(prefab.transform, false);
            root.transform.localPosition = localPosition;

            var board = GameObject.CreatePrimitive(PrimitiveType.Cube);
            board.name = "NameBoard";
            UnityEngine.Object.DestroyImmediate(board.GetComponent<Collider>());
            board.transform.SetParent(root.transform, false);
            board.transform.localPosition = Vector3.zero;
            board.transform.localScale = new Vector3(0.55f, 0.3f, 0.08f);

            var collider = root.AddComponent<BoxCollider>();
            collider.isTrigger = false;
            collider.center = Vector3.zero;
            collider.size = new Vector3(0.7f, 0.45f, 0.2f);
            root.AddComponent<TradeWindNameInteract>();
        }

        /// <summary>
        /// Returns the first existing file among the plugin assembly's folder, two named folders
        /// under the BepInEx plugin path and one fixed absolute folder, or null when none exists.
        /// Entries with an unknown base folder stay null and are skipped.
        /// </summary>
        public static string FindModelPath(string fileName)
        {
            var assemblyDir = Path.GetDirectoryName(typeof(TradeWindPlugin).Assembly.Location);
            var pluginRoot = Paths.PluginPath;
            var candidates = new[]
            {
                string.IsNullOrEmpty(assemblyDir) ? null : Path.Combine(assemblyDir, fileName),
                string.IsNullOrEmpty(pluginRoot) ? null : Path.Combine(pluginRoot, "ELVOTIA-TradeWind", fileName),
                string.IsNullOrEmpty(pluginRoot) ? null : Path.Combine(pluginRoot, "TradeWind", fileName),
                Path.Combine(@"C:\Users\melbero\Documents\MyMods\TradeWind", fileName)
            };
            foreach (var path in candidates)
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) return path;
            }
            return null;
        }

        public static bool ApplyModel(GameObject prefab, GameObject model)
        {
            if (prefab == null || model == null) return false;

            // Remove the procedural deck and stop it drawing before we measure the hull.
            var oldMeshes = prefab.GetComponentsInChildren<MeshFilter>(true);
            // Clearing old meshes happens before the model is parented, so the model's own meshes
            // are left untouched.
            for (int i = 0; i < oldMeshes.Length; i++)
            {
                if (oldMeshes[i] != null) oldMeshes[i].sharedMesh = null;
            }
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            // Old colliders are destroyed rather than disabled; the dock's only hit box becomes
            // the TradeWindUse collider added below.
            var oldColliders = prefab.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < oldColliders.Length; i++)
            {
                if (oldColliders[i] != null) UnityEngine.Object.DestroyImmediate(oldColliders[i]);
            }

            model.name = "TradeWindModel";
            // Resetting the transform makes the measured bounds match the model's unscaled size in
            // prefab space.
            model.transform.SetParent(prefab.transform, false);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;

            if (!TryLocalBounds(model.transform, prefab.transform, out Vector3 min, out Vector3 max))
            {
                Jotunn.Logger.LogWarning("Trade Wind: dock model has no mesh bounds.");
                return false;
            }

            Vector3 size = max - min;
            float length = Mathf.Max(size.x, size.z);
            float scale = 1f;
            // A model is rescaled only when it is far off, e.g. 120 m raw gives 0.1 and ends at 12
            // m, while a 10 m model keeps scale 1; lengths of 0.05 m or less are left alone.
            if (length > 0.05f && (length < 4f || length > 24f)) scale = ModelLength / length;

            model.transform.localScale = Vector3.one * scale;
            // The model sits at the prefab origin without rotation, so its bounds scale directly
            // with the uniform scale.
            Vector3 minScaled = min * scale, maxScaled = max * scale;
            Vector3 placed = maxScaled - minScaled;
            Vector3 center = (minScaled + maxScaled) * 0.5f;
            // Centers the model horizontally and puts its lowest point at y = 0.
            model.transform.localPosition = new Vector3(-center.x, -minScaled.y, -center.z);

            SetLayerRecursive(model, prefab.layer);

            // Own interact/hover target, using the layer Player.FindHoverObject() searches.
            var interact = new GameObject("TradeWindUse") { layer = InteractLayer() };
            interact.transform.SetParent(prefab.transform, false);
            var use = interact.AddComponent<BoxCollider>();
            use.center = new Vector3(0f, placed.y * 0.5f, 0f);
            // Box covers the placed model from the ground up, at least 0.6 m on each side.
            use.size = new Vector3(Mathf.Max(0.6f, placed.x), Mathf.Max(0.6f, placed.y), Mathf.Max(0.6f, placed.z));
            interact.AddComponent<TradeWindDockInteract>();

            // Added once; calling this again does not stack components.
            if (prefab.GetComponent<TradeWindHideSource>() == null) prefab.AddComponent<TradeWindHideSource>();

            // Vertex count is only reported in the log.
            int vertices = 0;
            var filters = model.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i] != null && filters[i].sharedMesh != null) vertices += filters[i].sharedMesh.vertexCount;
            }
            Jotunn.Logger.LogInfo("Trade Wind: dock model raw " + size.x.ToString("0.00") + " x " + size.y.ToString("0.00") +
                " x " + size.z.ToString("0.00") + " m, scale " + scale.ToString("0.00") + ", placed " +
                (maxScaled.x - minScaled.x).ToString("0.00") + " x " + (maxScaled.y - minScaled.y).ToString("0.00") +
                " x " + (maxScaled.z - minScaled.z).ToString("0.00") + " m, " + vertices + " vertices.");

            // The model leaves the prefab for the holder; instances get their copy later from the
            // attacher, while the TradeWindUse collider stays on the prefab.
            StashTemplate(model, false);
            EnsureAttacher(prefab, false);
            return true;
        }

        /// <summary>
        /// Same fitting as ApplyModel but with a configurable yaw, unconditional scaling to 8 m,
        /// old colliders kept and no extra hover collider.
        /// </summary>
        public static bool ApplyShipModel(GameObject prefab, GameObject model)
        {
            if (prefab == null || model == null) return false;

            // LOD groups and all original renderers are switched off so the original hull does not
            // draw.
            foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                if (lod != null) lod.enabled = false;
            }
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            model.name = "TradeWindShipModel";
            model.transform.SetParent(prefab.transform, false);
            model.transform.localPosition = Vector3.zero;
            // Yaw comes from the plugin setting, or -90 degrees when that setting is not bound.
            float yaw = TradeWindPlugin.ShipModelYaw != null ? TradeWindPlugin.ShipModelYaw.Value : -90f;
            model.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            model.transform.localScale = Vector3.one;

            // Bounds are taken after the turn, so raw x and z describe the rotated model.
            if (!TryLocalBounds(model.transform, prefab.transform, out Vector3 min, out Vector3 max))
            {
                Jotunn.Logger.LogWarning("Trade Wind: ship model has no mesh bounds.");
                return false;
            }

            Vector3 raw = max - min;
            float length = Mathf.Max(raw.x, raw.z);
            float scale = 1f;
            // Always scaled, e.g. a raw length of 20 m gives 0.4.
            if (length > 0.05f) scale = ShipLength / length;

            // Local Z is treated as the heading; an X extent over 1.2 times Z means the hull still
            // lies sideways, which is only logged.
            if (raw.x > raw.z * 1.2f)
            {
                Jotunn.Logger.LogWarning("Trade Wind: the ship still lies across its heading after a " +
                    yaw.ToString("0") + " degree turn. Set ShipModelYaw to 0.");
            }

            model.transform.localScale = Vector3.one * scale;
            Vector3 minScaled = min * scale, maxScaled = max * scale;
            model.transform.localPosition = new Vector3(
                -(minScaled.x + maxScaled.x) * 0.5f, -minScaled.y, -(minScaled.z + maxScaled.z) * 0.5f);

            SetLayerRecursive(model, prefab.layer);

            if (prefab.GetComponent<TradeWindHideSource>() == null) prefab.AddComponent<TradeWindHideSource>();

            int vertices = 0;
            var filters = model.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                if (filters[i] != null && filters[i].sharedMesh != null) vertices += filters[i].sharedMesh.vertexCount;
            }
            Jotunn.Logger.LogInfo("Trade Wind: ship model raw " + raw.x.ToString("0.00") + " x " + raw.y.ToString("0.00") +
                " x " + raw.z.ToString("0.00") + " m, scale " + scale.ToString("0.00") + ", hull " +
                (maxScaled.x - minScaled.x).ToString("0.00") + " x " + (maxScaled.y - minScaled.y).ToString("0.00") +
                " x " + (maxScaled.z - minScaled.z).ToString("0.00") + " m, " + vertices + " vertices.");

            StashTemplate(model, true);
            EnsureAttacher(prefab, true);
            return true;
        }

        /// <summary>
        /// Creates the holder on first use, then deactivates the model under it and records it as
        /// the dock or ship template.
        /// </summary>
        private static void StashTemplate(GameObject model, bool ship)
        {
            if (m_holder == null)
            {
                m_holder = new GameObject("TradeWindModelHolder");
                m_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(m_holder);
            }
            model.SetActive(false);
            model.transform.SetParent(m_holder.transform, false);
            if (ship) ShipTemplate = model; else DockTemplate = model;
        }

        /// <summary>
        /// Reuses an existing attacher, so the Ship flag reflects the latest Apply call on this
        /// prefab.
        /// </summary>
        private static void EnsureAttacher(GameObject prefab, bool ship)
        {
            var attacher = prefab.GetComponent<TradeWindModelAttacher>();
            if (attacher == null) attacher = prefab.AddComponent<TradeWindModelAttacher>();
            attacher.Ship = ship;
        }

        /// <summary>
        /// Loads each icon once from an embedded PNG and falls back to a 16 x 16 solid sprite when
        /// loading yields null.
        /// </summary>
        public static Sprite PieceIcon(bool dock)
        {
            if (dock)
            {
                if (DockIcon == null)
                {
                    DockIcon = EmbeddedIcon("TradeWind.dock_icon.png") ?? SolidIcon(new Color(0.62f, 0.45f, 0.22f, 1f));
                }
                return DockIcon;
            }
            if (ShipIcon == null)
            {
                ShipIcon = EmbeddedIcon("TradeWind.ship_icon.png") ?? SolidIcon(new Color(0.35f, 0.48f, 0.62f, 1f));
            }
            return ShipIcon;
        }

        private static Sprite EmbeddedIcon(string resource)
        {
            try
            {
                using (var stream = typeof(TradeWindAppearance).Assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        Jotunn.Logger.LogWarning("Trade Wind: icon resource '" + resource + "' is missing.");
                        return null;
                    }
                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends.
                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    // LoadImage replaces the 2 x 2 placeholder with the decoded size; a failed
                    // decode returns null so the caller uses the solid icon.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!texture.LoadImage(bytes)) return null;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Trade Wind: could not load icon '" + resource + "': " + e.Message);
                return null;
            }
        }

        private static Sprite SolidIcon(Color color)
        {
            var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            var pixels = new Color[16 * 16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            texture.SetPixels(pixels);
            texture.Apply();
            // 16 pixels per unit makes the 16-pixel sprite one unit wide.
            return Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f);
        }

        /// <summary>
        /// Transforms all eight corners of each mesh's local bounding box into space and keeps
        /// their min and max, giving a box that encloses rotated parts. Meshes under about 1 mm in
        /// size are skipped; returns false when none remain, leaving min and max infinite.
        /// </summary>
        private static bool TryLocalBounds(Transform model, Transform space, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            bool found = false;
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null) continue;
                var bounds = filter.sharedMesh.bounds;
                if (bounds.size.sqrMagnitude < 0.000001f) continue;
                var c = bounds.center;
                var e = bounds.extents;
                for (int x = -1; x <= 1; x += 2)
                {
                    for (int y = -1; y <= 1; y += 2)
                    {
                        for (int z = -1; z <= 1; z += 2)
                        {
                            var local = filter.transform.TransformPoint(c + new Vector3(e.x * x, e.y * y, e.z * z));
                            var inSpace = space.InverseTransformPoint(local);
                            min = Vector3.Min(min, inSpace);
                            max = Vector3.Max(max, inSpace);
                            found = true;
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Reads the Player prefab's non-public m_interactMask by reflection and returns the first
        /// named layer that exists and is in that mask. Without a mask it returns the first
        /// existing layer, and 0 when nothing matches.
        /// </summary>
        private static int InteractLayer()
        {
            int mask = 0;
            bool haveMask = false;
            if (ZNetScene.instance != null)
            {
                var playerPrefab = ZNetScene.instance.GetPrefab("Player");
                var player = playerPrefab != null ? playerPrefab.GetComponent<Player>() : null;
                if (player != null)
                {
                    var field = typeof(Player).GetField("m_interactMask",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                    if (field != null && field.GetValue(player) is LayerMask value)
                    {
                        mask = value.value;
                        haveMask = true;
                    }
                }
            }
            string[] names = { "piece", "item", "Default", "piece_nonsolid", "static_solid" };
            for (int i = 0; i < names.Length; i++)
            {
                int layer = LayerMask.NameToLayer(names[i]);
                if (layer < 0) continue;
                // Bit test: a layer of 8 qualifies when bit 1 << 8 is set in the mask.
                if (!haveMask || (mask & (1 << layer)) != 0) return layer;
            }
            return 0;
        }

        private static void SetLayerRecursive(GameObject root, int layer)
        {
            if (root == null) return;
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }
    }

    /// <summary>
    /// Keeps only the renderers of an attached TradeWindModel or TradeWindShipModel child enabled,
    /// hiding everything else on the object. It runs on enable and once more in the first
    /// LateUpdate, which also catches renderers switched on in between.
    /// </summary>
    public class TradeWindHideSource : MonoBehaviour
    {
        private bool m_hidden;

        private void OnEnable()
        {
            Hide();
        }

        private void LateUpdate()
        {
            if (m_hidden) return;
            Hide();
            m_hidden = true;
        }

        private void Hide()
        {
            // Looks for the dock model first, then the ship model; when neither is attached, every
            // renderer is hidden.
            var model = transform.Find("TradeWindModel");
            if (model == null) model = transform.Find("TradeWindShipModel");
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (model != null && (r.transform == model || r.transform.IsChildOf(model))) { r.enabled = true; continue; }
                r.enabled = false;
            }
        }
    }

    /// <summary>
    /// Checks every frame until a template copy is attached once, then stops. Objects outside a
    /// valid scene are ignored.
    /// </summary>
    public class TradeWindModelAttacher : MonoBehaviour
    {
        public bool Ship;
        private bool m_done;

        private void Update()
        {
            if (m_done || !gameObject.scene.IsValid()) return;
            if (!ShouldShow()) return;
            // m_done is set only when Attach succeeds, so attaching is retried until the template
            // exists.
            if (Attach(gameObject, Ship)) m_done = true;
        }

        /// <summary>
        /// Adds a template copy under the host when none with the expected name exists, gives it
        /// the host's layer, and enables only renderers inside that copy. Returns false when the
        /// host or template is missing.
        /// </summary>
        public static bool Attach(GameObject host, bool ship)
        {
            var template = ship ? TradeWindAppearance.ShipTemplate : TradeWindAppearance.DockTemplate;
            if (host == null || template == null) return false;
            string name = ship ? "TradeWindShipModel" : "TradeWindModel";

            var existing = host.transform.Find(name);
            if (existing == null)
            {
                var copy = UnityEngine.Object.Instantiate(template);
                copy.name = name;
                copy.transform.SetParent(host.transform, false);
                copy.SetActive(true);
                existing = copy.transform;
                Jotunn.Logger.LogInfo("Trade Wind: showing " + name + (Player.IsPlacementGhost(host) ? " on the placement ghost." : "."));
            }

            int layer = host.layer;
            foreach (var t in existing.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            foreach (var r in host.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null) r.enabled = (r.transform == existing || r.transform.IsChildOf(existing));
            }
            return true;
        }

        /// <summary>
        /// Placement ghosts always show; other objects need the local player, a ZNetView with a ZDO
        /// and a distance under 220 m.
        /// </summary>
        private bool ShouldShow()
        {
            var player = Player.m_localPlayer;
            if (player == null) return false;
            if (Player.IsPlacementGhost(gameObject)) return true;
            var view = GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null) return false;
            return Vector3.Distance(transform.position, player.transform.position) < 220f;
        }
    }
}
