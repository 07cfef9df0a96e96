/*
 * Drives the tractor assistant end to end through a Scene. Each test starts AI control on the
 * scene's field, advances the shared simulation with Scene.Steps or StepUntil, and then checks
 * several things: the synced vehicle inputs, the tool's working state, the field's aiControllers
 * list, the event manager's flag and the captured console log. Separate cases cover starting,
 * stopping, player takeover, joint speeds, throttle limits, the driver model and the stuck
 * timeout. Every Scene resets the simulation, so a test that builds a second Scene only steps that
 * later one.
 */
using GameCache;
using UnityEngine;
using Xunit;

/// <summary>The assistant's work through StartAIControl, its loops and StopAIControl.</summary>
public class AssistantTests
{
    /// <summary>
    /// The field spans x 6 to 14 and z 20 to 40, so a 4 m tool gives two rows, on x 8 and x 12.
    /// rowsWorked counts only rising edges of IsWorking, because working still holds the previous
    /// step's state when it is read.
    /// </summary>
    [Fact]
    public void WorksTheFieldInSimplifiedPhysicsWithTheToolOnOnlyOnRowsThenFinishes()
    {
        // The tractor starts at (8,10) heading +z, with its tool 3 m behind at (8,7).
        Scene scene = new Scene(8, 10, simplified: true);
        scene.control.StartAIControl(scene.field);
        int rowsWorked = 0;
        bool working = false;
        Scene.StepUntil(() =>
        {
            if (scene.tool.IsWorking)
            {
                Vector3 toolPosition = scene.tool.transform.position;
                // On a row line, and within the field but for the 1 m the navigation point stands behind the pivot.
                Assert.True(Mathf.Abs(toolPosition.x - 8) < 0.1f || Mathf.Abs(toolPosition.x - 12) < 0.1f);
                Assert.InRange(toolPosition.z, 18.9f, 41.1f);
                rowsWorked += working ? 0 : 1;
            }
            working = scene.tool.IsWorking;
            return !scene.control.GetIsAiControlled();
        });

        // Finishing is expected to unregister the controller that StartAIControl added to the
        // field's list.
        Assert.Equal(2, rowsWorked);
        Assert.Contains("Notification: AI_FINISHED", scene.log.ToString());
        Assert.Empty(scene.field.aiControllers);
    }

    [Fact]
    public void DriverModelShowsWhileTheAssistantDrivesUnlessInFirstPersonOrOnAMultiplayerClient()
    {
        // The model starts inactive, so its activation can be credited to StartAIControl.
        Scene scene = new Scene(simplified: true);
        GameObject model = new GameObject("Driver");
        model.SetActive(false);
        scene.control.assistantModel = model;
        scene.control.StartAIControl(scene.field);
        Assert.True(model.activeSelf);

        scene.control.SetPlayerInFPS(true);
        scene.control.SetAssistantModelVisibility(true);
        Assert.False(model.activeSelf);

        // Under this setup, with the game flagged as multiplayer and an MgNetworkPlayer created,
        // raising PlayerLoaded is expected to leave the model active again.
        scene.game.muliplayerGame = true;
        new GameObject("Network").AddComponent<MgNetworkPlayer>();
        EventsManager.GetInstance().PlayerLoaded(null);
        Assert.True(model.activeSelf);
    }

    /// <summary>
    /// Sets hasJoint and adds front and back joint points 1 m ahead of and behind the tractor's
    /// origin. The returned VehicleJoint lets tests read and preset the speeds.
    /// </summary>
    private static VehicleJoint AddJoint(Scene scene)
    {
        GameObject tractor = scene.control.gameObject;
        scene.control.hasJoint = true;
        scene.control.jointSteerFront = Scene.Child(tractor, "FrontJoint", new Vector3(0, 0, 1)).transform;
        scene.control.jointSteerBack = Scene.Child(tractor, "BackJoint", new Vector3(0, 0, -1)).transform;
        return tractor.AddComponent<VehicleJoint>();
    }

