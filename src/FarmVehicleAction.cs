/// <summary>
/// Actions sent to farm equipment.
/// </summary>
public class FarmVehicleAction
{
    public enum FarmBuildingActions
    {
        ACTIVATE,
        DEACTIVATE
    }
}
