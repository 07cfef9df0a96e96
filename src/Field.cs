using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A rectangular field centred on its transform: rows run along its forward, width is across the
/// rows and length along them, in metres. Assistants working it register in aiControllers.
/// </summary>
public class Field : MonoBehaviour
{
    public float width;
    public float length;
    public List<CarUserControl> aiControllers = new List<CarUserControl>();
}
