/*
 * Freezes the airport's reflection surfaces into CPU-side textures and corrupts them over a timed
 * event, while also driving scenery decay, colour grade, sound and a gate encounter. Update
 * watches whether the local character is in the airport and starts the event on the test key, or
 * after the configured delay when offline or hosting. It then redraws the frozen images at most
 * eight times a second, and LateUpdate drives lighting and grade every frame. Dispatch acts
 * locally and, on the master client, broadcasts the decision over Photon, which OnEvent validates
 * before acting. Capture snapshots each mirror through Freeze, the Harmony prefixes below skip
 * mirror updates for frozen scripts, and Restore or Cancel undo all of it.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace PeakStalker {
    public sealed class HauntedMirror : MonoBehaviour, IOnEventCallback {
        /// <summary>
        /// Photon event code used by both Dispatch and OnEvent; Tag travels as the first payload
        /// element and must match exactly on receipt.
        /// </summary>
        private const byte EventCode = 190;
        private const string Tag = "local.peak.stalker.mirror.v5.2";
        private readonly AirportDecay surroundings=new AirportDecay();
        private readonly AirportColorGrade grade=new AirportColorGrade();
        private readonly GateEncounter gate=new GateEncounter();
        private readonly AirportSoundscape soundscape=new AirportSoundscape();
        /// <summary>
        /// Set in Initialize and cleared in OnDestroy; the static Blocks reads it from the Harmony
        /// prefixes.
        /// </summary>
        internal static HauntedMirror Instance;
        /// <summary>
        /// Per-surface state kept so Restore can undo it: original materials and the camera's prior
        /// enabled flag. source holds the captured pixels, output the redrawn result, monster the
        /// optional apparition layer, and mask flags player pixels; each array has width*height
        /// entries.
        /// </summary>
        private sealed class Frozen {
            internal Behaviour script; internal Camera camera; internal bool cameraEnabled;
            internal Renderer renderer; internal Material[] original; internal Material[] clones;
            internal Texture2D image; internal Color32[] source, output, monster; internal bool[] mask; internal int width, height;
        }
        /// <summary>
        /// Freeze rejects a renderer already in this list, so each surface appears once.
        /// </summary>
        private readonly List<Frozen> frozen = new List<Frozen>();
        private ConfigEntry<bool> enabledSetting; private ConfigEntry<bool> lightsOut; private ConfigEntry<bool> roomDecay; private ConfigEntry<bool> apparition; private bool escapeRoll; private Vector3 gatePosition, gateFacing; private ConfigEntry<float> delay, changeDuration, totalDuration;
        /// <summary>
        /// airportAt is -1 outside the airport; autoDone stops the automatic trigger from firing
        /// twice in one visit.
        /// </summary>
        private ConfigEntry<KeyCode> trigger, reset; private BepInEx.Logging.ManualLogSource log; private float airportAt=-1f, started, nextDraw; private bool autoDone, inAirport; private Coroutine capture;
        public void Initialize(ConfigFile config, BepInEx.Logging.ManualLogSource logger){Instance=this;log=logger;gate.Initialize(config,logger);soundscape.Initialize(config);
            enabledSetting=config.Bind("AirportMirror","Enabled",true,"Freeze and corrupt airport reflections once after the delay.");
            lightsOut=config.Bind("AirportMirror","LightsOut",true,"Fade airport lights and emissive fixtures to darkness during the event; restored on reset.");
            roomDecay=config.Bind("AirportMirror","RoomDecay",true,"Gradually stain and darken airport scenery and the reflected room.");
            apparition=config.Bind("AirportMirror","MonsterApparition",true,"Fade the approved stalker model into the frozen reflection behind your scout.");
            delay=config.Bind("AirportMirror","DelaySeconds",120f,new ConfigDescription("Seconds in the airport before the event.",new AcceptableValueRange<float>(0,1200)));
            changeDuration=config.Bind("AirportMirror","CorruptionSeconds",18f,new ConfigDescription("Slow spread of blood and distortion across reflected players.",new AcceptableValueRange<float>(3,120)));
            totalDuration=config.Bind("AirportMirror","EventSeconds",45f,new ConfigDescription("Time before the mirror restores itself.",new AcceptableValueRange<float>(5,300)));
            var appliedV83=config.Bind("AirportMirror","V83LengthApplied",false,"Internal one-time doubling of airport event length and entrance.");
            // One-time doubling guarded by a saved flag, so a restart does not double again:
            // defaults 45 and 18 become 90 and 36 seconds.
            if(!appliedV83.Value){totalDuration.Value*=2f;changeDuration.Value*=2f;appliedV83.Value=true;config.Save();}
            trigger=config.Bind("AirportMirror","TestKey",KeyCode.F8,"Trigger or replay the mirror event in the airport. Host triggers installed guests too.");
            reset=config.Bind("AirportMirror","ResetKey",KeyCode.F9,"Restore the mirror immediately. Host restores installed guests too.");
            PhotonNetwork.AddCallbackTarget(this);log.LogInfo("Airport mirror ready: automatic delay="+delay.Value+"s; test="+trigger.Value+"; restore="+reset.Value);}
        /// <summary>
        /// Leaving the airport cancels any event and re-arms the delay for the next visit.
        /// </summary>
        private void Update(){try{var ch=Character.localCharacter;bool airport=ch!=null&&ch.inAirport;if(!airport){if(inAirport){Cancel();autoDone=false;airportAt=-1f;}
                inAirport=false;return;}
            if(!inAirport){inAirport=true;airportAt=Time.unscaledTime;autoDone=false;}
            // When the gate reports true, the mirror event is cancelled and nothing else runs this
            // frame.
            if(gate.CheckPlacement()){Cancel();return;}
            if(!enabledSetting.Value){Cancel();return;}
            if(Input.GetKeyDown(reset.Value)){Dispatch(false);return;}
            if(Input.GetKeyDown(trigger.Value)){autoDone=true;Dispatch(true);}
            // Automatic start skips guests in a room and waits for a mirror whose render texture
            // exists; otherwise it retries on each later frame.
            if(!autoDone&&!(PhotonNetwork.InRoom&&!PhotonNetwork.IsMasterClient)&&Time.unscaledTime-airportAt>=delay.Value&&HasReadyMirror()){autoDone=true;Dispatch(true);}
            gate.Update(0);
            if(frozen.Count==0)return;
            float age=Time.unscaledTime-started;
            // Past the envelope's total duration the event ends by itself.
            if(age>=EventEnvelope.Duration(changeDuration.Value,totalDuration.Value)){Restore();return;}
            // Redraws are throttled to one per 0.125 s, eight per second.
            if(Time.unscaledTime<nextDraw)return;nextDraw=Time.unscaledTime+.125f;
            float level=EventEnvelope.Level(age,changeDuration.Value,totalDuration.Value);
            bool photosensitivity=GUIManager.instance!=null&&GUIManager.instance.photosensitivity;
            surroundings.Apply(level,lightsOut.Value,roomDecay.Value);soundscape.Apply(level);
            // Surfaces whose renderer or image has been destroyed are skipped. Corrupt rebuilds
            // output from the untouched source each time, Composite blends the apparition in, and
            // Write uploads the result.
            foreach(var f in frozen){if(!f.renderer||!f.image)continue;MirrorImage.Corrupt(f.source,f.output,f.mask,f.width,f.height,level,photosensitivity,roomDecay.Value);if(f.monster!=null)MirrorComposition.Composite(f.output,f.monster,f.mask,level);Write(f.image,f.output);}
            }catch(Exception exception){Cancel();autoDone=true;log.LogWarning("Mirror event restored after an error; pursuit unaffected. "+exception);}}
        /// <summary>
        /// The grade receives level 0 when LightsOut is off; any error here cancels the event and
        /// blocks the automatic retry, as in Update.
        /// </summary>
        private void LateUpdate(){if(frozen.Count==0)return;try{float level=EventEnvelope.Level(Time.unscaledTime-started,changeDuration.Value,totalDuration.Value);surroundings.ApplyLighting(level,lightsOut.Value);grade.Apply(lightsOut.Value?level:0);}catch(Exception exception){Cancel();autoDone=true;log.LogWarning("Airport lighting restored after an error: "+exception.Message);}}
        /// <summary>
        /// Only the host or an offline player rolls escapeRoll; a guest keeps the value last
        /// received in OnEvent. Placement is read before Begin so it can be broadcast.
        /// </summary>
        private void Dispatch(bool start){if(start){escapeRoll=(!PhotonNetwork.InRoom||PhotonNetwork.IsMasterClient)&&gate.Roll();gate.Placement(out gatePosition,out gateFacing);Begin();}else Cancel();
            // Only the master client broadcasts, so a guest's own keys affect only that guest.
            if(PhotonNetwork.InRoom&&PhotonNetwork.IsMasterClient)PhotonNetwork.RaiseEvent(EventCode,new object[]{Tag,start,escapeRoll,gatePosition,gateFacing},new RaiseEventOptions{Receivers=ReceiverGroup.Others},SendOptions.SendReliable);}
        /// <summary>
        /// Accepted only from the current master client, with the expected tag, five elements of
        /// the right types, and a local character in the airport with the feature enabled.
        /// Acceptance also sets autoDone.
        /// </summary>
        public void OnEvent(EventData e){if(e.Code!=EventCode||PhotonNetwork.CurrentRoom==null||e.Sender!=PhotonNetwork.CurrentRoom.MasterClientId||
                !(e.CustomData is object[] a)||a.Length!=5||!(a[0] is string)||(string)a[0]!=Tag||!(a[1] is bool)||!(a[2] is bool)||!(a[3] is Vector3)||!(a[4] is Vector3)||
                Character.localCharacter==null||!Character.localCharacter.inAirport||!enabledSetting.Value)return;autoDone=true;escapeRoll=(bool)a[2];gatePosition=(Vector3)a[3];gateFacing=(Vector3)a[4];if((bool)a[1])Begin();else Cancel();}
        /// <summary>
        /// Cancelling first lets a replay start from restored materials instead of stacking on a
        /// running event.
        /// </summary>
        private void Begin(){Cancel();capture=StartCoroutine(Capture());}
        /// <summary>
        /// Waits one frame and then for end of frame, so the pixels are read after that frame has
        /// rendered.
        /// </summary>
        private IEnumerator Capture(){yield return null;yield return new WaitForEndOfFrame();
            try{if(Character.localCharacter==null||!Character.localCharacter.inAirport)yield break;
                // Mirror surfaces have their camera disabled after capture; MirrorCameraScript
                // cameras stay on and only RenderMirror is skipped by the prefix.
                foreach(var m in FindObjectsByType<Mirror>(FindObjectsSortMode.None)){var cam=Field<Camera>(m,"mirrorCamera");var t=Field<Transform>(m,"mirrorTransform");var rt=Field<RenderTexture>(m,"renderTexture");if(cam!=null&&t!=null&&rt!=null)Freeze(m,cam,t.GetComponent<Renderer>(),rt,true);}
                foreach(var m in FindObjectsByType<MirrorCameraScript>(FindObjectsSortMode.None)){var cam=Field<Camera>(m,"cameraObject");var rd=Field<Renderer>(m,"mirrorRenderer");var rt=Field<RenderTexture>(m,"reflectionTexture");if(cam!=null&&rd!=null&&rt!=null)Freeze(m,cam,rd,rt,false);}
                if(frozen.Count==0){log.LogWarning("Mirror test could not capture an initialized mirror. Look into the airport mirror, then press "+trigger.Value+" again.");yield break;}
                // started and nextDraw are equal, so the first redraw happens on the next Update.
                HauntedSession.Unlock();var sources=new List<Renderer>();foreach(var f in frozen)sources.Add(f.renderer);surroundings.Capture(Character.localCharacter.Center,sources);grade.Capture();gate.Begin(escapeRoll,gatePosition,gateFacing);soundscape.Begin(transform);started=Time.unscaledTime;nextDraw=started;log.LogInfo("Airport mirror frozen: "+frozen.Count+" surfaces; corruption begins after 2s.");
            }catch(Exception exception){Restore();log.LogWarning("Mirror capture failed safely: "+exception);}finally{capture=null;}
        }
        /// <summary>
        /// Reads a possibly private field by name through AccessTools; returns null when the field
        /// is missing or holds another type.
        /// </summary>
        private static T Field<T>(object obj,string name)where T:class{var f=AccessTools.Field(obj.GetType(),name);return f==null?null:f.GetValue(obj)as T;}
        /// <summary>
        /// A Mirror counts only with a camera and a created texture; a MirrorCameraScript needs
        /// only a created texture.
        /// </summary>
        private bool HasReadyMirror(){foreach(var m in FindObjectsByType<Mirror>(FindObjectsSortMode.None)){var cam=Field<Camera>(m,"mirrorCamera");var rt=Field<RenderTexture>(m,"renderTexture");if(cam!=null&&rt!=null&&rt.IsCreated())return true;}
            foreach(var m in FindObjectsByType<MirrorCameraScript>(FindObjectsSortMode.None)){var rt=Field<RenderTexture>(m,"reflectionTexture");if(rt!=null&&rt.IsCreated())return true;}return false;}
        private void Freeze(Behaviour script,Camera cam,Renderer renderer,RenderTexture rt,bool disableCamera){
            // Skips absent or disabled renderers and textures not yet created.
            if(renderer==null||!renderer.enabled||!rt.IsCreated())return;foreach(var f in frozen)if(f.renderer==renderer)return;
            var item=new Frozen{script=script,camera=cam,cameraEnabled=cam.enabled,renderer=renderer,original=renderer.sharedMaterials};
            // Width is capped at 512 and height scaled to match: 1024x768 becomes 512x384, while
            // 300x200 stays as is. Height is never below 1.
            item.width=Mathf.Min(512,rt.width);item.height=Mathf.Max(1,Mathf.RoundToInt(rt.height*(float)item.width/rt.width));
            // The active render texture is saved and restored in finally, so other rendering keeps
            // its target.
            var previous=RenderTexture.active;var temporary=RenderTexture.GetTemporary(item.width,item.height,0,RenderTextureFormat.ARGB32);
            // Blit scales into the temporary target, and ReadPixels copies from the active target
            // into a readable texture whose pixels become source.
            try{Graphics.Blit(rt,temporary);RenderTexture.active=temporary;item.image=new Texture2D(item.width,item.height,TextureFormat.RGBA32,false);item.image.ReadPixels(new Rect(0,0,item.width,item.height),0,0);item.image.Apply(false,false);item.source=item.image.GetPixels32();}
            catch{if(item.image)Destroy(item.image);throw;}finally{RenderTexture.active=previous;RenderTexture.ReleaseTemporary(temporary);}
            // The mask is built before the apparition; a failed apparition is only logged and the
            // surface is still frozen.
            try{item.mask=new bool[item.width*item.height];Mask(item,cam);if(apparition.Value){try{item.monster=Apparition(item,cam);}catch(Exception exception){log.LogWarning("Mirror apparition skipped; mirror event continues. "+exception.Message);}}
                item.output=new Color32[item.source.Length];item.clones=new Material[item.original.Length];bool reference=false;
                // Each material is cloned, so shared materials used elsewhere are not edited; null
                // slots stay null.
                for(int i=0;i<item.original.Length;i++){Material original=item.original[i];if(original==null){item.clones[i]=null;continue;}Material clone=new Material(original);item.clones[i]=clone;
                    // Every texture slot pointing at the live render texture is swapped for the
                    // frozen image, which also feeds emission at grey 0.45 where supported.
                    foreach(string property in original.GetTexturePropertyNames())if(original.GetTexture(property)==rt){clone.SetTexture(property,item.image);reference=true;if(clone.HasProperty("_EmissionMap")&&clone.HasProperty("_EmissionColor")){clone.SetTexture("_EmissionMap",item.image);clone.SetColor("_EmissionColor",new Color(.45f,.45f,.45f));clone.EnableKeyword("_EMISSION");}}}
                // A surface with no such slot is rolled back by the catch below.
                if(!reference)throw new InvalidOperationException("Mirror surface does not reference its render texture; left untouched.");
                // The camera is disabled only for Mirror surfaces; the masked-pixel count is
                // computed only for the log.
                renderer.sharedMaterials=item.clones;if(disableCamera)cam.enabled=false;frozen.Add(item);int mask=0;foreach(bool masked in item.mask)if(masked)mask++;
                log.LogInfo("Mirror image captured: "+script.GetType().Name+", "+item.width+"x"+item.height+", player mask="+mask+" pixels.");
            }catch(Exception exception){if(renderer)renderer.sharedMaterials=item.original;if(disableCamera&&cam)cam.enabled=item.cameraEnabled;if(item.image)Destroy(item.image);if(item.clones!=null)foreach(Material clone in item.clones)if(clone)Destroy(clone);log.LogWarning("Mirror surface capture skipped: "+exception.Message);}
        }
        /// <summary>
        /// Places the apparition behind the local character, facing back toward the mirror. Hips
        /// and head default to Center and one unit above, and ragdoll parts override them when
        /// present.
        /// </summary>
        private Color32[] Apparition(Frozen f,Camera cam){
            var ch=Character.localCharacter;Vector3 hips=ch.Center,head=ch.Center+Vector3.up;
            if(ch.refs!=null&&ch.refs.ragdoll){var parts=ch.refs.ragdoll.partDict;if(parts.TryGetValue(BodypartType.Hip,out var p)&&p!=null)hips=p.transform.position;if(parts.TryGetValue(BodypartType.Head,out p)&&p!=null)head=p.transform.position;}
            // away is the horizontal direction from mirror to hips, falling back to the
            // character's backward direction within 0.1 m. Scale is head-to-hip distance over
            // 1.36, clamped to 0.4–1.6, times 1.2: 1.36 gives 1.2, and 3.0 clamps to 1.6, giving
            // 1.92.
            Vector3 away=hips-f.renderer.bounds.center;away.y=0;if(away.sqrMagnitude<.01f)away=-ch.transform.forward;away.Normalize();float scale=Mathf.Clamp(Vector3.Distance(head,hips)/1.36f,.4f,1.6f)*1.2f;
            // Feet sit 1.65 units further from the mirror, 0.35 sideways, and are lowered by 1.42
            // times scale.
            Vector3 feet=hips+away*1.65f+Vector3.Cross(Vector3.up,away)*.35f-Vector3.up*(1.42f*scale);
            return MirrorApparition.Build(cam,feet,Quaternion.LookRotation(-away,Vector3.up),scale,f.width,f.height);}
        /// <summary>
        /// Marks pixels covered by every non-bot, non-scoutmaster character in the airport,
        /// counting only meshes on layers the mirror camera renders.
        /// </summary>
        private void Mask(Frozen f,Camera cam){
            foreach(var ch in FindObjectsByType<Character>(FindObjectsSortMode.None)){
                if(!ch||ch.isBot||ch.isScoutmaster||!ch.inAirport)continue;
                foreach(var skinned in ch.GetComponentsInChildren<SkinnedMeshRenderer>(true)){
                    if(!skinned.sharedMesh||!skinned.gameObject.activeInHierarchy||((1<<skinned.gameObject.layer)&cam.cullingMask)==0)continue;
                    // Skinned meshes are baked to their current pose, and the temporary mesh is
                    // destroyed even if rasterising throws.
                    var baked=new Mesh();try{skinned.BakeMesh(baked);Raster(f,cam,skinned.transform,baked);}finally{UnityEngine.Object.Destroy(baked);}}
                foreach(var filter in ch.GetComponentsInChildren<MeshFilter>(true)){
                    var renderer=filter.GetComponent<Renderer>();
                    // Static meshes must be readable, since Raster reads their vertices and
                    // triangles.
                    if(renderer==null||!renderer.enabled||!filter.sharedMesh||!filter.sharedMesh.isReadable||((1<<renderer.gameObject.layer)&cam.cullingMask)==0)continue;
                    Raster(f,cam,filter.transform,filter.sharedMesh);}}}
        /// <summary>
        /// Projects vertices to viewport space scaled to image pixels, keeping depth in z.
        /// </summary>
        private static void Raster(Frozen f,Camera cam,Transform transform,Mesh mesh){var verts=mesh.vertices;var points=new Vector3[verts.Length];
            for(int i=0;i<verts.Length;i++){var p=cam.WorldToViewportPoint(transform.TransformPoint(verts[i]));points[i]=new Vector3(p.x*f.width,p.y*f.height,p.z);}
            var tris=mesh.triangles;for(int i=0;i<tris.Length;i+=3){var a=points[tris[i]];var b=points[tris[i+1]];var c=points[tris[i+2]];
                // Triangles with any vertex at or behind the camera, or with non-finite
                // coordinates, are dropped.
                if(a.z<=0||b.z<=0||c.z<=0||float.IsNaN(a.x)||float.IsNaN(b.x)||float.IsNaN(c.x)||float.IsInfinity(a.x)||float.IsInfinity(b.x)||float.IsInfinity(c.x))continue;
                MirrorImage.Triangle(f.mask,f.width,f.height,new Vector2(a.x,a.y),new Vector2(b.x,b.y),new Vector2(c.x,c.y));}}
        /// <summary>
        /// Calls the Color32[] overload of SetPixels32 through reflection, then uploads without
        /// mipmaps.
        /// </summary>
        private static void Write(Texture2D texture,Color32[] colors){var method=typeof(Texture2D).GetMethod("SetPixels32",new[]{typeof(Color32[])});method.Invoke(texture,new object[]{colors});texture.Apply(false,false);}
        /// <summary>
        /// True while the given script's surface is in the frozen list; false when no instance
        /// exists.
        /// </summary>
        internal static bool Blocks(Behaviour script){if(!Instance)return false;foreach(var f in Instance.frozen)if(f.script==script)return true;return false;}
        private void OnGUI(){grade.DrawFallback();}
        /// <summary>
        /// Subsystems are restored first, then each surface. A camera is re-enabled only for Mirror
        /// scripts, matching Freeze. With an empty list, only the subsystem restores run.
        /// </summary>
        private void Restore(){
            gate.Restore();soundscape.Restore();grade.Restore();surroundings.Restore();
            foreach(var f in frozen){if(f.renderer)f.renderer.sharedMaterials=f.original;if(f.camera&&f.script is Mirror)f.camera.enabled=f.cameraEnabled;if(f.image)Destroy(f.image);if(f.clones!=null)foreach(Material m in f.clones)if(m)Destroy(m);}
            frozen.Clear();
        }
        /// <summary>
        /// Stopping the coroutine before Restore prevents a capture still pending from freezing
        /// surfaces after the cleanup.
        /// </summary>
        private void Cancel(){if(capture!=null)StopCoroutine(capture);capture=null;Restore();}
        private void OnDestroy(){PhotonNetwork.RemoveCallbackTarget(this);Cancel();if(Instance==this)Instance=null;}
    }
    /// <summary>
    /// A false return skips the original LateUpdate, so the frozen mirror keeps its pose.
    /// </summary>
    [HarmonyPatch(typeof(Mirror),"LateUpdate")] internal static class FreezeMirrorPose { private static bool Prefix(Mirror __instance)=>!HauntedMirror.Blocks(__instance); }
    /// <summary>
    /// Likewise skips RenderMirror, so a frozen surface's reflection texture is not re-rendered.
    /// </summary>
    [HarmonyPatch(typeof(MirrorCameraScript),"RenderMirror")] internal static class FreezeRenderedMirror { private static bool Prefix(MirrorCameraScript __instance)=>!HauntedMirror.Blocks(__instance); }
}
