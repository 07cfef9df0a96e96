/*
 * Holds a vehicle's state as public fields, with its equipment in connectedChildren and its
 * hitches in toolConnections. NetworkisAIController reads and writes the SyncVar field directly.
 * CallCmdStopAI reaches CarUserControl.StopAIControl on the same object through CmdStopAI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// A drivable vehicle: its state, the equipment hitched to it and the field it stands on.
/// </summary>
public class Vehicle : NetworkBehaviour
{
    public bool isActive;
    public Field activeField;
    public List<FarmEquipment> connectedChildren = new List<FarmEquipment>();
    public ToolConnection[] toolConnections = new ToolConnection[0];
    [SyncVar] public bool isAIController;
    public float topSpeedReduction = 1f;
    public bool toolsActivated;
    public float currentFuel = 100f;
    private bool mIsPhysicsSimplified;

    public bool NetworkisAIController
    {
        get { return isAIController; }
        set { isAIController = value; }
    }

    public bool IsPhysicsSimplified
    {
        get { return mIsPhysicsSimplified; }
    }

    public void SetPhysSimplified(bool simplified)
    {
        mIsPhysicsSimplified = simplified;
    }

    [Command]
    public void CmdStopAI()
    {
        // Throws if the object has no CarUserControl, since GetComponent then gives null.
        GetComponent<CarUserControl>().StopAIControl();
    }

    public void CallCmdStopAI()
    {
        CmdStopAI();
    }
}