    [Fact]
    public void StartRegistersRaisesTheJointSpeedsAndSetsTheThrottleFactor()
    {
        Scene scene = new Scene(simplified: true);
        VehicleJoint joint = AddJoint(scene);
        scene.car.maxSpeedForward = 30;
        // Starting is expected to raise the joint to 70 and 2, register the controller and set
        // IsAiActive.
        scene.control.StartAIControl(scene.field);

        Assert.True(scene.control.GetIsAiControlled());
        Assert.Contains(scene.control, scene.field.aiControllers);
        Assert.Equal(70f, joint.rotationSpeed);
        Assert.Equal(2f, joint.steerReleaseSpeed);
        Assert.True(EventsManager.GetInstance().IsAiActive);
        // Off the rows the top speed is limited to the throttle factor.
        Scene.StepUntil(() => scene.tool.IsWorking);
        // Waiting for the tool to switch on and then off again puts the tractor past the first row
        // end, on the headland. There, with maxSpeedForward 30 and a plain tool, the reduction is
        // 0.35; with a trailer and 15 it is 0.275.
        Scene.StepUntil(() => !scene.tool.IsWorking);
        Assert.Equal(0.35f, scene.vehicle.topSpeedReduction, 3);

        // Building this Scene resets the simulation, so from here on only the trailer tractor is
        // stepped.
        Scene trailer = new Scene(simplified: true);
        trailer.tool.isTrailer = true;
        trailer.car.maxSpeedForward = 15;
        trailer.control.StartAIControl(trailer.field);
        Scene.StepUntil(() => trailer.tool.IsWorking);
        Scene.StepUntil(() => !trailer.tool.IsWorking);
        Assert.Equal(0.55f / 2, trailer.vehicle.topSpeedReduction, 3);
    }

    [Fact]
    public void StartWithoutAFieldRetriesWithTheVehiclesActiveField()
    {
        Scene scene = new Scene(simplified: true);
        // The detector collider sits at the tractor's origin. With no field given and no active
        // field on the vehicle yet, Start leaves control off.
        scene.control.fallbackFieldDetector = Scene.Child(scene.control.gameObject, "Detector", new Vector3(0, 0, 0)).AddComponent<Collider>();
        scene.control.StartAIControl(null);
        Assert.False(scene.control.GetIsAiControlled());

        // Once the vehicle reports an active field, a single step is enough for the retry to take
        // control and register with that field.
        scene.vehicle.activeField = scene.field;
        Scene.Steps(1);
        Assert.True(scene.control.GetIsAiControlled());
        Assert.Contains(scene.control, scene.field.aiControllers);
    }

    [Fact]
    public void StopUndoesTheStart()
    {
        Scene scene = new Scene(8, 10, simplified: true);
        VehicleJoint joint = AddJoint(scene);
        // Joint speeds 30 and 1.5 are set before Start, which raises them to 70 and 2. Seeing 30
        // and 1.5 after Stop shows they were captured and put back.
        joint.rotationSpeed = 30;
        joint.steerReleaseSpeed = 1.5f;
        GameObject model = new GameObject("Driver");
        scene.control.assistantModel = model;
        scene.control.StartAIControl(scene.field);
        Scene.StepUntil(() => scene.tool.IsWorking);

        scene.control.StopAIControl();
        Assert.False(scene.control.GetIsAiControlled());
        Assert.False(scene.tool.IsWorking);
        Assert.Empty(scene.field.aiControllers);
        // With the tool still attached, the top speed reduction after Stop is 0.75, the handbrake
        // is full and the throttle is zero.
        Assert.Equal(0.75f, scene.vehicle.topSpeedReduction);
        Assert.Equal(1f, scene.car.handbrakeInput);
        Assert.Equal(0f, scene.car.throttleInput);
        Assert.Equal(30f, joint.rotationSpeed);
        Assert.Equal(1.5f, joint.steerReleaseSpeed);
        Assert.False(EventsManager.GetInstance().IsAiActive);
        Assert.False(model.activeSelf);
        Vector3 stoppedAt = scene.control.transform.position;
        // Ten further steps must leave the ground position unchanged; only x and z are compared.
        Scene.Steps(10);
        Assert.True(VectorUtils.xz(scene.control.transform.position) == VectorUtils.xz(stoppedAt), "the loops are stopped");

        // With no equipment the top speed is back to full; with no captured joint speeds, 25 and 1.2.
        Scene bare = new Scene();
        // Stop runs here with no Start before it, so nothing was captured. rotationSpeed is set to
        // 70 first, so the 25 seen later is a reset and not a leftover.
        VehicleJoint bareJoint = AddJoint(bare);
        bareJoint.rotationSpeed = 70;
        bare.vehicle.connectedChildren.Clear();
        bare.control.StopAIControl();
        Assert.Equal(1f, bare.vehicle.topSpeedReduction);
        Assert.Equal(25f, bareJoint.rotationSpeed);
        Assert.Equal(1.2f, bareJoint.steerReleaseSpeed);
    }

