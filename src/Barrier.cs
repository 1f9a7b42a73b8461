/*
 * Builds and animates a curved, tinted shield panel with two layers that share one mesh: a field
 * layer and a scrolling cell layer, both cloned from one shared template material. LoadShared
 * loads the textures, the template and the ripple quad once into static fields, and both Create
 * and Reskin call it first. After Create, the owner calls Tick every frame with whether the shield
 * should be up. Tick advances the open and flash values and ages the ripples, then Apply pushes
 * scale, alpha, tint and renderer visibility. Hit adds a short-lived ripple quad on the curved
 * face and restarts the flash, and Reskin gives an existing renderer the same look and returns an
 * undo action.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrigitteEnforcer
{
    // Brigitte's round barrier: a curved panel using the game's inside
    // shield material, with a scrolling cell layer on top.
    public class Barrier : MonoBehaviour
    {
        /// <summary>
        /// Base colour for every material made here; Apply multiplies it by brightness factors for
        /// the field and cell layers.
        /// </summary>
        public static readonly Color Tint = new Color(0.55f, 0.85f, 1f, 1f);

        /// <summary>
        /// Shared by all barriers and loaded once by LoadShared; OnDestroy leaves these in place.
        /// </summary>
        private static Texture2D fieldTex, maskTex, cellsTex, rippleTex, rampTex;
        private static Mesh rippleMesh;
        private static Material fieldTemplate;

        /// <summary>
        /// Both tune the cell layer, CellsBoost as its _Boost and CellsAlpha as its _AlphaBoost, in
        /// Create and Reskin alike.
        /// </summary>
        const float CellsBoost = 0.45f;
        const float CellsAlpha = 0.45f;
        /// <summary>
        /// Durations in seconds: Tick advances open by dt / DeployTime or dt / RetractTime, so a
        /// full deploy takes 0.18 s and a full retract 0.14 s, while flash and ripples decay over
        /// their own times.
        /// </summary>
        const float DeployTime = 0.18f;
        const float RetractTime = 0.14f;
        const float RippleTime = 0.45f;
        const float FlashTime = 0.3f;

        /// <summary>
        /// Per-instance materials, freed in OnDestroy.
        /// </summary>
        Material field, cells, rippleMat;
        Mesh panel;
        Renderer[] renderers;
        /// <summary>
        /// Each live ripple holds its transform, its own material copy and its age in seconds;
        /// entries are added at the end and never reordered, so index 0 is always the oldest.
        /// </summary>
        readonly List<(Transform t, Material m, float age)> ripples =
            new List<(Transform, Material, float)>();
        /// <summary>
        /// open runs from 0 (retracted) to 1 (fully deployed); flash jumps to 1 on a hit and decays
        /// back to 0.
        /// </summary>
        float open, flash;
        /// <summary>
        /// Panel size kept so Hit can clamp points to the face and put them back on the curve.
        /// </summary>
        float width, height, bulge;

        static void LoadShared()
        {
            // The template doubles as the loaded flag; if its load throws it stays unset, and the
            // next call tries the whole load again.
            if (fieldTemplate)
                return;
            fieldTex = Assets.ReadTexture("barrier.png");
            maskTex = Assets.ReadTexture("barrier_mask.png");
            cellsTex = Assets.ReadTexture("barrier_cells.png", true, TextureWrapMode.Repeat);
            rippleTex = Assets.ReadTexture("barrier_ripple.png");
            rampTex = Assets.ReadTexture("barrier_ramp.png", false, TextureWrapMode.Clamp);
            fieldTemplate = BrigitteEnforcerPlugin.Load<Material>("RoR2/DLC4/Enforcer/matEnfShieldInside.mat");
            rippleMesh = Quad();
        }

        public static Barrier Create(string name, float w, float h, float b)
        {
            // Must run before FxMaterial, which copies fieldTemplate and reads rampTex.
            LoadShared();
            var go = new GameObject(name);
            var barrier = go.AddComponent<Barrier>();
            barrier.width = w; barrier.height = h; barrier.bulge = b;
            var mesh = barrier.panel = Panel(w, h, b);
            barrier.field = FxMaterial("matBrigitteBarrier", fieldTex, 1.2f);
            barrier.cells = FxMaterial("matBrigitteBarrierCells", maskTex, CellsBoost);
            barrier.cells.EnableKeyword("USE_CLOUDS");
            barrier.cells.SetFloat("_CloudsOn", 1);
            barrier.cells.SetTexture("_Cloud1Tex", cellsTex);
            // Tiling grows with panel size so cells keep a fixed size per unit: with w = 3.3 the
            // first cloud texture repeats 3.3 / 0.42 ≈ 7.9 times across.
            barrier.cells.SetTextureScale("_Cloud1Tex", new Vector2(w / 0.42f, h / 0.48f));
            barrier.cells.SetTexture("_Cloud2Tex", cellsTex);
            barrier.cells.SetTextureScale("_Cloud2Tex", new Vector2(w / 0.9f, h / 1f));
            // The same scroll vector is used in Reskin, so both shields animate alike.
            barrier.cells.SetVector("_CutoffScroll", new Vector4(0.06f, 0.11f, -0.04f, 0));
            barrier.cells.SetFloat("_AlphaBoost", CellsAlpha);
            barrier.rippleMat = FxMaterial("matBrigitteBarrierRipple", rippleTex, 2.2f);
            barrier.renderers = new[]
            {
                Layer(go.transform, "Field", mesh, barrier.field),
                Layer(go.transform, "Cells", mesh, barrier.cells),
            };
            // Runs once here with open at 0, so the new barrier starts with its renderers disabled
            // and scaled down until Tick opens it.
            barrier.Apply();
            return barrier;
        }

        /// <summary>
        /// Adds a child that draws the given mesh and material without casting or receiving
        /// shadows; Create calls it twice on one mesh so both layers cover the same surface.
        /// </summary>
        static Renderer Layer(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return mr;
        }

        /// <summary>
        /// Clones the template, switches off its cloud, vertex-offset and cutout features, and
        /// points it at the given texture, the shared ramp and the common tint. Callers only add
        /// what differs, as the cell materials do by turning clouds back on.
        /// </summary>
        static Material FxMaterial(string name, Texture tex, float boost)
        {
            var m = new Material(fieldTemplate) { name = name };
            // Drop the stock keywords for clouds, vertex offset and cutout.
            foreach (var kw in new[] { "USE_CLOUDS", "VERTEXOFFSET", "CUTOUT", "PRINT_CUTOFF" })
                m.DisableKeyword(kw);
            m.SetFloat("_CloudsOn", 0);
            m.SetFloat("_VertexOffsetOn", 0);
            m.SetTexture("_MainTex", tex);
            m.SetTexture("_RemapTex", rampTex);
            m.SetColor("_TintColor", Tint);
            m.SetFloat("_Boost", boost);
            m.SetFloat("_AlphaBoost", 1);
            m.SetFloat("_AlphaBias", 0);
            m.SetFloat("_DistortionStrength", 0);
            m.SetFloat("_FresnelPower", 0);
            m.SetFloat("_Cull", 0);
            // _ExternalAlpha is the deploy fade: 0 hides the shield entirely.
            m.SetFloat("_ExternalAlpha", 1);
            return m;
        }

        /// <summary>
        /// Builds a grid of 25 by 7 vertices (24 by 6 cells, 288 triangles) spanning w by h and
        /// centred on the origin. Depth follows a parabola in x, with z = b in the middle and 0 at
        /// both side edges, and is constant from top to bottom. For w = 3.3 and b = 0.35, a vertex
        /// at x = 0.825 has side = 0.5 and z = 0.35 × 0.75 ≈ 0.26.
        /// </summary>
        static Mesh Panel(float w, float h, float b)
        {
            const int cols = 24, rows = 6;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var tris = new List<int>();
            for (var r = 0; r <= rows; r++)
                for (var c = 0; c <= cols; c++)
                {
                    var u = c / (float)cols;
                    var v = r / (float)rows;
                    var x = (u - 0.5f) * w;
                    var side = 2 * x / w;  // -1 left edge .. +1 right edge
                    verts.Add(new Vector3(x, (v - 0.5f) * h, b * (1 - side * side)));
                    // dz/dx = -2b side / (w/2) = -8b x / w^2; the normal tilts against that slope.
                    normals.Add(new Vector3(8 * b * x / (w * w), 0, 1).normalized);
                    uvs.Add(new Vector2(u, v));
                }
            for (var r = 0; r < rows; r++)
                for (var c = 0; c < cols; c++)
                {
                    // i is the cell's lower-left vertex; each row holds cols + 1 vertices, so i +
                    // cols + 1 is the vertex above it, and the two triangles split the cell along
                    // the diagonal from i + 1 to i + cols + 1.
                    var i = r * (cols + 1) + c;
                    tris.AddRange(new[] { i, i + cols + 1, i + 1, i + 1, i + cols + 1, i + cols + 2 });
                }
            var mesh = new Mesh { name = "BrigitteBarrier" };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Unit quad in the XY plane, facing +Z and centred on the origin; Hit scales each ripple
        /// from it.
        /// </summary>
        static Mesh Quad()
        {
            var mesh = new Mesh
            {
                name = "BrigitteBarrierRipple",
                vertices = new[] {
                    new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                    new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0)},
                uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) },
                normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward },
                triangles = new[] { 0, 2, 1, 1, 2, 3 },
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Renderers draw and hits register only while open exceeds 0.001.
        /// </summary>
        public bool Visible => open > 0.001f;

        public void Tick(bool up, float dt)
        {
            // MoveTowards never overshoots, so open lands exactly on 0 or 1.
            open = Mathf.MoveTowards(open, up ? 1 : 0, dt / (up ? DeployTime : RetractTime));
            flash = Mathf.Max(0, flash - dt / FlashTime);
            // Walks backwards so RemoveAt does not skip the next entry; once the barrier is no
            // longer visible, every ripple is dropped in the same tick.
            for (var i = ripples.Count - 1; i >= 0; i--)
            {
                var (t, m, age) = ripples[i];
                age += dt;
                if (age >= RippleTime || !Visible)
                {
                    Object.Destroy(t.gameObject);
                    Object.Destroy(m);
                    ripples.RemoveAt(i);
                    continue;
                }
                var p = age / RippleTime;
                // Scale eases out from 0.25 to 1.3 while alpha falls linearly: at p = 0.5 the
                // curve gives 0.75, so the scale is 0.25 + 0.75 × 1.05 ≈ 1.04 and the alpha is
                // 0.5.
                t.localScale = Vector3.one * Mathf.Lerp(0.25f, 1.3f, 1 - (1 - p) * (1 - p));
                m.SetFloat("_ExternalAlpha", 1 - p);
                // The tuple is a value copy, so the new age must be written back into the list.
                ripples[i] = (t, m, age);
            }
            Apply();
        }

        void Apply()
        {
            // Ease-out of open: at open = 0.5, eased = 0.75.
            var eased = 1 - (1 - open) * (1 - open);
            foreach (var r in renderers)
                r.enabled = Visible;
            // Grows from 12% width and 35% height to full size; at eased = 0.75 the scale is about
            // 0.78 by 0.84.
            transform.localScale = new Vector3(Mathf.Lerp(0.12f, 1, eased), Mathf.Lerp(0.35f, 1, eased), 1);
            // Field brightness adds up to 0.8 for a fresh hit and up to 0.6 while not fully open,
            // so a half-open barrier with no hit shines at 1.3 times Tint.
            var hdr = 1 + 0.8f * flash + 0.6f * (open < 1 ? 1 - open : 0);
            field.SetFloat("_ExternalAlpha", eased);
            cells.SetFloat("_ExternalAlpha", eased);
            field.SetColor("_TintColor", Tint * hdr);
            // A hit brightens the cells.
            cells.SetColor("_TintColor", Tint * (0.6f + 1.4f * flash));
        }

        // Spawns a ripple on the face at the given world point and
        // flashes the whole shield.
        public void Hit(Vector3 world)
        {
            // Ignored while not visible, so a retracted shield gets no ripple or flash.
            if (!Visible)
                return;
            flash = 1;
            // Works in barrier space: the point is clamped into the panel rectangle, its depth is
            // recomputed from the same parabola Panel uses, and it is moved 0.02 forward so the
            // quad sits just in front of the surface.
            var local = transform.InverseTransformPoint(world);
            local.x = Mathf.Clamp(local.x, -width / 2, width / 2);
            local.y = Mathf.Clamp(local.y, -height / 2, height / 2);
            var u = 2 * local.x / width;
            local.z = bulge * (1 - u * u) + 0.02f;

            var go = new GameObject("Ripple");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = local;
            go.AddComponent<MeshFilter>().sharedMesh = rippleMesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Each ripple gets its own copy of rippleMat so Tick can fade it alone; Tick, the cap
            // below or OnDestroy frees the copy.
            var m = new Material(rippleMat);
            mr.sharedMaterial = m;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            go.transform.localScale = Vector3.one * 0.25f;
            ripples.Add((go.transform, m, 0));
            // Keep at most six ripples alive.
            if (ripples.Count > 6)
            {
                Object.Destroy(ripples[0].t.gameObject);
                Object.Destroy(ripples[0].m);
                ripples.RemoveAt(0);
            }
        }

        /// <summary>
        /// The materials and the panel mesh are freed; the ripple objects go away with their parent,
        /// and the shared textures and ripple mesh stay.
        /// </summary>
        void OnDestroy()
        {
            if (field) Object.Destroy(field);
            if (cells) Object.Destroy(cells);
            if (rippleMat) Object.Destroy(rippleMat);
            if (panel) Object.Destroy(panel);
            // Per-ripple material copies that are still alive are freed too.
            foreach (var (_, m, _) in ripples)
                if (m) Object.Destroy(m);
        }

        // Swaps the renderer's mesh and materials for a curved panel with
        // the barrier's look. Returns the restore action.
        public static System.Action Reskin(MeshRenderer target, float w, float h, float b)
        {
            // Shared assets must be loaded before the materials below are cloned.
            LoadShared();
            var filter = target.GetComponent<MeshFilter>();
            var oldMesh = filter.sharedMesh;
            var oldMats = target.sharedMaterials;
            var mesh = Panel(w, h, b);
            // Two submeshes, one per material.
            mesh.subMeshCount = 2;
            // Submesh 1 repeats submesh 0's triangles, so the field material and the cell material
            // each draw the whole panel.
            mesh.SetTriangles(mesh.GetTriangles(0), 1);
            var fieldMat = FxMaterial("matBrigitteBarrierBig", fieldTex, 1.2f);
            var cellsMat = FxMaterial("matBrigitteBarrierBigCells", maskTex, CellsBoost);
            cellsMat.EnableKeyword("USE_CLOUDS");
            cellsMat.SetFloat("_CloudsOn", 1);
            cellsMat.SetTexture("_Cloud1Tex", cellsTex);
            // Tiling again scales with w and h, using different factors from Create.
            cellsMat.SetTextureScale("_Cloud1Tex", new Vector2(w * 2.06f / 0.6f, h * 1.82f / 0.7f));
            cellsMat.SetTexture("_Cloud2Tex", cellsTex);
            cellsMat.SetTextureScale("_Cloud2Tex", new Vector2(w * 2.06f / 1.4f, h * 1.82f / 1.5f));
            cellsMat.SetVector("_CutoffScroll", new Vector4(0.06f, 0.11f, -0.04f, 0));
            cellsMat.SetFloat("_AlphaBoost", CellsAlpha);
            // The original mesh and materials captured above are what the returned action puts
            // back.
            filter.sharedMesh = mesh;
            target.sharedMaterials = new[] { fieldMat, cellsMat };
            return () =>
            {
                // The filter or renderer may already be gone when the action runs, so each restore
                // is guarded; the mesh and materials made here are destroyed either way.
                if (filter) filter.sharedMesh = oldMesh;
                if (target) target.sharedMaterials = oldMats;
                Object.Destroy(mesh);
                Object.Destroy(fieldMat);
                Object.Destroy(cellsMat);
            };
        }
    }
}
