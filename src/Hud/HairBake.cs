/*
 * Builds atlas textures of hair and beard items by rendering a stripped copy of a character
 * visual, placed on an otherwise unnamed layer, with a private disabled camera and three
 * directional lights. Start creates the copy and rig and removes that layer from the main camera;
 * Follow takes the current model, colors and worn items each frame and marks a sheet dirty when
 * something visible in its cells changed. Tick then renders up to three cells per call into the
 * dirty sheet, after a warm-up and a settle delay. SetItems fills a sheet's names and sizes its
 * texture, Stop tears the scene down and restores the camera mask, and Dispose also frees both
 * textures. _busy and _cursor carry the sheet and cell in progress across frames, and Mark rewinds
 * the cursor when that sheet changes under it.
 */
using System.Collections.Generic;
using LanlaNia.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanlaNia.Hud
{
    /// <summary>
    /// Bakes every unlockable hair into an atlas, one cell per item in rows of <see cref="Cols"/>, rendered from a copy of the character's
    /// visual on a layer of its own.
    /// </summary>
    public sealed class HairBake
    {
        /// <summary>
        /// Pixel size of one square cell; the atlas is always Cols * Tile = 1024 pixels wide.
        /// </summary>
        public const int Tile = 128;
        public const int Cols = 8;

        private const int PerFrame = 3;
        /// <summary>
        /// Tick calls skipped after Start or a model switch before any cell is rendered; when the
        /// count reaches this value the animators are frozen.
        /// </summary>
        private const int WarmFrames = 10;
        /// <summary>
        /// Seconds of unscaled time that must pass after the last model or color change before
        /// rendering resumes.
        /// </summary>
        private const float Settle = 0.2f;

        /// <summary>
        /// One property id serves three uses: skin on body material 0, hair color on body material
        /// 1, and hair tint on the attached renderers' property blocks.
        /// </summary>
        private static readonly int SkinId = Shader.PropertyToID("_SkinColor");
        /// <summary>
        /// Texture slots copied from the selected model's base material onto the instanced body
        /// material in Model.
        /// </summary>
        private static readonly int[] TexIds = {
            Shader.PropertyToID("_MainTex"), Shader.PropertyToID("_SkinBumpMap"),
            Shader.PropertyToID("_ChestTex"), Shader.PropertyToID("_ChestBumpMap"),
            Shader.PropertyToID("_LegsTex"), Shader.PropertyToID("_LegsBumpMap")
        };

        public static readonly Color Back = new Color(0.075f, 0.062f, 0.052f, 1f);

        /// <summary>
        /// One atlas with its cell names, per-cell completion flags and a dirty flag; cell i shows
        /// Names[i].
        /// </summary>
        public sealed class Sheet
        {
            public readonly List<string> Names = new List<string>(48);
            public RenderTexture Rt;
            /// <summary>
            /// Done[i] becomes true once cell i has been rendered; Size reallocates it when the
            /// name count changes and Free clears it, but Mark leaves it untouched while cells are
            /// redrawn.
            /// </summary>
            public bool[] Done = new bool[0];
            /// <summary>
            /// Cleared by Tick after the last cell is drawn, or at once when the sheet is empty or
            /// is the beard sheet on model 1.
            /// </summary>
            public bool Dirty;
            public bool Beard;

            /// <summary>
            /// Cell i sits in column i % Cols and row i / Cols counted from the bottom; for i = 10
            /// on a 256-pixel-high sheet this gives x 0.25, y 0.5, width 0.125, height 0.5. Shoot
            /// computes the same rect as the camera viewport, so the UV matches what was rendered.
            /// </summary>
            public Rect Uv(int i)
            {
                int rows = Rt.height / Tile;
                return new Rect((i % Cols) / (float)Cols, ((i / Cols)) / (float)rows, 1f / Cols, 1f / rows);
            }
        }

        public readonly Sheet Hair = new Sheet();
        public readonly Sheet Beard = new Sheet { Beard = true };
        /// <summary>
        /// Set from outside; Tick prefers this sheet after the one in progress, and falls back to
        /// Hair when it is null.
        /// </summary>
        public Sheet Front;

        private readonly List<Renderer> _hairR = new List<Renderer>(8);
        private readonly List<Renderer> _beardR = new List<Renderer>(8);
        private readonly List<Animator> _anims = new List<Animator>(2);

        private int _layer = -1;
        /// <summary>
        /// Starts at -1 so the first Follow call always applies a model and its colors.
        /// </summary>
        private int _model = -1;

        private MaterialPropertyBlock _block;
        private GameObject _holder;
        private GameObject _rig;
        private GameObject _hairGo;
        private GameObject _beardGo;
        /// <summary>
        /// Items currently attached to the copy, letting Wear skip a repeat of the same item.
        /// </summary>
        private string _hairOn;
        private string _beardOn;
        private SkinnedMeshRenderer _body;
        private Material[] _mats;
        private Transform _joint;
        private VisEquipment _src;
        private Camera _cam;
        private Camera _main;
        private int _frames;
        private int _cursor;
        private Sheet _busy;
        /// <summary>
        /// Whether the main camera drew the layer before Start, so Stop only gives it back in that
        /// case.
        /// </summary>
        private bool _mainHad;
        private Vector3 _skin;
        private Vector3 _hairColor;
        /// <summary>
        /// Worn items reported by Follow; each is worn as the companion item while the other
        /// sheet's cells are shot.
        /// </summary>
        private string _hair;
        private string _beard;
        /// <summary>
        /// Time of the last model or color change, measured against Settle in Tick.
        /// </summary>
        private float _changed;

        public bool Ready => _holder != null;

        /// <summary>
        /// Scans from layer 31 down to 8 and returns the highest layer with no name, or -1 if every
        /// one is named; layers below 8 are never used.
        /// </summary>
        public static int FreeLayer()
        {
            for (int l = 31; l >= 8; l--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(l)))
                {
                    return l;
                }
            }
            return -1;
        }

        /// <summary>
        /// Keeps, in list order, each non-null item whose tool tier is at most tier, storing its
        /// prefab object name for the ObjectDB lookup in Attach. Mark then rewinds the cursor if
        /// this sheet was in progress, so a new list restarts at cell 0.
        /// </summary>
        public void SetItems(Sheet s, List<ItemDrop> items, int tier)
        {
            s.Names.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop item = items[i];
                if (item && item.m_itemData.m_shared.m_toolTier <= tier)
                {
                    s.Names.Add(item.gameObject.name);
                }
            }
            Size(s);
            Mark(s);
        }

        public static void Size(Sheet s)
        {
            // Rows round up and never drop below one: 17 names give (17 + 7) / 8 = 3 rows and a
            // 1024 x 384 texture, while 0 names still give one row.
            int rows = Mathf.Max(1, (s.Names.Count + Cols - 1) / Cols);
            // The texture is only recreated when the row count changes, since the width never
            // does.
            if (s.Rt == null || s.Rt.height != rows * Tile)
            {
                Free(s);
                s.Rt = new RenderTexture(Cols * Tile, rows * Tile, 24, RenderTextureFormat.ARGB32)
                {
                    antiAliasing = 4,
                    name = "LanlaNia_HairSheet"
                };
                s.Rt.filterMode = FilterMode.Bilinear;
                s.Rt.Create();
            }
            if (s.Done.Length != s.Names.Count)
            {
                s.Done = new bool[s.Names.Count];
            }
            // Unlike Mark, this does not rewind the cursor of a sheet in progress.
            s.Dirty = true;
        }

        /// <summary>
        /// Builds a slash-separated path from just below root down to t, for Transform.Find on the
        /// copy; with root &gt; A &gt; B &gt; t the result is "A/B/t".
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            string path = t.name;
            for (Transform p = t.parent; p && p != root; p = p.parent)
            {
                path = p.name + "/" + path;
            }
            return path;
        }

        /// <summary><paramref name="prefab"/> is the character with VisEquipment, and its Visual child is what the game puts under every avatar.</summary>
        public bool Start(GameObject prefab, Vector3 pos, Camera main)
        {
            // A second call leaves the existing setup untouched and reports success.
            if (_holder != null)
            {
                return true;
            }
            _layer = FreeLayer();
            _src = prefab ? prefab.GetComponent<VisEquipment>() : null;
            Transform visual = prefab ? prefab.transform.Find("Visual") : null;
            // Nothing is created unless all these parts exist; _layer and _src are still assigned
            // when this returns false.
            if (_layer < 0 || !_src || !visual || !_src.m_bodyModel || !_src.m_helmet || _src.m_models == null || _src.m_models.Length == 0)
            {
                return false;
            }

            _holder = new GameObject("LanlaNia_HairModel");
            HotReload.Track(_holder);
            // The holder is inactive while the copy is made, so the copied scripts are not enabled
            // before they are destroyed below.
            _holder.SetActive(false);
            _holder.transform.position = pos;

            GameObject copy = Object.Instantiate(visual.gameObject, _holder.transform, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;

            // Scripts and colliders are stripped from the copy; the colliders share the layer and must not catch the render.
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Object.DestroyImmediate(mb);
            }
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(c);
            }

            // The animators keep running at normal speed during the warm-up frames, and
            // AlwaysAnimate keeps them running even though the main camera never sees this layer.
            copy.GetComponentsInChildren(true, _anims);
            for (int i = 0; i < _anims.Count; i++)
            {
                _anims[i].cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _anims[i].updateMode = AnimatorUpdateMode.Normal;
                _anims[i].speed = 1f;
            }

            // Forcing the first level of any group keeps the detail we meant to bake.
            foreach (LODGroup lod in copy.GetComponentsInChildren<LODGroup>(true))
            {
                lod.ForceLOD(0);
            }

            // Body and helmet joint are found in the copy by the same relative path they have in
            // the prefab; if either is missing, the holder is destroyed and Start fails before the
            // main camera is touched.
            _body = copy.transform.Find(PathOf(_src.m_bodyModel.transform, visual))?.GetComponent<SkinnedMeshRenderer>();
            _joint = copy.transform.Find(PathOf(_src.m_helmet, visual));
            if (!_body || !_joint)
            {
                Object.Destroy(_holder);
                _holder = null;
                return false;
            }
            // Instanced copies, so nothing is shared with the prefab.
            _mats = _body.materials;
            // Every part of the copy is moved to the private layer before the holder is activated.
            Layer(copy);
            _holder.SetActive(true);

            _rig = new GameObject("LanlaNia_HairRig");
            HotReload.Track(_rig);
            // The rig stands where the model does; it carries no mesh.
            _rig.transform.position = pos;

            // A camera of its own, disabled and rendered by hand.
            _cam = new GameObject("cam").AddComponent<Camera>();
            _cam.transform.SetParent(_rig.transform, false);
            _cam.enabled = false;
            // Camera and lights both cull to the private layer only, so they neither see nor light
            // anything else.
            _cam.cullingMask = 1 << _layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Back;
            // A narrow field of view and a 6 m far plane frame just the head from the distance of
            // under a metre chosen in Shoot.
            _cam.fieldOfView = 26f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 6f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = true;
            _cam.useOcclusionCulling = false;
            AddLight("key", new Vector3(0.55f, -0.55f, -1f), new Color(1f, 0.9f, 0.78f), 1.5f);
            AddLight("fill", new Vector3(-1f, -0.15f, -0.5f), new Color(0.7f, 0.78f, 0.95f), 0.7f);
            AddLight("rim", new Vector3(0f, -0.6f, 1f), new Color(1f, 0.82f, 0.6f), 0.9f);

            // The main camera stops drawing this layer, so this is the only pass that does.
            _main = main;
            if (_main)
            {
                _mainHad = (_main.cullingMask & (1 << _layer)) != 0;
                _main.cullingMask &= ~(1 << _layer);
            }

            // Resetting _model to -1 makes the next Follow call apply the model and colors, and
            // both sheets start out dirty.
            _frames = 0;
            _hairOn = _beardOn = null;
            _model = -1;
            _hair = _beard = null;
            Hair.Dirty = Beard.Dirty = true;
            return true;
        }

        private void AddLight(string name, Vector3 dir, Color color, float intensity)
        {
            Light l = new GameObject(name).AddComponent<Light>();
            l.transform.SetParent(_rig.transform, false);
            l.transform.rotation = Quaternion.LookRotation(dir);
            l.type = LightType.Directional;
            l.color = color;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            l.cullingMask = 1 << _layer;
            l.renderMode = LightRenderMode.ForcePixel;
        }

        /// <summary>
        /// Moves every descendant, inactive ones included, onto the private layer.
        /// </summary>
        private void Layer(GameObject go)
        {
            if (!go)
            {
                return;
            }
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = _layer;
            }
            // Skinned meshes keep updating while off-screen.
            foreach (SkinnedMeshRenderer sm in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                sm.updateWhenOffscreen = true;
                sm.forceMatrixRecalculationPerRender = true;
            }
        }

        /// <summary>
        /// The index is clamped, so an out-of-range model uses the first or last entry. The mesh is
        /// swapped on the copied body, then each texture slot present on both materials is copied
        /// onto instanced material 0; without a base material the textures stay as they were.
        /// </summary>
        private void Model(int index)
        {
            VisEquipment.PlayerModel m = _src.m_models[Mathf.Clamp(index, 0, _src.m_models.Length - 1)];
            _body.sharedMesh = m.m_mesh;
            if (_mats.Length == 0 || !m.m_baseMaterial)
            {
                return;
            }
            for (int i = 0; i < TexIds.Length; i++)
            {
                if (m.m_baseMaterial.HasProperty(TexIds[i]) && _mats[0].HasProperty(TexIds[i]))
                {
                    _mats[0].SetTexture(TexIds[i], m.m_baseMaterial.GetTexture(TexIds[i]));
                }
            }
        }

        /// <summary>
        /// Material 1 takes the hair color under the same property id as the skin, then the
        /// attached hair and beard renderers are tinted to match.
        /// </summary>
        private void Colors()
        {
            if (_mats.Length != 0)
            {
                _mats[0].SetColor(SkinId, Utils.Vec3ToColor(_skin));
            }
            if (_mats.Length > 1)
            {
                _mats[1].SetColor(SkinId, Utils.Vec3ToColor(_hairColor));
            }
            Paint(_hairR);
            Paint(_beardR);
        }

        /// <summary>
        /// Reads each renderer's block before setting the tint, so other values stored there are
        /// kept; one lazily created block is reused for all renderers. When an override hair
        /// material exists, it replaces each renderer's shared material first.
        /// </summary>
        private void Paint(List<Renderer> list)
        {
            if (_block == null)
            {
                _block = new MaterialPropertyBlock();
            }
            Color color = Utils.Vec3ToColor(_hairColor);
            for (int i = 0; i < list.Count; i++)
            {
                Renderer r = list[i];
                if (!r)
                {
                    continue;
                }
                if (_src.m_overrideHairMaterial && r.sharedMaterial != _src.m_overrideHairMaterial)
                {
                    r.sharedMaterial = _src.m_overrideHairMaterial;
                }
                r.GetPropertyBlock(_block);
                _block.SetColor(SkinId, color);
                r.SetPropertyBlock(_block);
            }
        }

        /// <summary>Clone one item's attach point onto the model.</summary>
        private GameObject Attach(string item, List<Renderer> renderers)
        {
            // Returns null with an empty list when the item is empty, ObjectDB is absent, the
            // prefab is not found, or the prefab has no direct child named attach or attach_skin;
            // the first such child is used.
            renderers.Clear();
            if (string.IsNullOrEmpty(item) || !ObjectDB.instance)
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (!prefab)
            {
                return null;
            }
            GameObject attach = null;
            Transform pt = prefab.transform;
            for (int i = 0; i < pt.childCount; i++)
            {
                Transform child = pt.GetChild(i);
                if (child.name == "attach" || child.name == "attach_skin")
                {
                    attach = child.gameObject;
                    break;
                }
            }
            if (!attach)
            {
                return null;
            }
            // Skinned attachments share the body's bones; the others ride on the helmet joint.
            GameObject go = Object.Instantiate(attach);
            go.SetActive(true);
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                c.enabled = false;
            }
            if (attach.name == "attach_skin")
            {
                // A skinned attachment goes beside the body and takes its root bone and bones, so
                // it deforms with the posed body.
                go.transform.SetParent(_body.transform.parent, false);
                foreach (SkinnedMeshRenderer sm in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    sm.rootBone = _body.rootBone;
                    sm.bones = _body.bones;
                }
            }
            else
            {
                go.transform.SetParent(_joint, false);
            }
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            // The prefab's equipoffset child adds its position and rotation to the zeroed
            // placement.
            Transform eq = pt.Find("equipoffset");
            if (eq)
            {
                go.transform.localPosition += eq.position;
                go.transform.localRotation *= eq.rotation;
            }
            Layer(go);
            // This list becomes _hairR or _beardR, which Colors repaints when the look changes.
            go.GetComponentsInChildren(true, renderers);
            if (_src.m_disableHairShadows)
            {
                for (int i = 0; i < renderers.Count; i++)
                {
                    renderers[i].shadowCastingMode = ShadowCastingMode.Off;
                }
            }
            Paint(renderers);
            return go;
        }

        /// <summary>
        /// Wearing null removes the item; wearing the same item again does nothing. The old object
        /// is deactivated first because Destroy takes effect later in the frame, and Shoot renders
        /// right after this call.
        /// </summary>
        private void Wear(bool beard, string item)
        {
            if (beard ? item == _beardOn : item == _hairOn)
            {
                return;
            }
            GameObject old = beard ? _beardGo : _hairGo;
            if (old)
            {
                old.SetActive(false);
                Object.Destroy(old);
            }
            GameObject go = Attach(item, beard ? _beardR : _hairR);
            if (beard) { _beardGo = go; _beardOn = item; } else { _hairGo = go; _hairOn = item; }
        }

        /// <summary>Call every frame. Sheets are rebuilt only when the look or the model actually changed.</summary>
        public void Follow(int model, Vector3 skin, Vector3 hairColor, string hair, string beard)
        {
            if (_holder == null)
            {
                return;
            }

            // A model change also restarts the warm-up, delaying rendering again.
            bool modelChanged = false;
            if (model != _model)
            {
                _model = model;
                _frames = 0;
                modelChanged = true;
                Model(model);
            }

            // A model change also repaints colors and restarts the Settle delay through _changed.
            if (modelChanged || skin != _skin || hairColor != _hairColor)
            {
                _skin = skin;
                _hairColor = hairColor;
                _changed = Time.unscaledTime;
                Colors();
                // Skin and hair color both change every cell, so both sheets are repainted.
                Mark(Hair);
                Mark(Beard);
            }
            // The worn hair shows in every beard cell.
            if (hair != _hair)
            {
                _hair = hair;
                Mark(Beard);
            }
            // And the worn beard shows in every hair cell.
            if (beard != _beard)
            {
                _beard = beard;
                Mark(Hair);
            }
        }

        /// <summary>
        /// When the sheet is the one in progress, the cursor goes back to 0 so cells already drawn
        /// are redrawn with the new look.
        /// </summary>
        private void Mark(Sheet s)
        {
            s.Dirty = true;
            if (_busy == s)
            {
                _cursor = 0;
            }
        }

        /// <summary>Render a few cells per frame, once the look has settled after its last change.</summary>
        public void Tick()
        {
            if (_holder == null)
            {
                return;
            }
            if (_frames < WarmFrames)
            {
                _frames++;
                if (_frames == WarmFrames)
                {
                    // After the warm-up the animators are frozen.
                    for (int i = 0; i < _anims.Count; i++)
                    {
                        if (_anims[i])
                        {
                            _anims[i].speed = 0f;
                        }
                    }
                }
                return;
            }
            if (Time.unscaledTime - _changed < Settle)
            {
                return;
            }

            // The sheet in progress comes first, then the one on screen, then the other.
            Sheet s = _busy ?? Front ?? Hair;
            if (!s.Dirty)
            {
                // Falls back to the other sheet when the first choice is clean: with nothing in
                // progress, Front as Beard and clean, and Hair dirty, Hair is drawn.
                s = s == Hair ? Beard : Hair;
            }
            if (s.Dirty && s.Names.Count == 0)
            {
                // An empty sheet has no cells to draw, so it is counted as finished.
                s.Dirty = false;
                if (_busy == s)
                {
                    _busy = null;
                    _cursor = 0;
                }
                return;
            }
            // A clean sheet, or one without a texture, is skipped for this call.
            if (!s.Dirty || s.Rt == null || s.Names.Count == 0)
            {
                return;
            }
            // No beards are baked for model 1.
            if (s.Beard && _model == 1)
            {
                s.Dirty = false;
                _busy = null;
                _cursor = 0;
                return;
            }
            // The chosen sheet stays chosen on later calls until its last cell is drawn.
            _busy = s;

            float shadow = QualitySettings.shadowDistance;
            // Shadows are turned off for these renders; the finally block restores the distance
            // even if a render throws.
            QualitySettings.shadowDistance = 0f;
            try
            {
                // Renders at most PerFrame cells starting at the cursor; 17 names take six calls,
                // five with three cells and one with two.
                for (int shot = 0; shot < PerFrame && _cursor < s.Names.Count; shot++, _cursor++)
                {
                    Shoot(s, _cursor);
                }
            }
            finally
            {
                QualitySettings.shadowDistance = shadow;
            }

            if (_cursor >= s.Names.Count)
            {
                _cursor = 0;
                _busy = null;
                s.Dirty = false;
            }
        }

        /// <summary>
        /// A beard cell wears beard i plus the current hair; a hair cell wears hair i plus the
        /// current beard.
        /// </summary>
        private void Shoot(Sheet s, int i)
        {
            if (s.Beard)
            {
                Wear(true, s.Names[i]);
                Wear(false, _hair);
            }
            else
            {
                Wear(false, s.Names[i]);
                // Model 1 wears no beard.
                Wear(true, _model == 1 ? null : _beard);
            }

            Transform rig = _holder.transform;
            // Aims 0.13 below the helmet joint for beards or 0.02 above it for hair, then places
            // the camera 22 or 34 degrees around the holder's up axis from its forward direction,
            // 0.7 or 0.82 away and 0.06 higher, looking at that point.
            Vector3 aim = _joint.position + rig.up * (s.Beard ? -0.13f : 0.02f);
            Vector3 toFace = Quaternion.AngleAxis(s.Beard ? 22f : 34f, rig.up) * rig.forward;
            _cam.transform.position = aim + toFace * (s.Beard ? 0.7f : 0.82f) + rig.up * 0.06f;
            _cam.transform.LookAt(aim, rig.up);
            int rows = s.Rt.height / Tile;
            _cam.targetTexture = s.Rt;
            // The viewport is the same rect Sheet.Uv returns, so each render is confined to cell
            // i.
            _cam.rect = new Rect((i % Cols) / (float)Cols, (i / Cols) / (float)rows, 1f / Cols, 1f / rows);
            _cam.Render();
            _cam.targetTexture = null;
            s.Done[i] = true;
        }

        /// <summary>
        /// Puts the layer back on the main camera only if it had it, and destroys the instanced
        /// body materials, the holder with the copy and its attachments, and the rig with its
        /// camera and lights. The sheet textures survive for further display; Dispose also frees
        /// them.
        /// </summary>
        public void Stop()
        {
            if (_main && _layer >= 0 && _mainHad)
            {
                _main.cullingMask |= 1 << _layer;
            }
            _main = null;

            if (_mats != null)
            {
                for (int i = 0; i < _mats.Length; i++)
                {
                    if (_mats[i])
                    {
                        Object.Destroy(_mats[i]);
                    }
                }
            }
            if (_holder)
            {
                Object.Destroy(_holder);
            }
            if (_rig)
            {
                Object.Destroy(_rig);
            }
            _holder = _rig = _hairGo = _beardGo = null;
            _mats = null; _body = null; _joint = null; _src = null; _cam = null;
            _cursor = 0;
            _busy = null;
            _hairR.Clear();
            _beardR.Clear();
            _anims.Clear();
        }

        public void Dispose()
        {
            Stop();
            Free(Hair);
            Free(Beard);
        }

        /// <summary>
        /// Releases the texture and destroys it; Done keeps its length but is cleared to false.
        /// </summary>
        public static void Free(Sheet s)
        {
            if (s.Rt == null)
            {
                return;
            }
            s.Rt.Release();
            Object.Destroy(s.Rt);
            s.Rt = null;
            for (int i = 0; i < s.Done.Length; i++)
            {
                s.Done[i] = false;
            }
        }
    }
}