    [Fact]
    public void PlayerInputTakesOverButWithSteeringTypeTwoSteerAloneDoesNot()
    {
        Scene scene = new Scene(8, 10, simplified: true, steeringType: 2);
        // isCurrent lets the player's axes reach this tractor.
        scene.control.isCurrent = true;
        scene.control.StartAIControl(scene.field);
        // Under steering type 2, full steer alone keeps the assistant in control, while reversing
        // takes over.
        Scene.Axes(1, 0);
        Scene.Steps(1);
        Assert.True(scene.control.GetIsAiControlled());
        Scene.Axes(0, -1);
        Scene.Steps(1);
        Assert.False(scene.control.GetIsAiControlled());

        GameSettings.GetInstance().SetSteeringType(1);
        // The axes return to zero before restarting, so the earlier -1 throttle is not what takes
        // over. With type 1, full steer alone now does.
        Scene.Axes(0, 0);
        scene.control.StartAIControl(scene.field);
        Scene.Axes(1, 0);
        Scene.Steps(1);
        Assert.False(scene.control.GetIsAiControlled());
    }

    [Fact]
    public void NormalPhysicsDrivesTowardAWaypointAheadAndReversesToOneBehind()
    {
        // At (0,0) heading +z, the first waypoint (8,24) is ahead and to the right.
        Scene ahead = new Scene();
        ahead.control.StartAIControl(ahead.field);
        Scene.Steps(1);
        // Positive steer turns toward +x, and GetSteeringValue reports the same value as the
        // synced steer input.
        Assert.True(ahead.car.steerInput > 0);
        Assert.Equal(1f, ahead.car.throttleInput);
        Assert.Equal(ahead.car.steerInput, ahead.control.GetSteeringValue());

        // At (8,30) heading +z, it is straight behind.
        Scene behind = new Scene(8, 30);
        // Waypoint (8,24) lies 6 m straight behind, so the throttle is full reverse.
        behind.control.StartAIControl(behind.field);
        Scene.Steps(1);
        Assert.Equal(-1f, behind.car.throttleInput);
    }

    [Fact]
    public void AVehicleThatDoesNotMoveGivesUpAfterMoreThanThreeStuckEvents()
    {
        // A rigidbody moving along z counts as moving, so it is not stuck.
        Scene scene = new Scene();
        // 1100 moving steps are more than the 1008 the stuck case allows. Still being in control
        // afterwards therefore shows a moving vehicle is not counted as stuck.
        scene.car.cachedRigidbody.velocity = new Vector3(0, 0, 5);
        scene.control.StartAIControl(scene.field);
        Scene.Steps(1100);
        Assert.True(scene.control.GetIsAiControlled());

        scene.car.cachedRigidbody.velocity = new Vector3(0, 0, 0);
        // The count starts once the velocity is zeroed, so the range measures standing time only:
        // 4 × 250 = 1000 to 4 × 252 = 1008 steps.
        int steps = Scene.StepUntil(() => !scene.control.GetIsAiControlled());
        Assert.Contains("Notification: AI_STUCK", scene.log.ToString());
        // Four stuck events of more than 2.5 s standing, at one 0.01 s loop pass a step.
        Assert.InRange(steps, 4 * 250, 4 * 252);
    }
}
