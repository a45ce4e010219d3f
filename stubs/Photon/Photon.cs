// Stand-in for Photon PUN and Realtime: one room in this process (created as master client, joined
// as a client, or left), its custom properties (a merge where a null value removes a key), room
// objects that take a view ID from a pool bounded by the writable PhotonNetwork.MAX_VIEW_IDS, and
// PhotonView.RPC invoking the named method on the view's components.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: reading a missing key gives null.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class WebFlags { }

    public class Room
    {
        public string Name { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Room(string name) { Name = name; }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            foreach (KeyValuePair<object, object> p in propertiesToSet)
            {
                if (p.Value == null) CustomProperties.Remove(p.Key);
                else CustomProperties[p.Key] = p.Value;
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public static class PhotonNetwork
    {
        /// <summary>Size of the view ID pool for room and player objects.</summary>
        public static int MAX_VIEW_IDS = 1000;
        static readonly HashSet<int> usedViewIds = new HashSet<int>();
        static Room rooms;

        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient { get; private set; }

        /// <summary>Creates the room and enters it as its master client.</summary>
        public static bool CreateRoom(string roomName)
        {
            rooms = CurrentRoom = new Room(roomName);
            IsMasterClient = true;
            return true;
        }

        /// <summary>Joins the room as a client (another player is its master).</summary>
        public static bool JoinRoom(string roomName)
        {
            CurrentRoom = rooms != null && rooms.Name == roomName ? rooms : rooms = new Room(roomName);
            IsMasterClient = false;
            return true;
        }

        public static bool LeaveRoom()
        {
            CurrentRoom = null;
            IsMasterClient = false;
            return true;
        }

        internal static int AllocateViewID()
        {
            for (int id = 1; id < MAX_VIEW_IDS; id++)
                if (usedViewIds.Add(id)) return id;
            throw new Exception("AllocateViewID() failed. The room (user 0) is out of 'room' viewIDs. It seems all available are in use.");
        }
        internal static void ReleaseViewID(int id) => usedViewIds.Remove(id);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom || !IsMasterClient)
                throw new InvalidOperationException("Failed to InstantiateRoomObject prefab: " + prefabName + ". Client should only call this as MasterClient.");
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) throw new ArgumentException("Failed to Instantiate prefab: " + prefabName + ". Verify the Prefab is in a Resources folder.");
            int viewId = AllocateViewID();
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            PhotonView view = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
            view.ViewID = viewId;
            view.IsRoomView = true;
            return go;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        int viewId;
        public int ViewID
        {
            get => viewId;
            set { if (viewId != 0 && viewId != value) PhotonNetwork.ReleaseViewID(viewId); viewId = value; }
        }
        public bool IsRoomView { get; set; }
        public bool IsMine => !PhotonNetwork.InRoom || (IsRoomView ? PhotonNetwork.IsMasterClient : !IsRemote);
        /// <summary>Set on objects that stand for another player's.</summary>
        public bool IsRemote { get; set; }

        /// <summary>Calls the named method on this object's components for the targets that include this client.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                || target == RpcTarget.MasterClient && (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);
            if (!local) return;
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                MethodInfo m = mb.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) { m.Invoke(mb, parameters); return; }
            }
            throw new MissingMethodException("RPC method '" + methodName + "' not found on object with PhotonView " + ViewID);
        }

        void OnDestroy() { if (viewId != 0) PhotonNetwork.ReleaseViewID(viewId); }
    }
}
