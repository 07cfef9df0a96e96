using UnityEngine;

/// <summary>
/// The scene's game controller: whether this is a multiplayer game.
/// </summary>
public class GameController : MonoBehaviour
{
    private static GameController sInstance;
    public bool muliplayerGame;

    private void Awake()
    {
        sInstance = this;
    }

    public static GameController getInstance()
    {
        return sInstance;
    }
}
