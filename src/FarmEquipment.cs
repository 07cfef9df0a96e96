using UnityEngine;

/// <summary>
/// Anything that can be hitched to a vehicle.
/// </summary>
public class FarmEquipment : MonoBehaviour
{
}
