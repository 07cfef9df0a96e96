using UnityEngine.Networking;

/// <summary>
/// This machine's player in a networked game.
/// </summary>
public class MgNetworkPlayer : NetworkBehaviour
{
    private static MgNetworkPlayer sInstance;

    private void Awake()
    {
        sInstance = this;
    }

    public static MgNetworkPlayer GetInstance()
    {
        return sInstance;
    }
}
