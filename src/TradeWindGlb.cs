/*
 * Reads a binary glTF file from disk and builds a Unity GameObject hierarchy from it. Load reads
 * the bytes, ParseGLB splits out the JSON and binary chunks, and ParseGLTF deserializes the JSON
 * into the nested model classes. ParseGLTF then turns each mesh primitive into a child object with
 * its own Mesh, MeshFilter and MeshRenderer, pulling vertex data from the binary chunk with Z
 * mirrored and winding flipped, and collapsing primitives over 60000 vertices with Simplify.
 * Materials borrow the shader of a creature material, either the one passed in or one found on a
 * few creature prefabs. Materials built before such a shader is available go into a shared pending
 * list, so the caller must keep calling RepairMaterials for them to be fixed up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using Logger = Jotunn.Logger;

namespace TradeWind
{
    // Minimal GLB (glTF binary) loader for Valheim modding.
    // Handles the common case: buffers + bufferViews + accessors + meshes + materials + images.
    public static class TradeWindGlb
    {
        /// <summary>
        /// Materials still waiting for a usable creature shader, each with the albedo to apply once
        /// one is found. CreateMaterial and CreateFallbackMaterial fill it and RepairMaterials
        /// drains it; being static, it is shared by every model loaded.
        /// </summary>
        private static readonly List<PendingMaterial> s_pending = new List<PendingMaterial>();
        /// <summary>
        /// Time.time before which RepairMaterials returns at once; each pass that gets past the
        /// pending-count check pushes it one second ahead.
        /// </summary>
        private static float s_nextRepair;

        /// <summary>
        /// Returns the model's root GameObject, or null when the path is empty, the file is missing
        /// or unreadable, or parsing fails; every failure is logged rather than thrown.
        /// sourceMaterial is only used for its shader, and only if that shader counts as a creature
        /// shader.
        /// </summary>
        public static GameObject Load(string glbPath, Material sourceMaterial)
        {
            if (string.IsNullOrEmpty(glbPath) || !File.Exists(glbPath))
            {
                Logger.LogWarning($"Trade Wind: model file not found: {glbPath}");
                return null;
            }

            Logger.LogInfo($"Trade Wind: loading model: {glbPath}");

            byte[] data;
            try
            {
                // The whole file is read into memory at once, and the chunk parser indexes into
                // this single array.
                data = File.ReadAllBytes(glbPath);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Trade Wind: could not read model file: {ex.Message}");
                return null;
            }

            return ParseGLB(data, sourceMaterial, glbPath);
        }

        private static GameObject ParseGLB(byte[] data, Material sourceMaterial, string path)
        {
            // 20 bytes is the 12-byte file header plus one 8-byte chunk header, the least that can
            // hold any chunk.
            if (data == null || data.Length < 20) return null;

            // glTF binary header
            uint magic   = BitConverter.ToUInt32(data, 0);
            // The version word is only logged, never checked, and the header's total-length word
            // at offset 8 is not read; the chunk loop uses the real array length instead.
            uint version = BitConverter.ToUInt32(data, 4);
            // The first four bytes must match the GLB magic number of the glTF binary format;
            // anything else is rejected before any chunk is parsed.
            if (magic != 0x46546C67)
            {
                Logger.LogWarning($"Trade Wind: '{path}' is not a GLB file (bad magic).");
                return null;
            }
            Logger.LogInfo($"Trade Wind: GLB version {version}, total length {data.Length}");

            // Walk the chunks: 4-byte length, 4-byte type, then payload (4-byte aligned).
            int p = 12;
            // If a chunk type appears more than once the later one replaces the earlier; chunk
            // types other than these two are stepped over.
            string json = null;
            byte[] bin = null;

            // Scanning starts at 12, just past the file header, and continues while a full 8-byte
            // chunk header still fits.
            while (p + 8 <= data.Length)
            {
                uint clen = BitConverter.ToUInt32(data, p);
                uint ctype = BitConverter.ToUInt32(data, p + 4);
                p += 8;
                // A chunk whose declared length runs past the end of the data stops the scan; any
                // JSON and BIN found before it are still used.
                if ((int)clen > data.Length - p) break;

                if (ctype == 0x4E4F534A)             // "JSON"
                    json = System.Text.Encoding.UTF8.GetString(data, p, (int)clen);
                else if (ctype == 0x004E4942)        // "BIN\0"
                {
                    bin = new byte[clen];
                    Buffer.BlockCopy(data, p, bin, 0, (int)clen);
                }

                p += (int)clen;
                // Rounds up to a multiple of four, e.g. p = 101 becomes 104, while 104 stays 104.
                p = (p + 3) & ~3;   // chunks are 4-byte aligned
            }

            // A file with JSON but no BIN chunk still goes on, with bin left null.
            if (string.IsNullOrEmpty(json))
            {
                Logger.LogWarning("Trade Wind: no JSON chunk found in GLB.");
                return null;
            }

            return ParseGLTF(json, bin, sourceMaterial);
        }

        /// <summary>
        /// Builds the hierarchy in four passes: mesh objects with one child per primitive, node
        /// objects with transforms and parent links, attachment of scene roots under the root
        /// object, and a count of renderers and bounds for the log. Any exception inside is logged
        /// and the partly built root destroyed, so callers get either a complete object or null.
        /// </summary>
        private static GameObject ParseGLTF(string json, byte[] binData, Material sourceMaterial)
        {
            // Created before the try block so the catch block can destroy it.
            GameObject root = new GameObject("TradeWindModel");

            try
            {
                GLTFRoot gltf = JsonConvert.DeserializeObject<GLTFRoot>(json);
                if (gltf == null)
                {
                    Logger.LogWarning("Trade Wind: failed to parse GLTF JSON.");
                    UnityEngine.Object.Destroy(root);
                    return null;
                }

                Logger.LogInfo($"Trade Wind: GLTF {gltf.meshes?.Length ?? 0} meshes, " +
                               $"{gltf.nodes?.Length ?? 0} nodes, " +
                               $"{gltf.materials?.Length ?? 0} materials.");

                // Missing top-level arrays become empty arrays so every index check below can
                // compare against Length without null tests.
                GLTFBufferView[] bufferViews = gltf.bufferViews ?? new GLTFBufferView[0];
                GLTFAccessor[] accessors     = gltf.accessors ?? new GLTFAccessor[0];
                GLTFMesh[] meshes            = gltf.meshes ?? new GLTFMesh[0];
                GLTFMaterial[] materials     = gltf.materials ?? new GLTFMaterial[0];
                GLTFNode[] nodes             = gltf.nodes ?? new GLTFNode[0];
                GLTFTexture[] textures       = gltf.textures ?? new GLTFTexture[0];
                GLTFImage[] images           = gltf.images ?? new GLTFImage[0];

                Dictionary<int, Texture2D> texCache = new Dictionary<int, Texture2D>();
                // Decodes an image from its buffer view in the BIN chunk on first request and
                // caches it by image index, so an image used by several materials is decoded once.
                // Returns null for an out-of-range index, a view outside the BIN data, or bytes
                // that Texture2D.LoadImage cannot decode; failed decodes are not cached and are
                // tried again on the next request.
                Func<int, Texture2D> getTexture = (int imageIndex) =>
                {
                    if (imageIndex < 0 || imageIndex >= images.Length) return null;
                    if (texCache.TryGetValue(imageIndex, out Texture2D cached)) return cached;

                    GLTFImage img = images[imageIndex];
                    if (img.bufferView < 0 || img.bufferView >= bufferViews.Length) return null;

                    GLTFBufferView bv = bufferViews[img.bufferView];
                    if (bv.byteOffset + bv.byteLength > binData.Length) return null;

                    byte[] imgData = new byte[bv.byteLength];
                    Buffer.BlockCopy(binData, bv.byteOffset, imgData, 0, bv.byteLength);

                    // The 2x2 size is only a placeholder: LoadImage replaces the size and contents
                    // with those of the decoded image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!tex.LoadImage(imgData))
                    {
                        UnityEngine.Object.Destroy(tex);
                        return null;
                    }
                    tex.name = !string.IsNullOrEmpty(img.name) ? img.name : "img_" + imageIndex;
                    texCache[imageIndex] = tex;
                    return tex;
                };

                // Which mesh names are referenced by nodes?
                Dictionary<int, GameObject> meshGOs = new Dictionary<int, GameObject>();
                // Maps a mesh index to the name of the first node that uses it; later nodes
                // pointing at the same mesh do not change the name.
                Dictionary<int, string> nodeNames = new Dictionary<int, string>();
                if (nodes != null)
                {
                    for (int i = 0; i < nodes.Length; i++)
                    {
                        GLTFNode node = nodes[i];
                        if (node != null && node.mesh >= 0 && !nodeNames.ContainsKey(node.mesh))
                            nodeNames[node.mesh] = node.name;
                    }
                }

                // Build one GameObject per mesh (with a child per primitive).
                for (int i = 0; i < meshes.Length; i++)
                {
                    // Meshes with no primitives get no GameObject and no entry in meshGOs, so
                    // nodes pointing at them carry no geometry.
                    GLTFMesh mesh = meshes[i];
                    if (mesh == null || mesh.primitives == null || mesh.primitives.Length == 0) continue;

                    // Naming falls back from the first referencing node's name, to the mesh's own
                    // name, to Mesh_ plus the index, e.g. Mesh_3.
                    string meshName = nodeNames.TryGetValue(i, out string nn) && !string.IsNullOrEmpty(nn)
                                          ? nn
                                          : (!string.IsNullOrEmpty(mesh.name) ? mesh.name : "Mesh_" + i);

                    GameObject meshGO = new GameObject(meshName);
                    meshGO.transform.SetParent(root.transform, false);

                    for (int pi = 0; pi < mesh.primitives.Length; pi++)
                    {
                        GLTFPrimitive prim = mesh.primitives[pi];
                        if (prim == null) continue;

                        GameObject primGO = new GameObject(meshName + "_p" + pi);
                        primGO.transform.SetParent(meshGO.transform, false);

                        MeshFilter mf = primGO.AddComponent<MeshFilter>();
                        MeshRenderer mrend = primGO.AddComponent<MeshRenderer>();

                        Mesh unityMesh = new Mesh();
                        // 32-bit indices let one primitive address more than 65535 vertices, which
                        // the 16-bit default would not allow.
                        unityMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        unityMesh.name = (mesh.name ?? "Mesh_" + i) + "_" + pi;

                        Vector3[] v = null, n = null;
                        Vector2[] uv = null;
                        int[] ind = null;

                        // Positions and normals are read with Z mirrored; triangle winding is
                        // flipped to compensate.
                        if (prim.attributes != null && prim.attributes.POSITION >= 0 && prim.attributes.POSITION < accessors.Length)
                            v = ReadVec3Accessor(accessors[prim.attributes.POSITION], bufferViews, binData);

                        // Normals go through the same Z mirror as positions, so they stay
                        // consistent with the mirrored geometry.
                        if (prim.attributes != null && prim.attributes.NORMAL >= 0 && prim.attributes.NORMAL < accessors.Length)
                            n = ReadVec3Accessor(accessors[prim.attributes.NORMAL], bufferViews, binData);

                        if (prim.attributes != null && prim.attributes.TEXCOORD_0 >= 0 && prim.attributes.TEXCOORD_0 < accessors.Length)
                            uv = ReadVec2Accessor(accessors[prim.attributes.TEXCOORD_0], bufferViews, binData);

                        if (prim.indices >= 0 && prim.indices < accessors.Length)
                        {
                            ind = ReadIndicesAccessor(accessors[prim.indices], bufferViews, binData);
                            if (ind != null)
                                for (int q = 0; q + 2 < ind.Length; q += 3)
                                {
                                    // Swapping the first two indices of each triangle reverses its
                                    // winding, e.g. (0, 1, 2) becomes (1, 0, 2); mirroring one
                                    // axis reverses handedness, so without the swap faces would
                                    // point inward. A trailing group of fewer than three indices
                                    // is left as is.
                                    int t = ind[q]; ind[q] = ind[q + 1]; ind[q + 1] = t;
                                }
                        }

                        // Very dense meshes are collapsed onto a vertex grid to keep them renderable.
                        if (v != null && v.Length > 60000)
                        {
                            // Same 60000-vertex budget that Simplify aims for; the counts before
                            // and after are only logged.
                            int originalVertices = v.Length;
                            int originalTriangles = ind != null ? ind.Length / 3 : 0;
                            // Simplify may replace all four arrays with an unindexed mesh of three
                            // vertices per triangle; it leaves them unchanged when there are no
                            // usable indices or all vertices sit at one point.
                            Simplify(ref v, ref n, ref uv, ref ind);
                            Logger.LogInfo($"Trade Wind: simplified mesh {originalVertices} vertices / {originalTriangles} triangles -> " +
                                           $"{v.Length} vertices / {(ind != null ? ind.Length / 3 : 0)} triangles.");
                        }

                        // Vertices must be set before triangles, because Unity rejects triangle
                        // indices beyond the current vertex count.
                        if (v != null) unityMesh.vertices = v;
                        // UVs and normals are only applied when their count matches the vertex
                        // count, which Unity requires; otherwise the mesh goes without UVs or gets
                        // computed normals.
                        if (uv != null && uv.Length == unityMesh.vertexCount) unityMesh.uv = uv;
                        if (ind != null && ind.Length >= 3) unityMesh.triangles = ind;
                        if (n != null && n.Length == unityMesh.vertexCount) unityMesh.normals = n;
                        else if (unityMesh.vertexCount > 0) unityMesh.RecalculateNormals();

                        // Give every vertex a white colour.
                        int vertexCount = unityMesh.vertexCount;
                        // A primitive with no positions keeps an empty mesh and no colour array.
                        if (vertexCount > 0)
                        {
                            Color[] colors = new Color[vertexCount];
                            for (int ci = 0; ci < vertexCount; ci++)
                                colors[ci] = Color.white;
                            unityMesh.colors = colors;
                        }

                        // Bounds are recomputed after all data is set, so the renderer bounds
                        // measured later reflect the final vertices.
                        unityMesh.RecalculateBounds();

                        mf.mesh = unityMesh;

                        // Only the base-colour texture of a glTF material reaches the Unity
                        // material; its factors and normal texture are parsed but not used here.
                        if (prim.material >= 0 && prim.material < materials.Length)
                        {
                            GLTFMaterial mat = materials[prim.material];
                            Texture2D baseTex = null;
                            if (mat.pbrMetallicRoughness != null && mat.pbrMetallicRoughness.baseColorTexture != null)
                            {
                                int ti = mat.pbrMetallicRoughness.baseColorTexture.index;
                                if (ti >= 0 && ti < textures.Length)
                                    baseTex = getTexture(textures[ti].source);
                            }
                            mrend.sharedMaterials = CreateMaterial(mat, sourceMaterial, baseTex);
                        }
                        else
                        {
                            // A primitive with no valid material index gets a new untextured
                            // fallback material each time.
                            mrend.sharedMaterial = CreateFallbackMaterial(sourceMaterial);
                        }
                    }

                    meshGOs[i] = meshGO;
                }

                // Apply node transforms & parenting
                if (nodes.Length > 0)
                {
                    // Every node gets an object first, so the second loop can parent children that
                    // appear later in the array.
                    GameObject[] nodeGOs = new GameObject[nodes.Length];
                    for (int i = 0; i < nodes.Length; i++)
                    {
                        nodeGOs[i] = new GameObject(string.IsNullOrEmpty(nodes[i].name) ? "Node_" + i : nodes[i].name);
                    }

                    for (int i = 0; i < nodes.Length; i++)
                    {
                        GLTFNode node = nodes[i];
                        GameObject go = nodeGOs[i];

                        // Translation has its Z negated to match the mirrored vertex data; scale
                        // is copied unchanged.
                        if (node.translation != null && node.translation.Length == 3)
                            go.transform.localPosition = new Vector3(node.translation[0], node.translation[1], -node.translation[2]);
                        // Negating z and w gives the same rotation as negating x and y, which is
                        // the quaternion expressed in the Z-mirrored space.
                        if (node.rotation != null && node.rotation.Length == 4)
                            go.transform.localRotation = new Quaternion(node.rotation[0], node.rotation[1], -node.rotation[2], -node.rotation[3]);
                        if (node.scale != null && node.scale.Length == 3)
                            go.transform.localScale = new Vector3(node.scale[0], node.scale[1], node.scale[2]);

                        // The mesh object keeps its identity local transform and takes on the
                        // node's transform by being parented under it.
                        if (node.mesh >= 0 && node.mesh < meshes.Length && meshGOs.TryGetValue(node.mesh, out GameObject meshGO))
                            meshGO.transform.SetParent(go.transform, false);

                        if (node.children != null)
                            for (int c = 0; c < node.children.Length; c++)
                            {
                                int ci = node.children[c];
                                // Child indices outside the node array are ignored.
                                if (ci >= 0 && ci < nodeGOs.Length)
                                    nodeGOs[ci].transform.SetParent(go.transform, false);
                            }
                    }

                    // Scenes are tried in order and scanning stops after the first scene that
                    // places at least one valid root node under root; later scenes are not
                    // attached.
                    bool parented = false;
                    if (gltf.scenes != null)
                    {
                        for (int s = 0; s < gltf.scenes.Length && !parented; s++)
                        {
                            GLTFScene scene = gltf.scenes[s];
                            if (scene?.nodes == null) continue;
                            for (int ni = 0; ni < scene.nodes.Length; ni++)
                            {
                                int ri = scene.nodes[ni];
                                if (ri >= 0 && ri < nodeGOs.Length)
                                {
                                    nodeGOs[ri].transform.SetParent(root.transform, false);
                                    parented = true;
                                }
                            }
                        }
                    }
                    // With no usable scene, every node that ended up with no parent becomes a
                    // child of root.
                    if (!parented)
                    {
                        for (int i = 0; i < nodeGOs.Length; i++)
                            if (nodeGOs[i].transform.parent == null)
                                nodeGOs[i].transform.SetParent(root.transform, false);
                    }
                }
                else
                {
                    // Without nodes the mesh objects are placed straight under root.
                    foreach (GameObject go in meshGOs.Values)
                        go.transform.SetParent(root.transform, false);
                }

                // Count primitives and measure the overall bounds.
                int primitiveCount = 0;
                // Counts material slots across all mesh renderers, inactive ones included; with
                // one material per primitive this equals the primitive count.
                MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                    primitiveCount += renderers[r].sharedMaterials?.Length ?? 0;

                Bounds bounds = default;
                bool hasBounds = false;
                Renderer[] allRenderers = root.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < allRenderers.Length; r++)
                {
                    Bounds rendererBounds = allRenderers[r].bounds;
                    // Renderers whose world bounds have a size vector shorter than 0.01 are left
                    // out, so empty primitives do not stretch the box.
                    if (rendererBounds.size.sqrMagnitude < 0.0001f) continue;
                    if (!hasBounds)
                    {
                        bounds = rendererBounds;
                        hasBounds = true;
                    }
                    else
                    {
                        bounds.Encapsulate(rendererBounds);
                    }
                }

                Logger.LogInfo($"Trade Wind: model ready - {renderers.Length} renderers, {primitiveCount} primitives, bounds " +
                               (hasBounds ? $"{bounds.size.x:0.##} x {bounds.size.y:0.##} x {bounds.size.z:0.##}" : "none"));

                return root;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Trade Wind: error parsing GLTF: {ex}");
                UnityEngine.Object.Destroy(root);
                return null;
            }
        }

        /// <summary>
        /// Reads count three-float elements from the BIN data, starting at the view offset plus the
        /// accessor offset and stepping by the view's stride, or by 12 bytes when the view is
        /// tightly packed. Only float components are read; componentType and type are not checked.
        /// An element that would run past the end of the data stays at zero, so the array always
        /// has count entries.
        /// </summary>
        private static Vector3[] ReadVec3Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            // Returns null for a missing accessor, a bad buffer-view index, or a zero or negative
            // count.
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length || accessor.count <= 0)
                return null;

            GLTFBufferView bv = bufferViews[accessor.bufferView];
            int offset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            int stride = bv.byteStride > 0 ? bv.byteStride : 12;

            Vector3[] result = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // Example: view offset 0, accessor offset 24 and stride 12 put element 2 at byte
                // 48.
                int pos = offset + i * stride;
                if (pos + 12 <= binData.Length)
                    // Mirror Z.
                    result[i] = new Vector3(
                        BitConverter.ToSingle(binData, pos),
                        BitConverter.ToSingle(binData, pos + 4),
                        -BitConverter.ToSingle(binData, pos + 8));
            }
            return result;
        }

        /// <summary>
        /// Same layout rules as ReadVec3Accessor, with an 8-byte default stride for two floats.
        /// </summary>
        private static Vector2[] ReadVec2Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length || accessor.count <= 0)
                return null;

            GLTFBufferView bv = bufferViews[accessor.bufferView];
            int offset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            int stride = bv.byteStride > 0 ? bv.byteStride : 8;

            Vector2[] result = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                int pos = offset + i * stride;
                // V is stored as 1 minus its value, flipping texture coordinates vertically, e.g.
                // 0.25 becomes 0.75.
                if (pos + 8 <= binData.Length)
                    result[i] = new Vector2(
                        BitConverter.ToSingle(binData, pos),
                        1f - BitConverter.ToSingle(binData, pos + 4));
            }
            return result;
        }

        /// <summary>
        /// Widens 32-, 16- or 8-bit unsigned indices into an int array of count entries, each width
        /// with its own default stride. Any other component type leaves the array all zeros, and
        /// entries past the end of the data also stay zero.
        /// </summary>
        private static int[] ReadIndicesAccessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
        {
            if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length || accessor.count <= 0)
                return null;

            GLTFBufferView bv = bufferViews[accessor.bufferView];
            int offset = bv.byteOffset + accessor.byteOffset;
            int count = accessor.count;
            int[] result = new int[count];

            if (accessor.componentType == 5125) // UNSIGNED_INT
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 4;
                for (int i = 0; i < count; i++)
                {
                    int pos = offset + i * stride;
                    if (pos + 4 <= binData.Length)
                        result[i] = BitConverter.ToInt32(binData, pos);
                }
            }
            else if (accessor.componentType == 5123) // UNSIGNED_SHORT
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 2;
                for (int i = 0; i < count; i++)
                {
                    int pos = offset + i * stride;
                    if (pos + 2 <= binData.Length)
                        result[i] = BitConverter.ToUInt16(binData, pos);
                }
            }
            else if (accessor.componentType == 5121) // UNSIGNED_BYTE
            {
                int stride = bv.byteStride > 0 ? bv.byteStride : 1;
                for (int i = 0; i < count; i++)
                {
                    int pos = offset + i * stride;
                    if (pos < binData.Length)
                        result[i] = binData[pos];
                }
            }

            return result;
        }

        /// <summary>
        /// Collapses a mesh by snapping its vertices to a uniform grid over the bounding box: all
        /// vertices in one cell merge into the first vertex found there. Triangles that fold into
        /// fewer than three cells or repeat a cell triple are dropped, and the rest are written out
        /// unindexed, three vertices each with a flat face normal. On success all four arrays are
        /// replaced; on an early return they are untouched.
        /// </summary>
        private static void Simplify(ref Vector3[] vertices, ref Vector3[] normals, ref Vector2[] uvs, ref int[] indices)
        {
            if (vertices == null || vertices.Length == 0 || indices == null || indices.Length < 3) return;

            Vector3 minBounds = vertices[0];
            Vector3 maxBounds = vertices[0];
            for (int i = 1; i < vertices.Length; i++)
            {
                minBounds = Vector3.Min(minBounds, vertices[i]);
                maxBounds = Vector3.Max(maxBounds, vertices[i]);
            }

            // The grid is cubic and sized by the largest extent, so cells have the same width on
            // every axis; a mesh whose vertices all share one point is left alone.
            float size = Mathf.Max(maxBounds.x - minBounds.x, Mathf.Max(maxBounds.y - minBounds.y, maxBounds.z - minBounds.z));
            if (size < 0.0001f) return;

            // UVs and normals are only used when they line up one-to-one with the vertices.
            bool hasUv = uvs != null && uvs.Length == vertices.Length;
            bool hasNormals = normals != null && normals.Length == vertices.Length;

            // Cluster vertices on a grid, coarsening it until the result fits the vertex budget.
            float gridCells = 48f;
            Vector3[] simplifiedVertices = null;
            Vector3[] simplifiedNormals = null;
            Vector2[] simplifiedUvs = null;
            int[] simplifiedIndices = null;

            // Up to five tries, each 0.65 times as fine as the last: 48, 31.2, 20.28, about 13.18
            // and about 8.57 cells across the largest side. If even the coarsest result is over
            // budget it is still used, as long as it has a triangle.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                // Example: a largest extent of 9.6 with 48 cells gives cells 0.2 wide, so a vertex
                // 1.0 above the minimum x falls in column 5.
                float cellSize = size / gridCells;
                if (cellSize < 0.00001f) break;

                Dictionary<long, int> remap = new Dictionary<long, int>(4096);
                List<Vector3> cellPositions = new List<Vector3>(4096);
                List<int> oldIndexToCell = new List<int>(vertices.Length);

                for (int oldIndex = 0; oldIndex < vertices.Length; oldIndex++)
                {
                    Vector3 p = vertices[oldIndex];
                    int gx = Mathf.Max(0, (int)((p.x - minBounds.x) / cellSize));
                    int gy = Mathf.Max(0, (int)((p.y - minBounds.y) / cellSize));
                    int gz = Mathf.Max(0, (int)((p.z - minBounds.z) / cellSize));
                    // Each cell coordinate gets 21 bits of a 64-bit key; with at most 49 cells per
                    // axis the three fields never overlap.
                    long key = ((long)gx << 42) | ((long)gy << 21) | (uint)gz;

                    // The first vertex seen in a cell becomes that cell's position; later vertices
                    // in the cell only map to it.
                    if (!remap.TryGetValue(key, out int cellIndex))
                    {
                        cellIndex = cellPositions.Count;
                        remap.Add(key, cellIndex);
                        cellPositions.Add(p);
                    }
                    oldIndexToCell.Add(cellIndex);
                }

                HashSet<long> seenTriangles = new HashSet<long>();
                List<Vector3> triangleVertices = new List<Vector3>(16384);
                List<Vector3> triangleNormals = new List<Vector3>(16384);
                List<Vector2> triangleUvs = hasUv ? new List<Vector2>(16384) : null;

                for (int tri = 0; tri + 2 < indices.Length; tri += 3)
                {
                    int oldA = indices[tri];
                    int oldB = indices[tri + 1];
                    int oldC = indices[tri + 2];
                    // Triangles indexing past the vertex array are skipped; the unsigned casts
                    // also catch negative indices.
                    if ((uint)oldA >= (uint)oldIndexToCell.Count || (uint)oldB >= (uint)oldIndexToCell.Count || (uint)oldC >= (uint)oldIndexToCell.Count)
                        continue;

                    int a = oldIndexToCell[oldA];
                    int b = oldIndexToCell[oldB];
                    int c = oldIndexToCell[oldC];
                    // A triangle with two corners in the same cell has collapsed to a line or a
                    // point.
                    if (a == b || b == c || c == a) continue;

                    // Normalise ordering so rotated duplicates are detected.
                    int min = Mathf.Min(a, Mathf.Min(b, c));
                    // mid falls out of the sum, e.g. cells 7, 3, 5 give min 3, max 7 and mid 15 -
                    // 3 - 7 = 5. Any ordering of the same three cells, in either winding, yields
                    // the same key, so only the first such triangle is kept.
                    int max = Mathf.Max(a, Mathf.Max(b, c));
                    int mid = a + b + c - min - max;
                    long triangleKey = ((long)min << 42) | ((long)mid << 21) | (uint)max;
                    if (!seenTriangles.Add(triangleKey)) continue;

                    Vector3 va = cellPositions[a];
                    Vector3 vb = cellPositions[b];
                    Vector3 vc = cellPositions[c];
                    Vector3 faceNormal = Vector3.Cross(vb - va, vc - va);
                    // Drops triangles whose snapped corners lie almost in a line, which would give
                    // no usable face normal.
                    if (faceNormal.sqrMagnitude < 0.0000000000001f) continue;

                    // The reference direction is the sum of the three original normals or, without
                    // normals, the cross product of the original unsnapped triangle.
                    Vector3 sourceNormal = hasNormals ? normals[oldA] + normals[oldB] + normals[oldC] :
                                                       Vector3.Cross(vertices[oldB] - vertices[oldA], vertices[oldC] - vertices[oldA]);
                    Vector2 uvA = hasUv ? uvs[oldA] : Vector2.zero;
                    Vector2 uvB = hasUv ? uvs[oldB] : Vector2.zero;
                    Vector2 uvC = hasUv ? uvs[oldC] : Vector2.zero;

                    // Preserve winding after the grid remap.
                    if (Vector3.Dot(faceNormal, sourceNormal) < 0f)
                    {
                        // When snapping flipped the facing, swapping the second and third corners
                        // together with their UVs restores it, and the face normal is negated to
                        // match.
                        Vector3 swapV = vb; vb = vc; vc = swapV;
                        Vector2 swapUv = uvB; uvB = uvC; uvC = swapUv;
                        faceNormal = -faceNormal;
                    }

                    // The same unit face normal goes to all three output vertices, which gives
                    // flat shading.
                    Vector3 outputNormal = faceNormal.normalized;
                    triangleVertices.Add(va);
                    triangleVertices.Add(vb);
                    triangleVertices.Add(vc);
                    triangleNormals.Add(outputNormal);
                    triangleNormals.Add(outputNormal);
                    triangleNormals.Add(outputNormal);
                    if (triangleUvs != null)
                    {
                        triangleUvs.Add(uvA);
                        triangleUvs.Add(uvB);
                        triangleUvs.Add(uvC);
                    }
                }

                simplifiedVertices = triangleVertices.ToArray();
                simplifiedNormals = triangleNormals.ToArray();
                simplifiedUvs = triangleUvs != null ? triangleUvs.ToArray() : null;
                // Success needs at least one triangle and no more than 60000 vertices, that is at
                // most 20000 triangles.
                if (simplifiedVertices.Length <= 60000 && simplifiedVertices.Length >= 3) break;
                gridCells *= 0.65f;
            }

            // If every triangle was dropped, the original arrays stay as they were.
            if (simplifiedVertices == null || simplifiedVertices.Length < 3) return;

            // The output is unindexed, so the index list is just each vertex in order.
            simplifiedIndices = new int[simplifiedVertices.Length];
            for (int i = 0; i < simplifiedIndices.Length; i++) simplifiedIndices[i] = i;
            vertices = simplifiedVertices;
            normals = simplifiedNormals;
            uvs = simplifiedUvs;
            indices = simplifiedIndices;
        }

        // Materials created before a live creature shader was available are retried,
        // at most once a second, until one can be borrowed.
        internal static void RepairMaterials()
        {
            // Returns at once when nothing is pending or less than a second has passed since the
            // last pass; a pass that finds no creature material still uses up that second.
            if (s_pending.Count == 0 || Time.time < s_nextRepair) return;
            s_nextRepair = Time.time + 1f;

            Material live = FindLiveCreatureMaterial();
            if (live == null) return;

            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = s_pending.Count - 1; i >= 0; i--)
            {
                Material material = s_pending[i].Material;
                // Unity's equality treats destroyed materials as null, so entries for materials
                // destroyed along with their model are dropped here.
                if (material == null)
                {
                    s_pending.RemoveAt(i);
                    continue;
                }

                // An entry stays queued while the applied shader is still not reported ready.
                if (ApplyCreatureAlbedo(material, live, s_pending[i].Albedo))
                    s_pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns a one-element array for sharedMaterials. The shader comes from sourceMaterial
        /// when it is a creature material, otherwise from the first creature material found on the
        /// listed prefabs; without either, a placeholder shader is used and the material is queued
        /// for RepairMaterials.
        /// </summary>
        private static Material[] CreateMaterial(GLTFMaterial mat, Material sourceMaterial, Texture2D baseTexture)
        {
            string name = !string.IsNullOrEmpty(mat.name) ? mat.name : "DockMaterial";
            Material live = IsCreatureMaterial(sourceMaterial) ? sourceMaterial : FindLiveCreatureMaterial();

            Material material;
            if (live != null && live.shader != null)
            {
                material = new Material(live.shader);
                material.name = name;
                // A material whose shader is not reported ready after the albedo is applied is
                // queued, so a later RepairMaterials pass retries it.
                if (!ApplyCreatureAlbedo(material, live, baseTexture))
                    s_pending.Add(new PendingMaterial { Material = material, Albedo = baseTexture });
            }
            else
            {
                // Shader.Find returns null for a shader it cannot find, so the second name serves
                // as the backup.
                material = new Material(Shader.Find("Hidden/InternalErrorShader") ?? Shader.Find("Sprites/Default"));
                material.name = name;
                if (baseTexture != null) material.mainTexture = baseTexture;
                s_pending.Add(new PendingMaterial { Material = material, Albedo = baseTexture });
                Logger.LogInfo($"Trade Wind: material is waiting for a creature shader, albedo {(baseTexture != null ? baseTexture.width + "x" + baseTexture.height : "missing")}.");
            }

            return new[] { material };
        }

        private static bool ApplyCreatureAlbedo(Material material, Material live, Texture albedo)
        {
            // Returns false without changing anything unless live carries a creature shader.
            if (material == null || live == null || live.shader == null || !IsCreatureMaterial(live)) return false;

            string source = live.shader.name;
            material.shader = live.shader;
            // Clearing the keywords keeps any set on the material earlier from carrying over to
            // the new shader.
            material.shaderKeywords = Array.Empty<string>();

            // Only the three colour-adjust values are copied from the live material, and only when
            // both materials expose them.
            CopyFloat(live, material, "_Hue");
            CopyFloat(live, material, "_Saturation");
            CopyFloat(live, material, "_Value");
            material.color = Color.white;
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            // A _Cull value of 0 is Off in Unity's CullMode, so both faces of each triangle draw
            // when the shader exposes that property.
            if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;

            if (albedo != null)
            {
                material.mainTexture = albedo;
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", albedo);
                material.mainTextureScale = Vector2.one;
                material.mainTextureOffset = Vector2.zero;
            }

            string applied = material.shader != null ? material.shader.name : "none";
            // Ready means the shader now on the material is neither an error shader nor a hidden
            // one; whether an albedo was set plays no part.
            bool ready = applied.IndexOf("InternalError", StringComparison.Ordinal) < 0 &&
                         !applied.StartsWith("Hidden/", StringComparison.Ordinal);
            Logger.LogInfo($"Trade Wind: shader '{source}' -> '{applied}', albedo {(albedo != null ? albedo.width + "x" + albedo.height : "missing")}.");
            return ready;
        }

        /// <summary>
        /// Does nothing when either material lacks the property.
        /// </summary>
        private static void CopyFloat(Material from, Material to, string property)
        {
            if (from != null && to != null && from.HasProperty(property) && to.HasProperty(property))
                to.SetFloat(property, from.GetFloat(property));
        }

        /// <summary>
        /// A shader qualifies when its name contains Creature and it is neither the internal error
        /// shader nor a Hidden/ shader.
        /// </summary>
        private static bool IsCreatureMaterial(Material material)
        {
            if (material == null || material.shader == null) return false;
            string shader = material.shader.name;
            return shader.IndexOf("Creature", StringComparison.Ordinal) >= 0 &&
                   shader.IndexOf("InternalError", StringComparison.Ordinal) < 0 &&
                   !shader.StartsWith("Hidden/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Before ZNetScene exists no prefabs can be looked up, so this returns null and callers
        /// fall back to queuing. The prefabs are searched in list order, and the first creature
        /// material on any of their renderers, inactive ones included, is returned as the shared
        /// asset rather than a copy.
        /// </summary>
        private static Material FindLiveCreatureMaterial()
        {
            if (ZNetScene.instance == null) return null;

            string[] creatures = { "Greydwarf", "Boar", "Deer", "Skeleton", "Wolf" };
            for (int c = 0; c < creatures.Length; c++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(creatures[c]);
                if (prefab == null) continue;

                Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    if (renderers[r] == null) continue;
                    Material[] materials = renderers[r].sharedMaterials;
                    if (materials == null) continue;
                    for (int m = 0; m < materials.Length; m++)
                        if (IsCreatureMaterial(materials[m])) return materials[m];
                }
            }

            return null;
        }

        /// <summary>
        /// Same shader choice as CreateMaterial, but with no texture and always named DockMaterial;
        /// each call makes a new material.
        /// </summary>
        private static Material CreateFallbackMaterial(Material sourceMaterial)
        {
            Shader hiddenShader = Shader.Find("Hidden/InternalErrorShader") ?? Shader.Find("Sprites/Default");
            Material live = IsCreatureMaterial(sourceMaterial) ? sourceMaterial : FindLiveCreatureMaterial();

            Material material = (live != null && live.shader != null)
                ? new Material(live.shader) : new Material(hiddenShader);
            material.name = "DockMaterial";

            // Queued when no creature material is available or the applied shader is not ready.
            if (live == null || !ApplyCreatureAlbedo(material, live, null))
                s_pending.Add(new PendingMaterial { Material = material, Albedo = null });

            return material;
        }

        // ------------------------------------------------------------------
        // GLTF JSON model classes
        // ------------------------------------------------------------------

        [Serializable]
        class GLTFRoot
        {
            /// <summary>
            /// Json.NET fills these public fields by name from the glTF JSON; absent arrays stay
            /// null, and ParseGLTF swaps them for empty ones.
            /// </summary>
            public GLTFMesh[]        meshes;
            public GLTFNode[]        nodes;
            public GLTFMaterial[]    materials;
            public GLTFAccessor[]    accessors;
            public GLTFBufferView[]  bufferViews;
            public GLTFImage[]       images;
            public GLTFTexture[]     textures;
            public GLTFScene[]       scenes;
            // "buffers" omitted - single embedded buffer in GLB BIN chunk
        }

        [Serializable]
        class GLTFMesh
        {
            public string         name;
            public GLTFPrimitive[] primitives;
        }

        [Serializable]
        class GLTFPrimitive
        {
            public GLTFAttributes attributes;
            /// <summary>
            /// -1 marks an absent index: Json.NET keeps the initializer value when the JSON has no
            /// such property, and every lookup checks for a non-negative index.
            /// </summary>
            public int            indices   = -1;
            public int            material  = -1;
        }

        [Serializable]
        class GLTFAttributes
        {
            public int POSITION   = -1;
            public int NORMAL     = -1;
            public int TEXCOORD_0 = -1;
        }

        [Serializable]
        class GLTFNode
        {
            public string    name;
            public float[]   translation;
            public float[]   rotation;
            public float[]   scale;
            public int[]     children;
            public int       mesh = -1;
        }

        [Serializable]
        class GLTFMaterial
        {
            public string         name;
            public GLTFPBR        pbrMetallicRoughness;
            public GLTFTextureInfo normalTexture;
        }

        [Serializable]
        class GLTFPBR
        {
            /// <summary>
            /// Parsed but not read anywhere in this file.
            /// </summary>
            public float[]         baseColorFactor;
            public float?          metallicFactor;
            public float?          roughnessFactor;
            public GLTFTextureInfo baseColorTexture;
        }

        [Serializable]
        class GLTFTextureInfo
        {
            public int index = -1;
        }

        [Serializable]
        class GLTFImage
        {
            public string mimeType;
            public string uri;
            /// <summary>
            /// Only images stored in a buffer view are loaded; uri and mimeType are parsed but not
            /// read.
            /// </summary>
            public int    bufferView = -1;
            public string name;
        }

        [Serializable]
        class GLTFTexture
        {
            public int source = -1;
        }

        [Serializable]
        class GLTFAccessor
        {
            /// <summary>
            /// Unlike the other indices this field has no -1 default, so an accessor without a
            /// bufferView reads from view 0.
            /// </summary>
            public int    bufferView;
            public int    byteOffset;
            public int    componentType;
            public int    count;
            public string type;
        }

        [Serializable]
        class GLTFBufferView
        {
            public int buffer;
            public int byteOffset;
            public int byteLength;
            /// <summary>
            /// Zero means tightly packed, and the readers then use the element size as the stride.
            /// </summary>
            public int byteStride;
        }

        [Serializable]
        class GLTFScene
        {
            public int[] nodes;
        }

        /// <summary>
        /// A queued material and the texture to apply once a creature shader is available; Albedo
        /// may be null.
        /// </summary>
        private struct PendingMaterial
        {
            public Material Material;
            public Texture Albedo;
        }
    }
}
