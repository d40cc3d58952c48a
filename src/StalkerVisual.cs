/*
 * Replaces a character's rendered body with a skinned mesh built from embedded resources, and adds
 * a few related effects. StalkerVisual hides the character's own renderers and builds bones,
 * materials and meshes from a binary resource stream and an embedded texture. Each LateUpdate it
 * then re-poses the bones, either from ragdoll body-part positions or, in airport mode, from
 * animated offsets of the stored rest anchors. On any failure it restores the hidden renderers and
 * destroys everything it created. The other classes fade a colour grade from a room-wide end time,
 * fade and suppress an ambience track, and filter renderers and materials that count as world
 * surfaces.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakStalker
{
    /// <summary>
    /// Owns every object it creates (root, meshes, materials, texture) and destroys them in
    /// Cleanup. The ready flag keeps LateUpdate from posing until Initialize has finished.
    /// </summary>
    public sealed class StalkerVisual : MonoBehaviour
    {
        Character character;
        ManualLogSource log;
        GameObject root;
        Renderer[] originals;
        /// <summary>
        /// Holds each original renderer's forceRenderingOff value from before attachment, so
        /// Cleanup restores the prior state instead of forcing all renderers on.
        /// </summary>
        bool[] hidden;
        /// <summary>
        /// bones, anchors and names share one index per model bone. anchors are the rest positions,
        /// and names must parse as BodypartType in Part.
        /// </summary>
        Transform[] bones;
        Vector3[] anchors;
        string[] names;
        Material[] materials;
        /// <summary>
        /// Holds emission colours captured after material setup. SetAirportFade scales from these,
        /// so repeated fades never compound.
        /// </summary>
        Color[] originalEmissions;
        Texture2D texture;
        bool ready;
        bool airportPose;
        float skinBrightness = 1.35f;
        float shadowFill = 0.045f;
        readonly List<Mesh> meshes = new List<Mesh>();
        float ghostFade = 1;
        bool gateSpasm;

        /// <summary>
        /// Turning the spasm on switches every material that has _Surface to alpha blending and
        /// fades to zero, which also forces the renderers off. Turning it off only clears the flag:
        /// the materials stay transparent and the fade stays where it is.
        /// </summary>
        internal void SetGateSpasm(bool value)
        {
            gateSpasm = value;
            if (value && materials != null)
            {
                foreach (Material material in materials)
                {
                    if (material.HasProperty("_Surface"))
                    {
                        material.SetFloat("_Surface", 1);
                        material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                        material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                        material.SetFloat("_ZWrite", 0);
                        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        // Queue 3000 is above the 2500 limit in
                        // WorldSurfaceFilter.MaterialEligible, so these materials fail that check.
                        material.renderQueue = 3000;
                    }
                }

                SetAirportFade(0);
            }
        }

        /// <summary>
        /// airportPose is set before Initialize, so with a null character there are no originals to
        /// hide, and Pose takes the PoseAirport branch instead of calling Part.
        /// </summary>
        public void InitializeAirport(ManualLogSource logger)
        {
            airportPose = true;
            Initialize(null, logger);
        }

        /// <summary>
        /// Config values are read first because skinBrightness and shadowFill are baked into the
        /// materials while the model is parsed.
        /// </summary>
        public void Initialize(Character c, ManualLogSource logger)
        {
            character = c; log = logger;
            if (Plugin.Instance)
            {
                skinBrightness = Plugin.Instance.Config.Bind("Appearance", "SkinBrightness", 1.35f, new ConfigDescription(
                    "Skin brightness multiplier; helps the model remain readable in game.",
                    new AcceptableValueRange<float>(0.7f, 2f))).Value;
                shadowFill = Plugin.Instance.Config.Bind("Appearance", "ShadowFill", 0.045f, new ConfigDescription(
                    "Subtle skin emission in deep shadows. Zero disables it; does not change airport lighting.",
                    new AcceptableValueRange<float>(0f, 0.15f))).Value;
            }
            try
            {
                // With no character the array is empty, so nothing is hidden or restored.
                originals = character ? character.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
                hidden = new bool[originals.Length];
                for (int i = 0; i < originals.Length; i++) hidden[i] = originals[i].forceRenderingOff;
                // Unlit/Color lacks the URP properties, so the HasProperty checks below simply
                // skip those settings.
                Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Simple Lit") ?? Shader.Find("Unlit/Color");
                if (!shader) throw new Exception("Missing skin shader");
                // A missing resource yields a null stream, and s.Length then throws into the
                // catch, which cleans up.
                using (var s = GetType().Assembly.GetManifestResourceStream("PeakStalker.Skin.png"))
                {
                    byte[] bytes = new byte[s.Length]; new BinaryReader(s).Read(bytes, 0, bytes.Length);
                    // The 2×2 size is replaced by LoadImage. The texture keeps mipmaps and repeats
                    // its UVs.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, true); texture.wrapMode = TextureWrapMode.Repeat;
                    // LoadImage is found by reflection, binding the three-argument overload at run
                    // time; it returns false on undecodable data, which aborts attachment.
                    var load = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                    if (!(bool)load.Invoke(null, new object[] { texture, bytes, false })) throw new Exception("Skin decoding failed");
                }
                // Root exists before parsing so bones can parent to it. If parsing fails, Cleanup
                // destroys it together with any partial children.
                root = new GameObject("PeakStalker_Mimic_v4");
                using (var b = new BinaryReader(GetType().Assembly.GetManifestResourceStream("PeakStalker.Mimic.model")))
                {
                    if (b.ReadInt32() != 0x34534D50) throw new Exception("Invalid model");
                    // Each bone record is a length-prefixed UTF-8 name followed by three floats
                    // for its anchor.
                    int count = b.ReadInt32(); bones = new Transform[count]; anchors = new Vector3[count]; names = new string[count];
                    Matrix4x4[] pose = new Matrix4x4[count];
                    for (int i = 0; i < count; i++)
                    {
                        int length = b.ReadInt32(); names[i] = Encoding.UTF8.GetString(b.ReadBytes(length)); anchors[i] = V(b);
                        bones[i] = new GameObject(names[i]).transform; bones[i].SetParent(root.transform, false);
                        // Bind poses are pure inverse translations, so each bone's rest frame is
                        // its anchor with identity rotation and unit scale.
                        pose[i] = Matrix4x4.TRS(anchors[i], Quaternion.identity, Vector3.one).inverse;
                    }
                    // Each material record is three colour floats and an int kind. Kinds 1 and 7
                    // are core: they are brightened, textured and given shadow-fill emission.
                    int matCount = b.ReadInt32(); originalEmissions = new Color[matCount]; materials = new Material[matCount];
                    for (int m = 0; m < matCount; m++)
                    {
                        Color color = new Color(b.ReadSingle(), b.ReadSingle(), b.ReadSingle());
                        int kind = b.ReadInt32();
                        bool core = kind == 1 || kind == 7;
                        if (core)
                        {
                            // For example, with brightness 1.35 a channel of 0.6 becomes 0.81,
                            // while 0.8 would give 1.08 and is clamped to 1.
                            color.r = Mathf.Clamp01(color.r * skinBrightness);
                            color.g = Mathf.Clamp01(color.g * skinBrightness);
                            color.b = Mathf.Clamp01(color.b * skinBrightness);
                        }

                        var mat = new Material(shader);
                        materials[m] = mat;
                        mat.color = color;
                        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
                        // Kind 7 is matched before core, so core falls through to 0.08 only for
                        // kind 1. Any other kind not listed gets 0.17.
                        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", kind == 7 ? 0.86f : kind == 6 ? 0.96f : kind == 5 ? 0.32f : kind == 4 ? 0.72f : kind == 3 ? 0.93f : kind == 2 ? 0.9f : core ? 0.08f : 0.17f);
                        if (core && mat.HasProperty("_EmissionColor"))
                        {
                            // A channel of 0.81 with fill 0.045 emits about 0.036. A fill of zero
                            // still enables the keyword, but the emission is black.
                            mat.SetColor("_EmissionColor", new Color(color.r * shadowFill, color.g * shadowFill, color.b * shadowFill, 1f));
                            mat.EnableKeyword("_EMISSION");
                        }

                        // Kind 4 is never core, so this emission never overwrites the shadow fill.
                        if (kind == 4 && mat.HasProperty("_EmissionColor"))
                        {
                            mat.SetColor("_EmissionColor", new Color(color.r * .07f, color.g * .07f, color.b * .07f, 1f));
                            mat.EnableKeyword("_EMISSION");
                        }

                        if (core)
                        {
                            mat.mainTexture = texture;
                            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", texture);
                        }
                    }

                    // Runs after all emission setup, storing black for shaders that lack the
                    // property.
                    for (int m = 0; m < matCount; m++) originalEmissions[m] = materials[m].HasProperty("_EmissionColor") ? materials[m].GetColor("_EmissionColor") : Color.black;
                    // In airport mode the materials start transparent, so the alpha set by
                    // SetAirportFade is visible.
                    if (airportPose)
                    {
                        foreach (Material material in materials)
                        {
                            if (material.HasProperty("_Surface"))
                            {
                                material.SetFloat("_Surface", 1);
                                material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                                material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                                material.SetFloat("_ZWrite", 0);
                                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                                material.renderQueue = 3000;
                            }
                        }
                    }
                    // Each mesh record holds a vertex count, then separate blocks for positions,
                    // normals, UV pairs, four bone indices per vertex and four weights per vertex.
                    int meshCount = b.ReadInt32();
                    for (int part = 0; part < meshCount; part++)
                    {
                        int vertexCount = b.ReadInt32(); Vector3[] vertices=new Vector3[vertexCount]; Vector3[] normals=new Vector3[vertexCount]; Vector2[] uvs=new Vector2[vertexCount]; BoneWeight[] weights=new BoneWeight[vertexCount];
                        for(int i=0;i<vertexCount;i++)vertices[i]=V(b); for(int i=0;i<vertexCount;i++)normals[i]=V(b); for(int i=0;i<vertexCount;i++)uvs[i]=new Vector2(b.ReadSingle(),b.ReadSingle());
                        for(int i=0;i<vertexCount;i++){weights[i].boneIndex0=b.ReadInt32();weights[i].boneIndex1=b.ReadInt32();weights[i].boneIndex2=b.ReadInt32();weights[i].boneIndex3=b.ReadInt32();}
                        for(int i=0;i<vertexCount;i++){weights[i].weight0=b.ReadSingle();weights[i].weight1=b.ReadSingle();weights[i].weight2=b.ReadSingle();weights[i].weight3=b.ReadSingle();}
                        // UInt32 indices allow more than 65535 vertices. Every mesh shares the
                        // same bindpose array.
                        var mesh = new Mesh(); meshes.Add(mesh); mesh.name="Mimic sculpt "+part; mesh.indexFormat=IndexFormat.UInt32; mesh.vertices=vertices; mesh.normals=normals; mesh.uv=uvs; mesh.boneWeights=weights; mesh.bindposes=pose;
                        int sub=b.ReadInt32(); mesh.subMeshCount=sub; Material[] usedMaterials=new Material[sub];
                        // Each submesh reads a material index into materials, an index count and
                        // the indices. An out-of-range material index throws into the catch.
                        for(int s=0;s<sub;s++){usedMaterials[s]=materials[b.ReadInt32()];int ic=b.ReadInt32();int[] tri=new int[ic];for(int i=0;i<ic;i++)tri[i]=b.ReadInt32();mesh.SetTriangles(tri,s);}
                        var surface=new GameObject("Mimic surface "+part); surface.transform.SetParent(root.transform,false);
                        // rootBone needs at least one bone. The large fixed local bounds keep the
                        // mesh from being culled as the bones move far from the root.
                        var renderer=surface.AddComponent<SkinnedMeshRenderer>(); renderer.sharedMesh=mesh; renderer.sharedMaterials=usedMaterials; renderer.bones=bones; renderer.rootBone=bones[0]; renderer.updateWhenOffscreen=true; renderer.localBounds=new Bounds(Vector3.zero,Vector3.one*20);
                    }
                }
                // The first pose runs before the originals are hidden. If it throws, for example
                // because a body part is missing, the catch runs while the character is still
                // visible.
                Pose(); ready = true;
                foreach (var r in originals) if (r) r.forceRenderingOff = true;
                log.LogInfo("Mimic v4 sculpt attached to Scoutmaster ragdoll.");
            }
            catch (Exception ex)
            {
                // Disabling the component stops LateUpdate from ever posing a half-built rig.
                Cleanup(); log.LogError("Mimic could not attach; original model restored. " + ex); enabled = false; }
        }

        /// <summary>
        /// Reads three consecutive floats as x, y, z.
        /// </summary>
        static Vector3 V(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        /// <summary>
        /// Enum.Parse throws if a bone name is not a BodypartType member. A missing "Mid" part is
        /// placed 44% of the way from bone 0 to bone 2: with those at y=0 and y=1 it sits at
        /// y=0.44.
        /// </summary>
        Vector3 Part(int i)
        {
            var type = (BodypartType)Enum.Parse(typeof(BodypartType), names[i]);
            Bodypart part;
            if (character.refs.ragdoll.partDict.TryGetValue(type, out part) && part != null) return part.transform.position;
            if (names[i] == "Mid") return Vector3.Lerp(Part(0), Part(2), .44f);
            throw new Exception("Body part unavailable: " + names[i]);
        }
        /// <summary>
        /// Sets alpha on the base colour and scales emission from the stored originals. At level
        /// 0.5, for example, emission is half its original value.
        /// </summary>
        internal void SetAirportFade(float level)
        {
            ghostFade = Mathf.Clamp01(level);
            if (materials != null)
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    Color color = material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : material.color;
                    color.a = ghostFade;
                    material.color = color;
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
                    if (originalEmissions != null && material.HasProperty("_EmissionColor"))
                        material.SetColor("_EmissionColor", originalEmissions[i] * ghostFade);
                }

            // Below 0.01 all of root's renderers are forced off instead of drawing a nearly
            // invisible body.
            if (root) foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>()) renderer.forceRenderingOff = ghostFade < .01f;
        }

        void Pose()
        {
            if (airportPose)
            {
                PoseAirport();
                return;
            }
            // Resolves every bone's live world position from the ragdoll each frame.
            Vector3[] world = new Vector3[bones.Length]; for (int i = 0; i < world.Length; i++) world[i] = Part(i);
            // forward runs from bone 0 to bone 2 and side from bone 4 to bone 7. Their cross
            // product gives the body normal.
            Vector3 forward = (world[2] - world[0]).normalized; Vector3 side = (world[7] - world[4]).normalized; Vector3 normal = Vector3.Cross(side, forward).normalized;
            // Coincident or parallel points normalize to zero. The frame is then skipped, and the
            // bones keep last frame's transforms.
            if (forward.sqrMagnitude < .5f || normal.sqrMagnitude < .5f) return;
            // The model's z axis maps to the body normal and its y axis to the 0→2 direction.
            Quaternion basis = Quaternion.LookRotation(normal, forward);
            // For example, a live 0→2 distance of 1.8 against a rest distance of 1.2 gives 1.5. A
            // live distance of 4 would give 3.33, which is clamped to 2.5.
            float scale = Mathf.Clamp(Vector3.Distance(world[2], world[0]) / Vector3.Distance(anchors[2], anchors[0]), .4f, 2.5f);
            if (gateSpasm)
            {
                // PhotonNetwork.Time is the room-shared clock, so every client sees the same spasm
                // phase.
                float seconds = (float)PhotonNetwork.Time;
                // Raising to the tenth power keeps snap near zero except for brief peaks. A sine
                // of 0.9 gives about 0.35, while 0.5 gives about 0.001.
                float snap = Mathf.Pow(Mathf.Max(0, Mathf.Sin(seconds * 2.3f)), 10);
                float shake = Mathf.Sin(seconds * 19 + Mathf.Sin(seconds * 3.7f) * 3) * snap;
                world[2] += normal * (.18f + snap * .12f) * scale;
                world[3] += side * (shake * .14f) * scale + normal * (.15f - snap * .12f) * scale;
                for (int i = 0; i < 2; i++)
                {
                    // Bones 5/6 and 8/9 are the two upper/lower pairs. Each pair gets its own
                    // frequency and phase.
                    int upper = i == 0 ? 5 : 8, lower = i == 0 ? 6 : 9;
                    float kick = seconds * (i == 0 ? 3.1f : 4.3f) + i * 2.1f;
                    world[upper] += forward * (.3f + .12f * Mathf.Sin(kick)) * scale + normal * .32f * scale;
                    world[lower] += forward * (1.1f + .18f * Mathf.Sin(kick) + shake * .13f) * scale + normal * (.65f + .13f * Mathf.Cos(kick * 1.7f)) * scale;
                }
            }
            root.transform.position = world[0];
            // Each non-negative entry names the bone this one aims at. For -1 entries, bone 3
            // keeps the basis and the others copy the previous bone's rotation, which has already
            // been set this pass.
            int[] lookStart = { 2, 2, 3, -1, 5, 6, -1, 8, 9, -1, 11, 12, -1, 14, 15, -1 };
            for (int i = 0; i < bones.Length; i++)
            {
                Quaternion rotation = basis;
                if (lookStart[i] >= 0)
                {
                    Vector3 outward = world[lookStart[i]] - world[i];
                    // Rotates the rest direction, expressed under the basis, onto the live
                    // direction. Segments shorter than 0.01 units keep the plain basis.
                    if (outward.sqrMagnitude > .0001f) rotation = Quaternion.FromToRotation(basis * (anchors[lookStart[i]] - anchors[i]), outward) * basis;
                }
                else if (i == 3) rotation = basis;
                else rotation = bones[i - 1].rotation;
                if (gateSpasm && i == 3)
                {
                    float seconds = (float)PhotonNetwork.Time, snap = Mathf.Pow(Mathf.Max(0, Mathf.Sin(seconds * 2.3f)), 10);
                    // Bone 3 gets an extra wobble whose strength follows the same snap peaks as
                    // the body offsets.
                    rotation *= Quaternion.Euler(-15 + snap * 22, Mathf.Sin(seconds * 17) * snap * 24, 20 + Mathf.Sin(seconds * 21) * snap * 32);
                }

                // Every bone gets the same uniform scale, so the mesh grows or shrinks with the
                // body's size.
                bones[i].position = world[i]; bones[i].rotation = rotation; bones[i].localScale = Vector3.one * scale;
            }
        }

        void PoseAirport()
        {
            root.transform.position = transform.position;
            // Anchors are cloned so the per-frame offsets never accumulate into the rest data.
            Vector3[] pose = (Vector3[])anchors.Clone();
            // Unscaled time keeps the animation running even when the time scale is zero.
            float seconds = Time.unscaledTime;
            for (int arm = 0; arm < 2; arm++)
            {
                int upper = arm == 0 ? 5 : 8;
                int lower = arm == 0 ? 6 : 9;
                // Adding π puts the two arms half a cycle apart.
                float swing = seconds * 2.1f + arm * Mathf.PI;
                pose[upper].y += .42f + .16f * Mathf.Sin(swing);
                pose[upper].z += .28f;
                pose[lower].y += 1.75f + .28f * Mathf.Sin(swing);
                pose[lower].z += .6f;
            }
            // The lift ranges from 0 to 0.65 and applies only during the positive half of the
            // sine. It shifts every bone equally.
            float chin = Mathf.Max(0, Mathf.Sin(seconds * .9f)) * .65f;
            int[] look = { 2, 2, 3, -1, 5, 6, -1, 8, 9, -1, 11, 12, -1, 14, 15, -1 };
            for (int i = 0; i < bones.Length; i++)
            {
                Vector3 point = pose[i] + Vector3.up * chin;
                // Rotations are built relative to this component's rotation, composing local-space
                // aiming on top of it.
                Quaternion rotation = transform.rotation;
                if (look[i] >= 0)
                    rotation *= Quaternion.FromToRotation(anchors[look[i]] - anchors[i], pose[look[i]] - pose[i]);
                else if (i == 3)
                    rotation *= Quaternion.Euler(-6, Mathf.Sin(seconds * 2.2f) * 8, Mathf.Sin(seconds * 1.3f) * 6);
                else rotation = bones[i - 1].rotation;
                // Local pose points go through this transform into world space. Scale uses only
                // the x component of lossyScale.
                bones[i].position = transform.TransformPoint(point);
                bones[i].rotation = rotation;
                bones[i].localScale = Vector3.one * transform.lossyScale.x;
            }
        }

        void LateUpdate()
        {
            // LateUpdate runs after every Update, so the ragdoll positions read in Pose are from
            // this frame.
            if (!ready) return;
            try { Pose(); }
            catch (Exception ex)
            {
                // Clearing ready first prevents any further posing even if Cleanup itself throws.
                ready = false;
                Cleanup();
                log.LogWarning("Mimic rig detached safely: " + ex.Message);
                enabled = false;
            }
        }

        /// <summary>
        /// Every step checks for null or destroyed objects, so repeated calls from the catch blocks
        /// and OnDestroy do no harm. Each call puts the original renderers back to their recorded
        /// states.
        /// </summary>
        void Cleanup()
        {
            if (originals != null) for (int i = 0; i < originals.Length; i++) if (originals[i]) originals[i].forceRenderingOff = hidden[i];
            if (root) Destroy(root);
            foreach (Mesh m in meshes) if (m) Destroy(m);
            meshes.Clear();
            if (materials != null) foreach (Material m in materials) if (m) Destroy(m);
            if (texture) Destroy(texture);
        }

        void OnDestroy() { Cleanup(); }
    }

    /// <summary>
    /// Drives a colour-grade effect from a room property that holds an end time in
    /// PhotonNetwork.Time seconds.
    /// </summary>
    internal sealed class SuperRampageEffects : MonoBehaviour
    {
        readonly AirportColorGrade grade = new AirportColorGrade();
        float level;
        bool captured;

        void Update()
        {
            Character self = Character.localCharacter;
            double end = 0;
            // The end time is read only while the local character is in play and not dead, a
            // ghost, in the airport or in game over. Otherwise end stays 0 and the effect fades
            // out.
            if (PhotonNetwork.InRoom && HauntedSession.Unlocked && self && !self.inAirport && !self.gameOver &&
                self.data != null && !self.data.dead && !self.IsGhost &&
                PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(HauntedSession.SuperKey, out object value) &&
                value is double seconds) end = seconds;
            float target = (float)(end - PhotonNetwork.Time) > 0 ? 1 : 0;
            // The photosensitivity setting caps the effect at 30% strength.
            if (GUIManager.instance && GUIManager.instance.photosensitivity) target *= .3f;
            // Moves at 0.5 per second, so a full fade takes two seconds, and the 0.3 cap is
            // reached in 0.6 seconds.
            level = Mathf.MoveTowards(level, target, Time.unscaledDeltaTime / 2);
            if (level > 0)
            {
                // Captures once, on the first nonzero level, so Restore returns the state from
                // before the effect began.
                if (!captured) { grade.Capture(); captured = true; }
                grade.Apply(level);
            }
            else if (captured) { grade.Restore(); captured = false; }
        }

        void OnGUI() { if (captured) grade.DrawFallback(); }
        void OnDestroy() { grade.Restore(); }
    }

    /// <summary>
    /// A Harmony prefix. Returning false skips the original Update entirely while silencing is on.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(MyresAmbience), "Update")]
    internal static class VanillaProximityAudio
    {
        /// <summary>
        /// Maps each faded source to the volume it had before fading started.
        /// </summary>
        static readonly Dictionary<AudioSource, float> volumes = new Dictionary<AudioSource, float>();
        static bool Prefix(MyresAmbience __instance)
        {
            AudioSource audio = __instance.fearMusic;
            if (!Plugin.SilenceNativeAudio)
            {
                // When silencing is off, each stored volume is restored once and the original
                // Update runs again.
                if (audio && volumes.ContainsKey(audio)) { audio.volume = volumes[audio]; volumes.Remove(audio); }
                return true;
            }
            if (audio)
            {
                // The volume is recorded only the first time, so the pre-fade value survives
                // across frames of fading.
                if (!volumes.ContainsKey(audio)) volumes.Add(audio, audio.volume);
                // Fades at 0.4 per second, so a volume of 1 reaches 0 in 2.5 seconds.
                audio.volume = Mathf.MoveTowards(audio.volume, 0, Time.unscaledDeltaTime / 2.5f);
            }
            return false;
        }

        /// <summary>
        /// Resets every recorded source, skipping destroyed ones, and forgets them all.
        /// </summary>
        internal static void Restore()
        {
            foreach (var pair in volumes) if (pair.Key) pair.Key.volume = pair.Value;
            volumes.Clear();
        }
    }

    internal static class WorldSurfaceFilter
    {
        /// <summary>
        /// Rejects disabled or inactive renderers.
        /// </summary>
        internal static bool Eligible(MeshRenderer renderer)
        {
            if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) return false;
            // GetComponentInParent also checks the renderer's own object, so character, camera and
            // canvas objects are rejected along with their children.
            if (renderer.GetComponentInParent<Character>() ||
                renderer.GetComponentInParent<Camera>() ||
                renderer.GetComponentInParent<Canvas>()) return false;
            string layer = LayerMask.LayerToName(renderer.gameObject.layer);
            if (layer == "UI") return false;
            // Walks from the renderer up to the scene root, testing each name case-insensitively.
            for (var parent = renderer.transform; parent; parent = parent.parent)
            {
                string name = parent.name.ToLowerInvariant();
                if (name.Contains("fullscreen") || name.Contains("screenquad") ||
                    name.Contains("cameraoverlay") || name.Contains("postprocess") ||
                    name.Contains("skybox") || name.Contains("fogplane")) return false;
            }
            return true;
        }

        internal static bool MaterialEligible(Material material)
        {
            // Queues above 2500 are rejected, which includes the 3000 used by the transparent
            // StalkerVisual materials.
            if (!material || !material.shader || material.renderQueue > 2500) return false;
            string shader = material.shader.name.ToLowerInvariant();
            if (shader.Contains("hidden/") || shader.Contains("sky") ||
                shader.Contains("particle") || shader.Contains("ui/") ||
                shader.Contains("screen") || shader.Contains("mirror")) return false;
            string mode = material.GetTag("RenderType", false, "");
            if (mode == "Transparent") return false;
            // Any material that samples a RenderTexture in any slot is excluded.
            foreach (string property in material.GetTexturePropertyNames())
                if (material.GetTexture(property) is RenderTexture) return false;
            return true;
        }

        /// <summary>
        /// Unlike MaterialEligible, there is no queue or RenderType check, but glass shaders are
        /// excluded. The material must be nearly opaque, and a material with no colour property
        /// counts as white, which passes.
        /// </summary>
        internal static bool SecondaryEligible(Material material)
        {
            if (!material || !material.shader) return false;
            string shader = material.shader.name.ToLowerInvariant();
            if (shader.Contains("hidden/") || shader.Contains("sky") ||
                shader.Contains("particle") || shader.Contains("ui/") ||
                shader.Contains("screen") || shader.Contains("mirror") ||
                shader.Contains("glass")) return false;
            foreach (string property in material.GetTexturePropertyNames())
                if (material.GetTexture(property) is RenderTexture) return false;
            Color color = material.HasProperty("_BaseColor")
                ? material.GetColor("_BaseColor")
                : material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white;
            return color.a >= .99f;
        }
    }
}
