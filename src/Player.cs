using UnityEngine;

/// <summary>
/// A player in the game.
/// </summary>
public class Player : MonoBehaviour
{
}
