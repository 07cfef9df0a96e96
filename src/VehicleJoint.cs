using UnityEngine;

/// <summary>
/// The steering joint of an articulated vehicle.
/// </summary>
public class VehicleJoint : MonoBehaviour
{
    public float rotationSpeed = 25f;
    public float steerReleaseSpeed = 1.2f;
    public float steerRotation;
}
