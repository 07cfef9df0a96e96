/*
 * Checks how the player's axes become the four synced VehicleController inputs each fixed step.
 * The cases cover steering types 0, 1 and 2, an empty tank, the speed slider and a vehicle that is
 * not the current one, with the assistant left off throughout.
 */
using GameCache;
using UnityEngine;
using Xunit;

/// <summary>Driving through FixedUpdate, CmdSetInput, RpcSetInput and SetInput, and the steering setting.</summary>
public class DrivingTests
{
    [Fact]
    public void ArrowSteeringEasesSteerAndThrottleFromRestGivesFullGas()
    {
        Scene scene = new Scene();
        scene.control.isCurrent = true;
        Scene.Axes(1, 1);
        Scene.Steps(1);
        // Steering type 1, the Scene default, moves steer by 0.104 per step toward the axis:
        // 0.104, then 0.208. From rest, the throttle is full at once.
        Assert.Equal(0.104f, scene.car.steerInput, 3);
        Assert.Equal(1f, scene.car.throttleInput);
        Assert.Equal(0f, scene.car.brakeInput);
        Scene.Steps(1);
        Assert.Equal(0.208f, scene.car.steerInput, 3);
    }

    [Fact]
    public void ReverseFromRestGivesMinusOne()
    {
        Scene scene = new Scene();
        scene.control.isCurrent = true;
        Scene.Axes(0, -1);
        Scene.Steps(1);
        // Full reverse from rest gives throttle -1, not brake.
        Assert.Equal(-1f, scene.car.throttleInput);
        Assert.Equal(0f, scene.car.brakeInput);
    }

    [Fact]
    public void NoFuelGivesNoThrottleButStillSteers()
    {
        Scene scene = new Scene(steeringType: 2);
        scene.control.isCurrent = true;
        scene.vehicle.currentFuel = 0;
        Scene.Axes(1, 1);
        Scene.Steps(1);
        Assert.Equal(0f, scene.car.throttleInput);
        // Type 2 puts full steer through at once, unlike the 0.104 step of type 1.
        Assert.Equal(1f, scene.car.steerInput);
    }

    [Fact]
    public void SliderSteeringThrottlesAboveTheMiddleAndBrakesToAStopWithoutInput()
    {
        Scene scene = new Scene(steeringType: 0);
        scene.control.isCurrent = true;
        UIControl ui = new GameObject("UI").AddComponent<UIControl>();
        // A slider value of 0.8 is above the middle of 0.5 and gives full throttle. At the middle,
        // with 3 m/s forward speed, it gives full brake instead.
        ui.speedSlider.middle = 0.5f;
        ui.speedSlider.currentRealValue = 0.8f;
        Scene.Steps(1);
        Assert.Equal(1f, scene.car.throttleInput);

        ui.speedSlider.currentRealValue = 0.5f;
        scene.car.cachedRigidbody.velocity = new Vector3(0, 0, 3);
        Scene.Steps(1);
        Assert.Equal(0f, scene.car.throttleInput);
        Assert.Equal(1f, scene.car.brakeInput);
    }

    [Fact]
    public void VehicleNobodyDrivesGetsZeroInput()
    {
        Scene scene = new Scene();
        // isCurrent stays false, so the inputs set through the Network setters and the full axes
        // are both overridden with zero.
        scene.car.NetworkthrottleInput = 1;
        scene.car.NetworksteerInput = 1;
        Scene.Axes(1, 1);
        Scene.Steps(1);
        Assert.Equal(0f, scene.car.throttleInput);
        Assert.Equal(0f, scene.car.steerInput);
    }

    [Fact]
    public void ChangingTheSteeringTypeSwitchesTheController()
    {
        Scene scene = new Scene(steeringType: 2);
        scene.control.isCurrent = true;
        Scene.Axes(1, 0);
        Scene.Steps(1);
        Assert.Equal(1f, scene.car.steerInput);

        // The new setting applies from the next step, without rebuilding the scene.
        GameSettings.GetInstance().SetSteeringType(1);
        Scene.Steps(1);
        Assert.Equal(0.104f, scene.car.steerInput, 3);
    }
}
