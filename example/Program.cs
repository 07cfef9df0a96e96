// Does the host's (the engine's) part. It builds a scene with a tractor and a tool on a
// field, lets the player drive for a few steps, then lets the assistant work the field.
using System;
using EVP;
using GameCache;
using UnityEngine;
using UnityStandardAssets.CrossPlatformInput;

// AddComponent sends Awake straight away, so GameController.getInstance returns this controller
// from here on.
new GameObject("Game").AddComponent<GameController>();

GameObject fieldObject = new GameObject("Field");
Field field = fieldObject.AddComponent<Field>();
// The field's transform is not turned, so its rows run along world z. With width 12 and a 4 m
// tool, the navigator lays three rows of the tool's point, at x 16, 20 and 24. Each row spans z 25
// to 55, and the middle one is worked from 55 down to 25.
fieldObject.transform.position = new Vector3(20, 0, 40);
field.width = 12;
field.length = 30;

GameObject tractor = new GameObject("Tractor");
tractor.transform.position = new Vector3(10, 0, 10);
tractor.AddComponent<Rigidbody>();
VehicleController car = tractor.AddComponent<VehicleController>();
Vehicle vehicle = tractor.AddComponent<Vehicle>();
CarUserControl control = tractor.AddComponent<CarUserControl>();
vehicle.hasAuthority = true;
vehicle.isActive = true;
control.isCurrent = true;

GameObject anchor = new GameObject("Hitch");
anchor.transform.parent = tractor.transform;
// With the tractor unturned, this puts the hitch at (10, 0, 8), and the tool set below at (10, 0,
// 7).
anchor.transform.localPosition = new Vector3(0, 0, -2);
vehicle.toolConnections = new[] { new ToolConnection { dynamicAnchor = anchor.transform } };
GameObject toolObject = new GameObject("Cultivator");
toolObject.transform.parent = anchor.transform;
toolObject.transform.localPosition = new Vector3(0, 0, -1);
FieldTool tool = toolObject.AddComponent<FieldTool>();
tool.navigationPivot = toolObject.transform;
tool.workingWidth = 4;
vehicle.connectedChildren.Add(tool);

Console.WriteLine("The player drives (arrow-key steering, right and throttle held):");
GameSettings.GetInstance().SetSteeringType(1);
CrossPlatformInputManager.VirtualAxisReference("Horizontal").Update(1);
// Both axes stay at 1 for every following step, since nothing here resets them.
CrossPlatformInputManager.VirtualAxisReference("Vertical").Update(1);
for (int i = 1; i <= 4; i++)
{
    Simulation.Step();
    Console.WriteLine("  step " + i + ": steer " + car.steerInput.ToString("F3") + ", handbrake " + car.handbrakeInput
        + ", brake " + car.brakeInput + ", throttle " + car.throttleInput);
}

Console.WriteLine("The assistant works a " + field.width + " x " + field.length + " m field with a " + tool.workingWidth + " m tool:");
vehicle.SetPhysSimplified(true);
control.StartAIControl(field);
bool working = tool.IsWorking;
// There is no step limit, so the loop ends only when the assistant gives up control.
for (int step = 1; control.GetIsAiControlled(); step++)
{
    Simulation.Step();
    // Prints on each switch of the tool, and every 400 steps, which is 8 s at the 0.02 s step.
    if (tool.IsWorking != working || step % 400 == 0)
    {
        working = tool.IsWorking;
        Console.WriteLine("  t=" + (step * Time.fixedDeltaTime).ToString("F1") + "s at " + VectorUtils.xz(tractor.transform.position)
            + ", heading " + VectorUtils.xz(tractor.transform.forward) + ", tool " + (working ? "on" : "off"));
    }
}
