// Stand-in for Unity's UNet (UnityEngine.Networking): NetworkBehaviour with the flags the host sets,
// and the SyncVar, Command and ClientRpc attributes. Commands and RPCs are plain calls (host mode).
using System;

namespace UnityEngine.Networking
{
    public class NetworkBehaviour : MonoBehaviour
    {
        public bool hasAuthority { get; set; }
        public bool isLocalPlayer { get; set; }
        public bool isServer { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SyncVarAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }
}
