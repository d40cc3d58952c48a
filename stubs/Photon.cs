// Stand-in for the Photon PUN networking library (Photon.Pun, Photon.Realtime,
// ExitGames.Client.Photon). Not Photon: one in-process room with no server. The host side creates
// a room (this client is master) or joins one whose master is another actor, and can deliver an
// event from any actor to this client's callback targets.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All }

    public class RaiseEventOptions { public ReceiverGroup Receivers; }

    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }

    public class Room
    {
        public string Name;
        public int MasterClientId;
        public Hashtable CustomProperties { get; } = new Hashtable();
        /// <summary>Merges the given keys into the room's properties.</summary>
        public bool SetCustomProperties(Hashtable changed)
        {
            foreach (var pair in changed) CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        int viewId;
        /// <summary>The owning actor; 0 for a room object, which the master client controls.</summary>
        public int OwnerActorNr;
        public object[] InstantiationData;
        public int ViewID { get => viewId; set { viewId = value; Views[value] = this; } }
        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalActorNr;
        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out PhotonView v) && v ? v : null;
    }

    public static class PhotonNetwork
    {
        static readonly List<object> targets = new List<object>();
        static int nextViewId = 1000;
        /// <summary>Prefabs by name: each builds a GameObject at a position and rotation.</summary>
        public static readonly Dictionary<string, Func<Vector3, Quaternion, GameObject>> Prefabs = new Dictionary<string, Func<Vector3, Quaternion, GameObject>>();
        /// <summary>What this client raised, as the server received it.</summary>
        public static readonly List<EventData> Sent = new List<EventData>();

        public static Room CurrentRoom { get; private set; }
        public static int LocalActorNr { get; private set; } = 1;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalActorNr;
        // The server clock starts well above zero, as Photon's does.
        public static double Time => 5000.0 + UnityEngine.Time.unscaledTime;

        public static void CreateRoom(string name) { CurrentRoom = new Room { Name = name, MasterClientId = LocalActorNr }; }
        /// <summary>Joins a room whose master is another actor (actor 2).</summary>
        public static void JoinRoom(string name) { CurrentRoom = new Room { Name = name, MasterClientId = LocalActorNr + 1 }; }
        public static void SetMasterClient(int actorNumber) { CurrentRoom.MasterClientId = actorNumber; }
        public static void LeaveRoom() { CurrentRoom = null; Sent.Clear(); }

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) { targets.Remove(target); }

        /// <summary>With one client in the room, Others reaches nobody; All also reaches this client.</summary>
        public static bool RaiseEvent(byte eventCode, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            var data = new EventData { Code = eventCode, Sender = LocalActorNr, CustomData = content };
            Sent.Add(data);
            if (options.Receivers == ReceiverGroup.All) Deliver(data);
            return true;
        }

        /// <summary>Host side: the server hands this client an event from the given actor.</summary>
        public static void Deliver(EventData data)
        {
            foreach (var target in targets.ToArray()) if (target is IOnEventCallback callback) callback.OnEvent(data);
        }

        /// <summary>Only the master client creates room objects; the view is owned by the room.</summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient) { Debug.LogError("Only the master client can instantiate room objects."); return null; }
            GameObject instance = Prefabs[prefabName](position, rotation);
            PhotonView view = instance.GetComponent<PhotonView>() ?? instance.AddComponent<PhotonView>();
            view.OwnerActorNr = 0;
            view.ViewID = ++nextViewId;
            view.InstantiationData = data;
            return instance;
        }

        internal static int AllocateViewID() => ++nextViewId;

        public static void Destroy(GameObject target)
        {
            var view = target ? target.GetComponent<PhotonView>() : null;
            if (view && !view.IsMine) { Debug.LogError("Cannot destroy a view this client does not control."); return; }
            UnityEngine.Object.Destroy(target);
        }
    }
}
