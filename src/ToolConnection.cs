using UnityEngine;

/// <summary>
/// A hitch point on a vehicle; the tool hangs on its dynamic anchor.
/// </summary>
public class ToolConnection
{
    public Transform dynamicAnchor;
}
