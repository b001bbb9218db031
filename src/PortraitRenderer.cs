using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimPlayerCards
{
    /// <summary>
    /// Renders the player model and turns it into a PNG that is small
    /// enough to send.
    ///
    /// The clone is made from the game's player prefab, stripped of
    /// everything that acts rather than draws, and dressed through the
    /// game's own SetupVisEquipment.
    /// </summary>
    internal static class PortraitRenderer
    {
        /// <summary>
        /// The clone is put on its own camera layer. During the render,
        /// fog is switched off and the game's lights that reach this layer
        /// are replaced by the portrait's own.
        /// </summary>
        private const int RenderLayer = 31;

        /// <summary>
        /// Time allowed for the equipment textures to be read from disk
        /// before the portrait is taken.
        /// </summary>
        private const float SettleSeconds = 1.5f;

        /// <summary>The longest anyone waits, whatever else has arrived.</summary>
        private const float MaxTextureWait = 5f;

        /// <summary>
        /// Animator steps run on the clone so it settles into the
        /// standing pose.
        /// </summary>
        private const int FastForwardSteps = 40;

        private static readonly MethodInfo SetupVisEquipment =
            AccessTools.Method(typeof(Humanoid), "SetupVisEquipment");

        private static readonly MethodInfo UpdateVisuals =
            AccessTools.Method(typeof(VisEquipment), "UpdateVisuals");

        /// <summary>
        /// Animator bools set on the clone for a plain standing pose. The
        /// second list are the floats that are set to zero alongside them.
        /// </summary>
        private static readonly (string Name, bool Value)[] StandingBools =
        {
            ("wakeup", false), ("onGround", true), ("inWater", false),
            ("encumbered", false), ("flying", false), ("crouching", false),
            ("blocking", false), ("dead", false), ("falling", false),
            ("skating", false), ("skategliding", false), ("slipping", false),
        };

        private static readonly string[] StandingFloats =
        {
            "forward_speed", "sideway_speed", "turn_speed", "tilt",
        };

        private static readonly int StateF = Animator.StringToHash("statef");
        private static readonly int StateI = Animator.StringToHash("statei");

        /// <summary>
        /// Set through a MaterialPropertyBlock, so it is copied onto the
        /// materials before rendering.
        /// </summary>
        private static readonly int SkinColor = Shader.PropertyToID("_SkinColor");

        /// <summary>
        /// Builds a copy of the player, waits for its textures, renders it
        /// and hands the PNG (or null) to the callback, which is always
        /// called once.
        /// </summary>
        public static IEnumerator Render(Player player, int maxBytes, int maxSide, Action<byte[]> done)
        {
            GameObject clone = null;
            byte[] png = null;
            List<Texture2D> pinned = null;
            try
            {
                // CreateClone returns the holder, not the model; Capture later takes the holder's
                // first child as the model.
                clone = CreateClone(player);
                // A null clone still reaches the finally block, so the callback gets null and is
                // still called once.
                if (clone == null) { yield break; }
                pinned = RequestFullTextures(clone);
                float began = Time.realtimeSinceStartup;
                // The loop waits at least SettleSeconds and at most MaxTextureWait, leaving early
                // after SettleSeconds only once every requested texture is loaded or destroyed.
                while (Time.realtimeSinceStartup - began < SettleSeconds ||
                       (Time.realtimeSinceStartup - began < MaxTextureWait && !pinned.All(LoadedOrGone)))
                {
                    // If the clone or the player is destroyed mid-wait, the render is abandoned;
                    // the finally block still reports null.
                    if (clone == null || player == null) { yield break; }
                    yield return null;
                }

                // A failed capture is logged and leaves png null instead of escaping, so the
                // cleanup and the callback below still run.
                try { png = Capture(clone, maxBytes, maxSide); }
                catch (Exception e) { Plugin.Log.LogError($"Could not render the portrait: {e}"); }
            }
            finally
            {
                // Destroy is deferred to the end of the frame, which is fine here because nothing
                // touches the clone after this point. The material copies made in
                // BakePropertyBlocks are not freed with the clone, so they go with it here.
                if (clone != null)
                {
                    foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r.HasPropertyBlock()) { foreach (var m in r.materials) { UnityEngine.Object.Destroy(m); } }
                    }
                    UnityEngine.Object.Destroy(clone);
                }
                if (pinned != null)
                {
                    foreach (var tex in pinned)
                    {
                        // Clears the mip request set in RequestFullTextures; a texture destroyed
                        // in the meantime is skipped.
                        if (tex != null) { tex.ClearRequestedMipmapLevel(); }
                    }
                }
                // Runs on every exit path, including yield break and exceptions, which keeps the
                // callback to exactly one call.
                done(png);
            }
        }

        /// <summary>
        /// Asks every streamed texture on the clone for its full detail
        /// level, so a still portrait does not come out with the blurry
        /// levels meant for a distant view. The textures are returned so
        /// the request can be cleared afterwards.
        /// </summary>
        private static List<Texture2D> RequestFullTextures(GameObject root)
        {
            // A set, because materials share textures; each texture is requested and later cleared
            // once.
            var all = new HashSet<Texture2D>();
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null) { continue; }
                    foreach (int id in m.GetTexturePropertyNameIDs())
                    {
                        // Only streamed textures carry a requested mip level, so non-streamed and
                        // non-2D textures are skipped.
                        if (!(m.GetTexture(id) is Texture2D t) || !t.streamingMipmaps) { continue; }
                        if (all.Add(t)) { t.requestedMipmapLevel = 0; }
                    }
                }
            }
            return all.ToList();
        }

        /// <summary>
        /// A texture destroyed during the wait counts as done, so it cannot hold the loop until
        /// MaxTextureWait.
        /// </summary>
        private static bool LoadedOrGone(Texture2D t) =>
            t == null || t.IsRequestedMipmapLevelLoaded();

        private static GameObject CreateClone(Player player)
        {
            GameObject holder = null;
            try
            {
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Player prefab not found, no portrait.");
                    return null;
                }

                // Built in an inactive holder so none of the clone's
                // scripts run before all of its parts exist, then moved
                // far from anything the camera could see.
                holder = new GameObject("PlayerCardPortrait");
                holder.SetActive(false);
                // With a prefab parented without keeping its world position, the clone inherits
                // this offset and sits well away from the scene.
                holder.transform.position = new Vector3(0f, 6000f, 0f);

                var go = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
                go.name = "PlayerCardClone";
                // Stripped while the holder is inactive, so removed scripts never get an Awake or
                // OnEnable.
                StripComponents(go);
                // Covers the prefab's own parts; equipment models created later are set again
                // below.
                SetLayer(go.transform, RenderLayer);

                // Activating the holder wakes the clone's ZNetView; the
                // flag keeps it from initialising as a network object.
                ZNetView.m_forceDisableInit = true;
                try { holder.SetActive(true); }
                finally { ZNetView.m_forceDisableInit = false; }

                var vis = go.GetComponent<VisEquipment>();
                if (vis == null)
                {
                    Plugin.Log.LogWarning("Player prefab has no VisEquipment, no portrait.");
                    UnityEngine.Object.Destroy(holder);
                    return null;
                }

                // Calls the player's own method on the clone's VisEquipment, so the clone is
                // dressed exactly as the player.
                SetupVisEquipment.Invoke(player, new object[] { vis, false });

                // Appearance is taken from the player's own network data.
                var zdo = player.GetComponent<ZNetView>()?.GetZDO();
                // Without network data the clone keeps the prefab's default model and colors.
                if (zdo != null)
                {
                    vis.SetModel(zdo.GetInt(ZDOVars.s_modelIndex, 0));
                    // Vector3.one is the fallback, matching the white defaults in CardPayload.
                    vis.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
                    vis.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
                }

                // Updating the visuals creates the equipment models, which
                // are then moved onto the render layer too.
                UpdateVisuals.Invoke(vis, null);
                SetLayer(go.transform, RenderLayer);

                // The player's animator supplies statef and statei; PoseStanding handles a null
                // animator.
                PoseStanding(go, player.GetComponentInChildren<Animator>(), FastForwardSteps);

                return holder;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not build the character copy: {e}");
                if (holder != null) { UnityEngine.Object.Destroy(holder); }
                return null;
            }
        }

        /// <summary>
        /// Sets every clone animator to the standing state and advances
        /// it past the animator's own blend durations.
        ///
        /// The clone would otherwise keep whatever pose the player was in,
        /// so a portrait taken while sitting would come out sitting. The
        /// animator's own statef and statei are copied from the player.
        /// </summary>
        private static void PoseStanding(GameObject clone, Animator source, int steps)
        {
            var animators = clone.GetComponentsInChildren<Animator>();
            foreach (var anim in animators)
            {
                // AlwaysAnimate makes the animator update even though no game camera sees the
                // clone.
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                anim.updateMode = AnimatorUpdateMode.Normal;
                // With root motion off the forced updates cannot move the clone away from its
                // place.
                anim.applyRootMotion = false;

                foreach (var (name, value) in StandingBools)
                {
                    // Each parameter is checked first, because an animator logs a warning for a
                    // parameter it lacks.
                    if (HasParameter(anim, Animator.StringToHash(name), AnimatorControllerParameterType.Bool))
                    {
                        anim.SetBool(name, value);
                    }
                }

                foreach (var name in StandingFloats)
                {
                    if (HasParameter(anim, Animator.StringToHash(name), AnimatorControllerParameterType.Float))
                    {
                        anim.SetFloat(name, 0f);
                    }
                }

                // A type mismatch on either side skips the copy instead of setting a parameter of
                // the wrong type.
                if (source != null && HasParameter(source, StateF, AnimatorControllerParameterType.Float) &&
                    HasParameter(anim, StateF, AnimatorControllerParameterType.Float))
                {
                    anim.SetFloat(StateF, source.GetFloat(StateF));
                }

                if (source != null && HasParameter(source, StateI, AnimatorControllerParameterType.Int) &&
                    HasParameter(anim, StateI, AnimatorControllerParameterType.Int))
                {
                    anim.SetInteger(StateI, source.GetInteger(StateI));
                }
            }

            for (int i = 0; i < steps; i++)
            {
                // 40 steps of 0.2 seconds advance 8 seconds, which lets transitions finish without
                // waiting for real frames.
                foreach (var anim in animators) { anim.Update(0.2f); }
            }
        }

        private static bool HasParameter(Animator anim, int hash, AnimatorControllerParameterType type)
        {
            // Reads the parameter array on every call; this runs a few dozen times per portrait.
            return anim.parameters.Any(p => p.nameHash == hash && p.type == type);
        }

        /// <summary>
        /// What the clone keeps: the components that draw or animate it,
        /// plus any cloth simulation components.
        /// </summary>
        private static bool Keep(Component c)
        {
            if (c is Transform || c is Renderer || c is MeshFilter || c is Animator ||
                c is LODGroup || c is VisEquipment || c is ZNetView || c is ParticleSystem)
            {
                return true;
            }

            // Matched by namespace so the cloth package is not needed at compile time; a type with
            // no namespace counts as empty.
            return (c.GetType().Namespace ?? "").StartsWith("MagicaCloth", StringComparison.Ordinal);
        }

        /// <summary>
        /// Removes everything that is not kept, in rounds: scripts first,
        /// then joints, then the rest, twice, so a component that another
        /// one depended on can go in a later round.
        /// </summary>
        private static void StripComponents(GameObject root)
        {
            // A rule returning 0 lets a component go in that round; 99 keeps it for a later one.
            var rounds = new Func<Component, int>[]
            {
                c => c is MonoBehaviour ? 0 : 99,
                c => c.GetType().Name.Contains("Joint") ? 0 : 99,
                c => 0,
                c => 0,
            };

            foreach (var pass in rounds)
            foreach (var c in root.GetComponentsInChildren<Component>(true))
            {
                // A component destroyed earlier in the same round compares equal to null and is
                // skipped.
                if (c == null || Keep(c)) { continue; }
                if (pass(c) != 0) { continue; }
                // DestroyImmediate, because the clone is activated right after stripping and
                // removed parts must not wake.
                try { UnityEngine.Object.DestroyImmediate(c); }
                catch (Exception) { /* left for a later round */ }
            }
        }

        private static void SetLayer(Transform t, int layer)
        {
            // Recursive, so inactive children change layer too.
            t.gameObject.layer = layer;
            foreach (Transform child in t) { SetLayer(child, layer); }
        }

        /// <summary>
        /// Every renderer of a level below the first that the first does
        /// not share is switched off.
        /// </summary>
        private static void DisableLowerLods(GameObject root)
        {
            foreach (var group in root.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = group.GetLODs();
                // A group with a single level has nothing below the first.
                if (lods.Length < 2) { continue; }

                // A renderer shared by the first level stays on even when lower levels list it as
                // well.
                var keep = new HashSet<Renderer>(lods[0].renderers.Where(r => r != null));
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (var r in lods[i].renderers)
                    {
                        if (r != null && !keep.Contains(r)) { r.enabled = false; }
                    }
                }
            }
        }

        /// <summary>
        /// A MaterialPropertyBlock is per renderer state rather than per
        /// material, so its value is copied onto the material where a
        /// later render can see it. Only the skin color is copied, and
        /// only onto a material that already has it.
        /// </summary>
        private static void BakePropertyBlocks(GameObject root)
        {
            var block = new MaterialPropertyBlock();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // GetPropertyBlock overwrites the reused block, so values from an earlier renderer
                // never carry over.
                if (!r.HasPropertyBlock()) { continue; }
                r.GetPropertyBlock(block);
                if (!block.HasColor(SkinColor)) { continue; }
                var color = block.GetColor(SkinColor);
                // materials, not sharedMaterials, gives this renderer its own copies, so the
                // shared assets stay unchanged.
                foreach (var m in r.materials)
                {
                    if (m != null && m.HasProperty(SkinColor)) { m.SetColor(SkinColor, color); }
                }
            }
        }

        private static byte[] Capture(GameObject holder, int maxBytes, int maxSide)
        {
            // The holder's first child is the clone instantiated in CreateClone.
            var model = holder.transform.GetChild(0).gameObject;

            DisableLowerLods(model);
            BakePropertyBlocks(model);

            // The clone was posed once, at creation, some frames
            // before this runs, so it is posed again.
            PoseStanding(model, Player.m_localPlayer != null ? Player.m_localPlayer.GetComponentInChildren<Animator>() : null, 10);

            int ss = Plugin.Supersampling.Value;
            // Each side is capped by maxSide independently, so the aspect ratio can change when
            // one side is capped.
            int width = Mathf.Min(Plugin.Width.Value, maxSide);
            int height = Mathf.Min(Plugin.Height.Value, maxSide);

            var request = new RenderManager.RenderRequest(model)
            {
                Rotation = Quaternion.Euler(Plugin.Pitch.Value, Plugin.Yaw.Value, 0f),
                Width = width * ss,
                Height = height * ss,
                ParticleSimulationTime = 1.0f,
            };

            Sprite sprite;
            using (new PortraitLighting())
            {
                sprite = RenderManager.Instance.Render(request);
            }
            if (sprite == null || sprite.texture == null)
            {
                Plugin.Log.LogWarning("The renderer returned nothing.");
                return null;
            }

            var rendered = sprite.texture;
            Color32[] pixels;
            // The rendered sprite and texture are freed even if the pixel read fails.
            try { pixels = rendered.GetPixels32(); }
            finally
            {
                UnityEngine.Object.Destroy(sprite);
                UnityEngine.Object.Destroy(rendered);
            }

            var scale = 1.0f;
            // Six tries scaling by 0.8 each time; the last try is about 0.33 of full size, e.g.
            // 512 becomes 168.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // Never below 64 pixels per side, so the last tries can produce the same size.
                int w = Mathf.Max(64, Mathf.RoundToInt(width * scale));
                int h = Mathf.Max(64, Mathf.RoundToInt(height * scale));
                // The source is always the full supersampled image, so each try resamples once
                // from the original.
                var png = Encode(Resample(pixels, width * ss, height * ss, w, h), w, h);
                // The first encoding that fits is returned, which is also the largest that fits.
                if (png.Length <= maxBytes) { return png; }

                Plugin.Log.LogInfo($"Portrait {w}x{h} is {png.Length / 1024} KB, trying smaller.");
                // The area shrinks to 0.64 each time, so the PNG shrinks roughly that much as
                // well.
                scale *= 0.8f;
            }

            Plugin.Log.LogWarning("Could not make the portrait small enough, not sent.");
            return null;
        }

        private static byte[] Encode(Color32[] pixels, int w, int h)
        {
            // Mipmaps are off because only the PNG is used.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            try
            {
                tex.SetPixels32(pixels);
                tex.Apply(false);
                return tex.EncodeToPNG();
            }
            finally
            {
                UnityEngine.Object.Destroy(tex);
            }
        }

        private static Color32[] Resample(Color32[] src, int sw, int sh, int dw, int dh)
        {
            // Same size in and out means no work; the array is returned as is.
            if (sw == dw && sh == dh)
            {
                return src;
            }

            var dst = new Color32[dw * dh];
            for (int y = 0; y < dh; y++)
            {
                // Box filter: the output pixel averages source rows from sy0 up to but not
                // including sy1; 1024 to 256 gives 4 rows each.
                int sy0 = y * sh / dh;
                // At least one source row even when enlarging, so no block is empty.
                int sy1 = Math.Max(sy0 + 1, (y + 1) * sh / dh);
                for (int x = 0; x < dw; x++)
                {
                    int sx0 = x * sw / dw;
                    int sx1 = Math.Max(sx0 + 1, (x + 1) * sw / dw);

                    // Weighted by alpha, so a dark edge does not halo the
                    // figure against a light card.
                    long r = 0, g = 0, b = 0, a = 0, n = 0;
                    for (int yy = sy0; yy < sy1; yy++)
                    {
                        int row = yy * sw;
                        for (int xx = sx0; xx < sx1; xx++)
                        {
                            var p = src[row + xx];
                            // Each channel is weighted by its alpha; the result's alpha is the
                            // plain mean over n.
                            r += p.r * p.a; g += p.g * p.a; b += p.b * p.a; a += p.a; n++;
                        }
                    }

                    // A fully transparent block becomes transparent black, which also avoids
                    // dividing by zero.
                    dst[y * dw + x] = a == 0
                        ? new Color32(0, 0, 0, 0)
                        : new Color32((byte)(r / a), (byte)(g / a), (byte)(b / a), (byte)(a / n));
                }
            }
            return dst;
        }

        /// <summary>
        /// Lighting for the portrait while it renders: no fog, a flat
        /// ambient, the game's lights that reach the render layer switched
        /// off and two directional lights of its own. Everything is put
        /// back on Dispose.
        /// </summary>
        private sealed class PortraitLighting : IDisposable
        {
            private readonly bool _fog;
            private readonly AmbientMode _ambientMode;
            private readonly Color _ambientLight;
            private readonly float _ambientIntensity;
            private readonly List<Light> _disabled = new List<Light>();
            private readonly List<GameObject> _created = new List<GameObject>();

            public PortraitLighting()
            {
                // Every global setting is saved before changing it, so Dispose can put it back.
                _fog = RenderSettings.fog;
                _ambientMode = RenderSettings.ambientMode;
                _ambientLight = RenderSettings.ambientLight;
                _ambientIntensity = RenderSettings.ambientIntensity;

                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                float ambient = Plugin.Ambient.Value;
                RenderSettings.ambientLight = new Color(ambient, ambient, ambient, 1f);
                RenderSettings.ambientIntensity = 1f;

                int layerMask = 1 << RenderLayer;
                foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    // A light that reaches only this layer is left on, since it lights nothing but
                    // portraits.
                    if (light.enabled && (light.cullingMask & layerMask) != 0 && light.cullingMask != layerMask)
                    {
                        light.enabled = false;
                        _disabled.Add(light);
                    }
                }

                AddLight(Quaternion.Euler(35f, 150f, 0f), Plugin.KeyLight.Value);
                AddLight(Quaternion.Euler(20f, -20f, 0f), Plugin.RimLight.Value);
            }

            private void AddLight(Quaternion rotation, float intensity)
            {
                // An intensity of zero or below adds no light at all, rather than an unlit one.
                if (intensity <= 0f) { return; }

                var go = new GameObject("PlayerCardLight");
                go.transform.rotation = rotation;
                var light = go.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = intensity;
                light.shadows = LightShadows.None;
                // The culling mask keeps these lights off the rest of the scene during this
                // render.
                light.cullingMask = 1 << RenderLayer;
                _created.Add(go);
            }

            public void Dispose()
            {
                foreach (var go in _created)
                {
                    // DestroyImmediate, so the lights cannot take part in a render later in the
                    // same frame.
                    UnityEngine.Object.DestroyImmediate(go);
                }
                foreach (var light in _disabled)
                {
                    // A light destroyed during the render is skipped.
                    if (light != null) { light.enabled = true; }
                }
                RenderSettings.fog = _fog;
                RenderSettings.ambientMode = _ambientMode;
                RenderSettings.ambientLight = _ambientLight;
                RenderSettings.ambientIntensity = _ambientIntensity;
            }
        }
    }
}
