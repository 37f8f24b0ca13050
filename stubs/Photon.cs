// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): in process, no
// network. The host program stands for the server and the other peers: it enters a room with the
// players it names, writes their properties and sends their RPCs through the calls below.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        /// <summary>Like Photon's table, a missing key reads as null.</summary>
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public class Player
    {
        public int ActorNumber { get; }
        public string UserId { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsLocal => ReferenceEquals(this, Photon.Pun.PhotonNetwork.LocalPlayer);
        public bool IsMasterClient => ReferenceEquals(this, Photon.Pun.PhotonNetwork.MasterClient);

        public Player(int actorNumber, string userId)
        {
            ActorNumber = actorNumber;
            UserId = userId;
            NickName = userId;
        }

        /// <summary>Merges at once (a null value removes its key), as the server would echo it.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Room.Merge(CustomProperties, propertiesToSet);
            return true;
        }

        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }

    public class Room
    {
        public string Name { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public int PlayerCount => Photon.Pun.PhotonNetwork.PlayerList.Length;

        public Room(string name) => Name = name;

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Merge(CustomProperties, propertiesToSet);
            return true;
        }

        internal static void Merge(Hashtable target, Hashtable source)
        {
            if (source == null) return;
            foreach (KeyValuePair<object, object> pair in source)
            {
                if (pair.Value == null) target.Remove(pair.Key);
                else target[pair.Key] = pair.Value;
            }
        }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public readonly struct PhotonMessageInfo
    {
        public readonly int SentServerTimestamp;
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            SentServerTimestamp = timestamp;
            photonView = view;
        }
    }

    public static class PhotonNetwork
    {
        private static readonly List<Player> Players = new List<Player>();

        public static bool InRoom => CurrentRoom != null;
        public static Room CurrentRoom { get; private set; }
        /// <summary>Outside a room the local player exists with actor number -1.</summary>
        public static Player LocalPlayer { get; private set; } = new Player(-1, null);
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => InRoom && ReferenceEquals(LocalPlayer, MasterClient);
        public static Player[] PlayerList => Players.ToArray();
        public static Player[] PlayerListOthers => Players.FindAll(p => !ReferenceEquals(p, LocalPlayer)).ToArray();
        /// <summary>Milliseconds of unscaled time: the server clock of this process.</summary>
        public static int ServerTimestamp => (int)(Time.unscaledTime * 1000f);

        /// <summary>Stand-in: every RPC sent from here, in order, for the host to inspect.</summary>
        public static readonly List<(PhotonView View, string Method, RpcTarget Target, object[] Args)> SentRpcs =
            new List<(PhotonView, string, RpcTarget, object[])>();

        /// <summary>
        /// Stand-in: enters the room with other players of the given user ids and returns them.
        /// The master has actor number 1: the local player when localIsMaster, else the first
        /// other player. Then every live behaviour's OnJoinedRoom runs, as PUN's callbacks do.
        /// </summary>
        public static Player[] EnterRoom(string roomName, string localUserId, bool localIsMaster, params string[] otherUserIds)
        {
            if (InRoom) LeaveRoom();
            Players.Clear();
            int actor = 1;
            if (localIsMaster) LocalPlayer = new Player(actor++, localUserId);
            var others = new Player[otherUserIds.Length];
            for (int i = 0; i < others.Length; i++) others[i] = new Player(actor++, otherUserIds[i]);
            if (!localIsMaster) LocalPlayer = new Player(actor, localUserId);
            Players.AddRange(others);
            Players.Add(LocalPlayer);
            Players.Sort((a, b) => a.ActorNumber.CompareTo(b.ActorNumber));
            MasterClient = Players[0];
            CurrentRoom = new Room(roomName);
            Broadcast("OnJoinedRoom");
            return others;
        }

        public static bool LeaveRoom()
        {
            if (!InRoom) return false;
            CurrentRoom = null;
            MasterClient = null;
            Players.Clear();
            LocalPlayer = new Player(-1, LocalPlayer.UserId);
            Broadcast("OnLeftRoom");
            return true;
        }

        private static void Broadcast(string callback)
        {
            foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                if (behaviour == null || !behaviour.isActiveAndEnabled) continue;
                MethodInfo method = behaviour.GetType().GetMethod(callback,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                method?.Invoke(behaviour, null);
            }
        }
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>The owning player; null for a room object, which the master controls.</summary>
        public Player Owner { get; set; }

        /// <summary>Offline (no room) every view is the local client's, as in PUN's offline mode.</summary>
        public bool IsMine => !PhotonNetwork.InRoom ||
            (Owner == null ? PhotonNetwork.IsMasterClient : ReferenceEquals(Owner, PhotonNetwork.LocalPlayer));

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SentRpcs.Add((this, methodName, target, parameters));
            bool local = target != RpcTarget.Others && target != RpcTarget.OthersBuffered &&
                (target != RpcTarget.MasterClient || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);
            if (local) Receive(PhotonNetwork.LocalPlayer, methodName, parameters);
        }

        /// <summary>
        /// Stand-in (the server delivering a peer's RPC): invokes the named method on this
        /// object's components with the arguments, adding a PhotonMessageInfo from the sender
        /// when the method takes one last.
        /// </summary>
        public void Receive(Player sender, string methodName, params object[] parameters)
        {
            parameters ??= Array.Empty<object>();
            var info = new PhotonMessageInfo(sender, PhotonNetwork.ServerTimestamp, this);
            foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo method in component.GetType().GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName) continue;
                    ParameterInfo[] declared = method.GetParameters();
                    if (declared.Length == parameters.Length)
                        method.Invoke(component, parameters);
                    else if (declared.Length == parameters.Length + 1 &&
                             declared[^1].ParameterType == typeof(PhotonMessageInfo))
                    {
                        var args = new object[declared.Length];
                        parameters.CopyTo(args, 0);
                        args[^1] = info;
                        method.Invoke(component, args);
                    }
                    else continue;
                    return;
                }
            }
            throw new MissingMethodException($"PhotonView on '{name}' has no RPC method '{methodName}' for {parameters.Length} argument(s).");
        }
    }
}
