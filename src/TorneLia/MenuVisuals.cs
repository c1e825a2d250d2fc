/*
 * Builds the 3D look of this mod's items from models and textures in the mod's bundle, borrowing
 * shaders from stock game prefabs. Init must run first: it picks one solid donor material and one
 * vegetation donor, and every material Mat makes is a copy of one of them. Build reads a spec
 * string, instantiates each model, then asks Mat for each sub-mesh's material, which in turn loads
 * textures through Tex and normal maps by name. On plant models, card sub-meshes also get softened
 * normals through SoftNormals. FitTo and LocalBounds then size the result, and StripVisuals clears
 * the renderers off cloned stock objects. Every material, texture and softened mesh is cached in
 * static dictionaries and shared by all callers.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TorneLia
{
    /// <summary>
    /// Shared look-kit for the menu mods.
    ///
    /// Materials are copies of real vanilla materials taken from stock donor prefabs: a solid
    /// donor for ordinary meshes and a vegetation donor for card textures. The donor's maps and
    /// map keywords are cleared and this mod's texture and tint are put in their place.
    /// Card sub-meshes are drawn two-sided with alpha cutout, and on plant models their normals
    /// are softened so the card does not shade like a hard plane.
    ///
    /// Nothing here ships its own shader: models and textures come from the mod's bundle and the
    /// shaders from the vanilla donors below.
    /// </summary>
    internal static class MenuVisuals
    {
        // ---- materials ----
        private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();
        /// <summary>
        /// Textures by name, including null for names the bundle lacks, so a missing texture is
        /// looked up and warned about only once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Texs = new Dictionary<string, Texture2D>();
        private static Material _solidDonor;        // stock non-vegetation shader — solid meshes
        private static Material _cardDonor;         // vanilla vegetation shader — card textures

        /// <summary>
        /// Counts every new material that received a normal map; cached materials are not counted
        /// again.
        /// </summary>
        internal static int NormalsBound; // diagnostic: proves the normal maps actually assigned

        /// <summary>
        /// Set by Init to the donor prefab and material name, or to "fallback"; Init only logs it.
        /// </summary>
        internal static string CardDonorName = "none";

        /// <summary>A vanilla material wearing the shader we want, read off any prefab that ships one.</summary>
        private static Material FirstMat(string prefab, string shaderHint, bool cutout = false)
        {
            // Walks inactive children too, and returns the game's shared material itself. Mat
            // makes a copy before changing anything.
            var go = global::Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefab);
            if (go == null) return null;
            foreach (var rn in go.GetComponentsInChildren<Renderer>(true))
                foreach (var m in rn.sharedMaterials)
                    if (m != null && m.shader != null && (shaderHint == null || m.shader.name.Contains(shaderHint))
                        && (!cutout || m.HasProperty("_Cutoff")))
                        return m;
            // Also null when the prefab is missing or nothing on it matches the hint and the
            // cutout test.
            return null;
        }

        /// <summary>
        /// Pick the two donor materials once: the solid donor off the first listed prefab that
        /// wears a non-vegetation shader, the card donor off the first listed plant that wears
        /// a vegetation shader with a cutout.
        /// </summary>
        public static void Init()
        {
            // The guard keys on the solid donor alone, so if no solid donor was found, a later
            // call searches both donors again.
            if (_solidDonor != null) return;
            // Only the first material of each prefab is tested; a prefab whose first material is a
            // vegetation shader is passed over even if it has others.
            _solidDonor = new[] { "CookedMeat", "RawMeat", "SwordIron", "Club" }
                             .Select(n => FirstMat(n, null))
                             .FirstOrDefault(m => m != null && !m.shader.name.Contains("Vegetation"));
            foreach (var name in new[] { "Pickable_Dandelion", "Pickable_Carrot", "sapling_carrot", "Pickable_Thistle" })
            {
                // The cutout test asks for a _Cutoff property, so a vegetation shader without
                // alpha clipping is skipped.
                _cardDonor = FirstMat(name, "Vegetation", true);
                if (_cardDonor != null) { CardDonorName = name + "/" + _cardDonor.name; break; }
            }
            // no vegetation cutout found: any material of the sapling, else the solid donor
            if (_cardDonor == null) { _cardDonor = FirstMat("sapling_carrot", null) ?? _solidDonor; CardDonorName = "fallback"; }
            if (_cardDonor != null)
            {
                var sb = new System.Text.StringBuilder();
                // Logs the donor's culling, cutout, sway and gloss values, with "-" where the
                // shader lacks the property, so the card setup can be checked against the values
                // Mat writes.
                foreach (var p in new[] { "_Cull", "_TwoSidedNormals", "_Cutoff", "_SwayDistance", "_SwaySpeed", "_Glossiness", "_Metallic" })
                    sb.Append(p).Append('=').Append(_cardDonor.HasProperty(p) ? _cardDonor.GetFloat(p).ToString("0.##") : "-").Append(' ');
                MenuKit.Log.LogInfo($"{MenuKit.ModName} card donor {CardDonorName} props: {sb}");
            }
            // Relies on Unity's bool conversion of a Material, so a missing donor prints "none"
            // and is not dereferenced.
            MenuKit.Log.LogInfo($"{MenuKit.ModName} materials: solid shader {(_solidDonor ? _solidDonor.shader.name : "none")}, plant shader {(_cardDonor ? _cardDonor.shader.name : "none")}");
        }

        /// <summary>
        /// A texture from the bundle, cached by name. A name containing '~' is a recolour
        /// made at runtime by <see cref="MenuRecolour"/>.
        /// </summary>
        public static Texture2D Tex(string name)
        {
            if (!Texs.TryGetValue(name, out var t))
            {
                // Recolours go into the same cache, so each '~' name is made once.
                if (name.Contains("~")) { t = MenuRecolour.Make(name); Texs[name] = t; return t; }
                t = MenuKit.Bundle.LoadAsset<Texture2D>(name);
                if (t == null) MenuKit.Log.LogWarning($"{MenuKit.ModName}: missing texture {name}");
                Texs[name] = t;
            }
            return t;
        }

        /// <summary>Whether a texture is drawn as a two-sided cutout card.</summary>
        internal static bool IsCardTex(string tex) => tex.Contains("HearthLea") || tex.StartsWith("CP_");

        /// <summary>
        /// Every map in this list that the donor's shader exposes is set to null in Mat.
        /// </summary>
        private static readonly string[] VanillaMaps =
            { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_SpecGlossMap", "_ParallaxMap" }; // donors can carry any of these; ours have none to give back

        /// <summary>
        /// Turned off on every new material so the shader does not sample maps that were just
        /// cleared.
        /// </summary>
        private static readonly string[] MapKeywords =
            { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION", "_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A", "_SPECGLOSSMAP", "_DETAIL_MULX2", "_PARALLAXMAP" };

        /// loaded lazily — only a mesh that asks for this exact name pulls the bytes
        private static readonly Dictionary<string, Texture2D> Normals = new Dictionary<string, Texture2D>();

        /// <summary>A copy of the donor's own material, with this tile's texture in it.</summary>
        public static Material Mat(string tex, Color tint, bool plant = false)
        {
            // Whether a material is a card depends only on the texture name; the plant flag
            // changes the cache key, the gloss value and, in Build, whether normals are softened.
            bool card = IsCardTex(tex);
            // The key joins texture, tint and kind, e.g. "CP_Leaf" with white gives
            // "CP_Leaf|FFFFFF|veg". A different tint gives a separate material, and callers asking
            // with the same key share one instance.
            string key = tex + "|" + ColorUtility.ToHtmlStringRGB(tint)
                       + (card ? "|veg" : plant ? "|crop" : "");

            if (Mats.TryGetValue(key, out var mat)) return mat;

            // Needs Init to have set the donors first. Copying the donor keeps its shader and
            // settings without changing the game's own material.
            mat = new Material(card ? _cardDonor : _solidDonor) { name = MenuKit.ModName + "_" + key };

            var tone = Tex(tex);
            if (tone != null) { mat.mainTexture = tone; if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tone); }
            // ours are flat, so blank every map the donor had and switch off its keywords
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", tint);
            foreach (var m in VanillaMaps) if (mat.HasProperty(m)) mat.SetTexture(m, null);
            foreach (var k in MapKeywords) mat.DisableKeyword(k);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            if (!card && mat.HasProperty("_BumpMap")) // cards must stay flat
            {
                // the normal map is named after the base texture, without any recolour suffix
                string nk = tex.Split('~')[0] + "_normal";
                // Missing normal maps are cached as null too, so the bundle is asked once per
                // name. For "Wood~red" the lookup is "Wood_normal".
                if (!Normals.TryGetValue(nk, out var nt)) Normals[nk] = nt = MenuKit.Bundle != null ? MenuKit.Bundle.LoadAsset<Texture2D>(nk) : null;
                // The keyword is turned back on here because the loop above disabled it along with
                // the other map keywords.
                if (nt != null) { NormalsBound++; mat.SetTexture("_BumpMap", nt); if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 1f); mat.EnableKeyword("_NORMALMAP"); }
            }
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            // Cards get no gloss, plant models 0.08, everything else 0.15.
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", card ? 0f : plant ? 0.08f : 0.15f);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0f);
            if (card)
            {
                // two-sided card: culling off, and the two-sided-normals keyword follows the property
                if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);       // Off
                // Set alongside _Cull because donor shaders may name the culling property either
                // way.
                if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 0f);
                // Zeroing the property and disabling its keyword together keeps the shader variant
                // in step with the property.
                if (mat.HasProperty("_TwoSidedNormals")) mat.SetFloat("_TwoSidedNormals", 0f);
                mat.DisableKeyword("_TWOSIDEDNORMALS_ON");
                if (IsCardTex(tex))
                {
                    // Pixels with alpha under 0.45 are clipped, which cuts the card's shape out of
                    // its texture.
                    if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0.45f);
                    if (mat.HasProperty("_AlphaCutoff")) mat.SetFloat("_AlphaCutoff", 0.45f);
                    mat.EnableKeyword("_ALPHATEST_ON");
                }
                // Lets baked lighting treat both faces of the card.
                mat.doubleSidedGI = true;
            }
            Mats[key] = mat;
            return mat;
        }

        /// <summary>
        /// Keyed by the source mesh, so the card flags passed on the first call decide the result
        /// for every later model using that mesh.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> SoftMeshes = new Dictionary<Mesh, Mesh>();

        /// <summary>
        /// Soften the normals of the card sub-meshes: every vertex of a sub-mesh that wears a
        /// card texture is pointed mostly up and a little outward from the mesh's centre, so
        /// the card shades evenly instead of like a hard plane. Other sub-meshes keep theirs.
        /// A mesh that is not readable is used as it is. Results are cached per source mesh.
        /// </summary>
        private static Mesh SoftNormals(Mesh src, bool[] cardSub)
        {
            // Non-readable meshes are cached as themselves, so the readable check is not repeated.
            if (src == null) return null;
            if (SoftMeshes.TryGetValue(src, out var m)) return m;
            var soft = src;
            if (src.isReadable) {
                // Works on a copy so the bundle's mesh and other models using it keep their
                // normals.
                soft = Object.Instantiate(src);
                soft.name = src.name + "_soft";
            var v = soft.vertices;
            var n = soft.normals;
            // Builds a zeroed array when the mesh has no normals or a mismatched count, so
            // unmarked vertices end up with zero normals in that case.
            if (n == null || n.Length != v.Length) n = new Vector3[v.Length];
            var c = soft.bounds.center;
            var mark = new bool[v.Length];
            // Marks each vertex used by a card sub-mesh; a vertex shared with a solid sub-mesh is
            // marked too. Flags past the mesh's sub-mesh count are ignored.
            for (int s = 0; s < soft.subMeshCount && s < cardSub.Length; s++)
                if (cardSub[s])
                    foreach (int i in soft.GetTriangles(s)) mark[i] = true;
            for (int i = 0; i < v.Length; i++)
                if (mark[i])
                {
                    // Only the horizontal offset from the bounds centre counts. For a vertex
                    // straight out along +x, the normal is (0.25, 0.8, 0) normalised, about (0.30,
                    // 0.95, 0).
                    var r = v[i] - c; r.y = 0f;
                    // A vertex on the centre's vertical axis has no outward direction and points
                    // straight up.
                    n[i] = (Vector3.up * 0.8f + (r.sqrMagnitude > 1e-6f ? r.normalized : Vector3.zero) * 0.25f).normalized;
                }
            soft.normals = n; }
            SoftMeshes[src] = soft;
            return soft;
        }

        // ---- build ----
        private static float F(string s)
            => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Entries: "Model|texture|x|y|z|scale|yaw;...". The optional texture replaces the
        /// first sub-mesh's skin; the scale may be one number or "x/y/z".
        /// </summary>
        public static GameObject Build(Transform parent, string spec, string name, Color tint, bool plant = false)
        {
            // The container is made and parented even for an empty spec, so callers always get an
            // object back.
            var vis = new GameObject(name);
            vis.layer = parent.gameObject.layer;
            // Passing false keeps the new object's local transform as given, not its world pose.
            vis.transform.SetParent(parent, false);
            if (string.IsNullOrEmpty(spec)) return vis;
            foreach (var entry in spec.Split(';'))
            {
                // Each entry must hold seven '|' fields; the texture field may be empty.
                var f = entry.Split('|');
                var model = f[0];
                string skin = f[1];
                var pr = MenuKit.Bundle.LoadAsset<GameObject>(model);
                // A missing model skips only that entry; the rest of the spec still builds.
                if (pr == null) { MenuKit.Log.LogWarning($"{MenuKit.ModName}: missing model {model}"); continue; }
                var rnd = Object.Instantiate(pr, vis.transform, false);
                rnd.name = model;
                rnd.transform.localPosition = new Vector3(F(f[2]), F(f[3]), F(f[4]));
                // three fields = a per-axis scale, else one uniform scale
                var sp = f[5].Split('/');
                // "1/2/1" gives a per-axis scale of (1, 2, 1); any other form is read as one
                // uniform number.
                rnd.transform.localScale = sp.Length == 3
                    ? new Vector3(F(sp[0]), F(sp[1]), F(sp[2])) : Vector3.one * F(f[5]);
                rnd.transform.localRotation = Quaternion.Euler(0f, F(f[6]), 0f);
                // The model's skins map part names to texture lists; a model with no entry keeps
                // the materials it shipped with.
                MenuData.ModelTex.TryGetValue(model, out var skins);
                // The whole copied hierarchy takes the parent's layer, so every part is drawn and
                // culled as the host object is.
                foreach (var t in rnd.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = vis.layer;
                foreach (var mr in rnd.GetComponentsInChildren<MeshRenderer>(true))
                {
                    string[] tx = null;
                    // Instantiated children can carry "(Clone)", which would stop the part name
                    // from matching the skin table.
                    string part = mr.gameObject.name.Replace("(Clone)", "");
                    if (skins != null && !skins.TryGetValue(part, out tx)) skins.TryGetValue(model, out tx); // part name, else model name
                    if (tx == null && skins != null) foreach (var v in skins.Values) { tx = v; break; } // else any of the model's skins
                    if (tx != null)
                    {
                        // At least one material even for a renderer that had none.
                        int n = Mathf.Max(1, mr.sharedMaterials.Length);
                        var mats = new Material[n];
                        var cardSub = new bool[n]; // parallel to mats
                        for (int i = 0; i < n; i++)
                        {
                            // Renderers with more sub-meshes than textures reuse the last texture:
                            // three sub-meshes with ["A","B"] get A, B, B, and a spec skin "S"
                            // makes that S, B, B.
                            string texName = tx[Mathf.Min(i, tx.Length - 1)];
                            if (i == 0 && !string.IsNullOrEmpty(skin)) texName = skin;
                            mats[i] = Mat(texName, tint, plant);
                            cardSub[i] = IsCardTex(texName);
                        }
                        // Assigns shared materials, so the cached materials are used without
                        // per-renderer copies.
                        mr.sharedMaterials = mats;
                        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                        // Only mesh renderers are skinned here; skinned mesh renderers keep their
                        // own materials.
                        if (plant && cardSub.Any(x => x)) // card sub-meshes: soften ITS normals only — the rest stays as modelled
                        {
                            var mf = mr.GetComponent<MeshFilter>();
                            if (mf != null && mf.sharedMesh != null) mf.sharedMesh = SoftNormals(mf.sharedMesh, cardSub);
                        }
                    }
                }
            }
            return vis;
        }

        /// <summary>Scale the mesh (any sub-part) until its longest side is <paramref name="target"/>.</summary>
        public static float FitTo(GameObject vis, float target)
        {
            // Bad input leaves the object as it was and reports a factor of 1.
            if (vis == null || target <= 0f) return 1f;
            // Reset first so a previous fit does not feed into the measurement.
            vis.transform.localScale = Vector3.one;
            // Measured in the root's frame with every child's own rotation and scale applied.
            var b = LocalBounds(vis.transform, vis.transform.root);
            float longest = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            if (longest < 0.0001f) return 1f;
            // A model whose longest side is 2 with a target of 0.5 gets a uniform scale of 0.25.
            float f = target / longest;
            vis.transform.localScale = Vector3.one * f;
            return f;
        }

        /// <summary>Scale by key — table or drop scale if you ask for it.</summary>
        public static float FitTo(GameObject vis, string id, bool table = false)
        {
            // An id with no size row is left untouched and reports 1.
            if (!MenuData.Scales.TryGetValue(id, out var row)) return 1f;
            float f = FitTo(vis, table ? row.Table : row.Drop);
            if (MenuKit.Verbose()) MenuKit.Log.LogInfo($"{MenuKit.ModName} size {id}{(table ? " (table)" : "")}: x{f:0.00}");
            return f;
        }

        /// <summary>Bounds of every mesh under root, expressed in <paramref name="space"/>'s local coords.</summary>
        public static Bounds LocalBounds(Transform root, Transform space)
        {
            // The first corner seeds the bounds, so the origin is not pulled in unless a mesh
            // actually reaches it. With no meshes the result is a zero box at the origin, which
            // FitTo treats as too small to fit.
            var b = new Bounds(Vector3.zero, Vector3.zero);
            bool first = true;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var lb = mf.sharedMesh.bounds;
                // The three low bits of i pick the sign on each axis: i = 5 (binary 101) gives the
                // corner (+x, −y, +z) of the mesh's box.
                for (int i = 0; i < 8; i++) // all eight corners through the actual rotation and scale
                {
                    var p = lb.center + Vector3.Scale(lb.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var q = space.InverseTransformPoint(mf.transform.TransformPoint(p));
                    if (first) { b = new Bounds(q, Vector3.zero); first = false; }
                    else b.Encapsulate(q);
                }
            }
            return b;
        }

        /// <summary>
        /// Strip a cloned object of its LOD groups, renderers and mesh filters, and optionally
        /// of its colliders.
        /// </summary>
        public static void StripVisuals(GameObject go, bool colliders)
        {
            // DestroyImmediate removes the components at once, so code that runs right after this
            // call already sees the object without them.
            foreach (var lod in go.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lod);
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true)) Object.DestroyImmediate(r);
            foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Object.DestroyImmediate(r);
            foreach (var f in go.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(f);
            if (colliders) foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        }
    }
}
