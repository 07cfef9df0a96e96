/*
 * Builds the shared test world. The constructor resets the simulation, captures console output
 * into log, sets the steering type and zeroes the input axes, then adds a field and one tractor
 * and picks simplified or normal physics. AddTractor can add more tractors to the same world, and
 * Steps and StepUntil advance it. Building another Scene resets the simulation, so a test works
 * with one Scene at a time.
 */
using System;
using System.IO;
using EVP;
using GameCache;
using UnityEngine;
using UnityStandardAssets.CrossPlatformInput;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A scene built as the example builds it: an 8 x 20 m field centred at (10, 30) with rows along
/// z, and a tractor with a 4 m tool on its hitch, 3 m behind it. The tool's waypoints are 4 m
/// behind the tractor's, so the route is (8,24) (8,44) (14,44.5) (12,36) (12,16), then zero.
/// </summary>
public class Scene
{
    public readonly GameController game;
    public readonly Field field;
    public readonly CarUserControl control;
    public readonly VehicleController car;
    public readonly Vehicle vehicle;
    public readonly FieldTool tool;
    /// <summary>
    /// Each Scene gets a fresh writer, so a notification check reads only this scene's output.
    /// </summary>
    public readonly StringWriter log = new StringWriter();

    public Scene(float x = 0, float z = 0, float yaw = 0, bool simplified = false, int steeringType = 1)
    {
        // The reset runs before any object is created.
        Simulation.Reset();
        Console.SetOut(log);
        GameSettings.GetInstance().SetSteeringType(steeringType);
        // Zeroing the axes keeps a previous test's input from reaching this one.
        Axes(0, 0);
        game = new GameObject("Game").AddComponent<GameController>();
        GameObject fieldObject = new GameObject("Field");
        fieldObject.transform.position = new Vector3(10, 0, 30);
        field = fieldObject.AddComponent<Field>();
        field.width = 8;
        field.length = 20;
        control = AddTractor(x, z, yaw);
        car = control.GetComponent<VehicleController>();
        vehicle = control.GetComponent<Vehicle>();
        // connectedChildren[0] is the tool that AddTractor attached, cast back to FieldTool; the
        // physics mode is set only after it exists.
        tool = (FieldTool)vehicle.connectedChildren[0];
        vehicle.SetPhysSimplified(simplified);
    }

    public CarUserControl AddTractor(float x, float z, float yaw)
    {
        GameObject tractor = new GameObject("Tractor");
        tractor.transform.position = new Vector3(x, 0, z);
        tractor.transform.eulerAngles = new Vector3(0, yaw, 0);
        tractor.AddComponent<Rigidbody>();
        tractor.AddComponent<VehicleController>();
        Vehicle vehicle = tractor.AddComponent<Vehicle>();
        CarUserControl control = tractor.AddComponent<CarUserControl>();
        // Vehicle and controller are both given authority, and the vehicle is made active, before
        // the tool is attached.
        vehicle.hasAuthority = control.hasAuthority = true;
        vehicle.isActive = true;
        // The hitch is 2 m behind the tractor's origin and the tool 1 m behind the hitch. At yaw
        // 0, a tractor at (x,z) therefore has its tool and navigation pivot at (x,z-3).
        GameObject hitch = Child(tractor, "Hitch", new Vector3(0, 0, -2));
        vehicle.toolConnections = new[] { new ToolConnection { dynamicAnchor = hitch.transform } };
        GameObject toolObject = Child(hitch, "Tool", new Vector3(0, 0, -1));
        FieldTool tool = toolObject.AddComponent<FieldTool>();
        tool.navigationPivot = toolObject.transform;
        tool.workingWidth = 4;
        vehicle.connectedChildren.Add(tool);
        return control;
    }

    public static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        // The parent is set before localPosition, so the offset is measured in the parent's frame
        // and turns with its yaw.
        child.transform.parent = parent.transform;
        child.transform.localPosition = localPosition;
        return child;
    }

    public static void Axes(float horizontal, float vertical)
    {
        // As the tests use them, Horizontal is the steering axis and Vertical the throttle axis.
        CrossPlatformInputManager.VirtualAxisReference("Horizontal").Update(horizontal);
        CrossPlatformInputManager.VirtualAxisReference("Vertical").Update(vertical);
    }

    public static void Steps(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Simulation.Step();
        }
    }

    /// <summary>Steps until the condition holds, at most limit steps; returns how many it took.</summary>
    public static int StepUntil(Func<bool> condition, int limit = 20000)
    {
        int steps = 0;
        while (!condition() && steps < limit)
        {
            Simulation.Step();
            steps++;
        }
        // The condition is checked once more after the loop, so a condition with side effects runs
        // one extra time. A condition that is already true returns 0 without stepping.
        Assert.True(condition(), "not reached in " + limit + " steps");
        return steps;
    }
}
