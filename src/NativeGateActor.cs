/*
 * Freezes a spawned character's ragdoll at a fixed foot position and facing, with its renderers
 * hidden and its movement, climbing, ragdoll and colliders turned off. Initialize reads the target
 * pose and creates an anchor object. Update retries each frame until the rig is ready and half a
 * second has passed, then records every rigidbody's pose around that target and sets pinned.
 * LateUpdate then reapplies the recorded poses every frame.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakStalker
{
    [DefaultExecutionOrder(-50)]
    sealed class NativeGateActor:MonoBehaviour
    {
        internal const string Tag="local.peak.stalker.trapped.v8.2";
        /// <summary>
        /// Count is the number of live instances, raised in Awake and lowered in OnDestroy.
        /// </summary>
        Character body;ManualLogSource log;internal StalkerVisual Visual;bool pinned;internal static int Count;
        Vector3 feet;Quaternion facing;float readyAt;Rigidbody[] rigs;Vector3[] positions;Quaternion[] rotations;Transform anchor;
        void Awake()=>Count++;
        void OnDestroy(){Count--;if(anchor)Destroy(anchor.gameObject);}
        internal void Initialize(ManualLogSource logger){body=GetComponent<Character>();log=logger;feet=transform.position;facing=transform.rotation;var photon=GetComponent<PhotonView>();var data=photon?photon.InstantiationData as object[]:null;
            // The data must have exactly six elements, with a Vector3 at index 4 and a Quaternion
            // at index 5; otherwise the transform's own pose is kept.
            if(data!=null&&data.Length==6&&data[4] is Vector3 f&&data[5] is Quaternion q){feet=f;facing=q;}readyAt=Time.unscaledTime+.5f;anchor=new GameObject("PeakStalker_PinnedGateFeet").transform;anchor.SetPositionAndRotation(feet,facing);}
        /// <summary>
        /// Returns false without a PhotonView, or when element 0 of the instantiation data is not a
        /// string equal to Tag.
        /// </summary>
        internal static bool Trapped(Scoutmaster scout){var photon=scout.GetComponent<PhotonView>();return photon&&photon.InstantiationData is object[] data&&data.Length>0&&data[0] as string==Tag;}
        void Update(){if(pinned||!body)return;
            foreach(var renderer in body.GetComponentsInChildren<Renderer>())if(renderer)renderer.forceRenderingOff=true;if(!Plugin.RigReady(body)||Time.unscaledTime<readyAt)return;
            var movement=body.GetComponent<CharacterMovement>();if(movement)movement.enabled=false;var climbing=body.GetComponent<CharacterClimbing>();if(climbing)climbing.enabled=false;body.refs.ragdoll.enabled=false;
            // The HashSet merges child and ragdoll-part rigidbodies so that none is listed twice.
            var all=new HashSet<Rigidbody>(body.GetComponentsInChildren<Rigidbody>());foreach(var part in body.refs.ragdoll.partList)if(part!=null){var r=part.GetComponent<Rigidbody>();if(r)all.Add(r);}
            rigs=new Rigidbody[all.Count];all.CopyTo(rigs);positions=new Vector3[rigs.Length];rotations=new Quaternion[rigs.Length];
            // If either foot is missing, this returns with pinned still false, so all setup runs
            // again next frame.
            var parts=body.refs.ragdoll.partDict;if(!parts.TryGetValue((BodypartType)Enum.Parse(typeof(BodypartType),"Foot_L"),out Bodypart left)||!parts.TryGetValue((BodypartType)Enum.Parse(typeof(BodypartType),"Foot_R"),out Bodypart right)||left==null||right==null)return;
            // For example, a body at 90 degrees yaw with a facing of 0 gives a rot of -90 degrees
            // yaw.
            var center=(left.transform.position+right.transform.position)*.5f;var rot=facing*Quaternion.Inverse(transform.rotation);
            // Each offset from the foot midpoint is rotated and added to feet, so the midpoint
            // lands on feet.
            for(int i=0;i<rigs.Length;i++){var r=rigs[i];r.isKinematic=true;positions[i]=feet+rot*(r.position-center);rotations[i]=rot*r.rotation;}
            transform.SetPositionAndRotation(feet,facing);Pin();if(body.data!=null)body.data.spawnPoint=anchor;body.refs.ragdoll.bodySpawnPoint=anchor;body.refs.ragdoll.ToggleCollision(false);
            foreach(var collider in body.GetComponentsInChildren<Collider>())if(collider)collider.enabled=false;
            Visual=body.GetComponent<StalkerVisual>();if(!Visual){Visual=body.gameObject.AddComponent<StalkerVisual>();Visual.Initialize(body,log);}Visual.SetGateSpasm(true);
            pinned=true;log.LogInfo($"Pinned native gate feet at {feet} with {rigs.Length} rigidbodies.");
        }
        void Pin(){for(int i=0;i<rigs.Length;i++)if(rigs[i]){rigs[i].position=positions[i];rigs[i].rotation=rotations[i];}}
        void LateUpdate(){if(pinned){transform.SetPositionAndRotation(feet,facing);Pin();}}
    }
}
