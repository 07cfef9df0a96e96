using UnityEngine;

/// <summary>
/// Equipment that works a strip of field, workingWidth metres wide, while it is switched on.
/// </summary>
public class FieldTool : FarmEquipment
{
    public Transform navigationPivot;
    public bool isTrailer;
    public float workingWidth = 3f;
    private bool mIsWorking;

    public bool IsWorking
    {
        get { return mIsWorking; }
    }

    public void SendAction(FarmVehicleAction.FarmBuildingActions action)
    {
        mIsWorking = action == FarmVehicleAction.FarmBuildingActions.ACTIVATE;
    }
}
