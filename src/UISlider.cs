/// <summary>
/// A UI slider: its value, and the value at its middle.
/// </summary>
public class UISlider
{
    public float currentRealValue;
    public float middle;
}
