using UnityEngine;

/// <summary>
/// Ground-plane helpers: the ground is x, z in the world and x, y in a Vector2.
/// </summary>
public static class VectorUtils
{
    public static Vector2 xz(Vector3 v)
    {
        return new Vector2(v.x, v.z);
    }

    public static Vector3 to3D(Vector2 v, float y)
    {
        return new Vector3(v.x, y, v.y);
    }

    /// <summary>
    /// Turns v by degrees, clockwise seen from above: Rotate((0,1), 90) is (1,0).
    /// </summary>
    public static Vector2 Rotate(Vector2 v, float degrees)
    {
        float sin = Mathf.Sin(degrees * Mathf.Deg2Rad);
        float cos = Mathf.Cos(degrees * Mathf.Deg2Rad);
        return new Vector2(v.x * cos + v.y * sin, -v.x * sin + v.y * cos);
    }

    public static Vector2 ToLocalCoordinates(Vector2 point, Vector2 right, Vector2 forward, Vector2 origin)
    {
        return new Vector2(Vector2.Dot(point - origin, right), Vector2.Dot(point - origin, forward));
    }
}
