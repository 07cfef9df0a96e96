/*
 * Each Awake overwrites the static instance, so GetInstance gives the latest one, or null before
 * any Awake.
 */
using UnityEngine;

/// <summary>
/// The scene's driving UI.
/// </summary>
public class UIControl : MonoBehaviour
{
    private static UIControl sInstance;
    public UISlider speedSlider = new UISlider();

    private void Awake()
    {
        sInstance = this;
    }

    public static UIControl GetInstance()
    {
        return sInstance;
    }
}
