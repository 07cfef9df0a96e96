/*
 * Places obstacles in a Scene under normal physics and checks the assistant's synced inputs and
 * IsWaiting. The cases cover ray fans from front and back origins filtered by raycastLayerMask,
 * contacts sent as OnCollisionEnter and OnCollisionExit messages, MediumObjects contacts that move
 * the next waypoint, and two assistants whose paths cross. Obstacle puts each collider on the
 * layer given by its name argument.
 */
using UnityEngine;
using Xunit;

/// <summary>Obstacles and collisions: ray fans, contacts and yielding between assistants, in normal physics.</summary>
public class ObstacleTests
{
    private static GameObject Obstacle(Vector3 position, float radius, string layerName)
    {
        GameObject obstacle = new GameObject(layerName);
        obstacle.transform.position = position;
        obstacle.layer = LayerMask.NameToLayer(layerName);
        obstacle.AddComponent<Collider>().radius = radius;
        return obstacle;
    }

    [Fact]
    public void AnObstacleInTheFrontFanBrakesTheMovingAssistantUntilItIsGone()
    {
        Scene scene = new Scene();
        // Only the Obstacle layer is in the mask. The front origin is at z 2, and the obstacle's
        // 0.5 m radius puts its near edge at z 4, 2 m beyond that origin.
        scene.control.raycastLayerMask = 1 << LayerMask.NameToLayer("Obstacle");
        scene.control.rayCastOriginForward = Scene.Child(scene.control.gameObject, "Front", new Vector3(0, 0, 2)).transform;
        scene.car.cachedRigidbody.velocity = new Vector3(0, 0, 3);
        GameObject obstacle = Obstacle(new Vector3(0, 0, 4.5f), 0.5f, "Obstacle");
        scene.control.StartAIControl(scene.field);
        Scene.Steps(1);
        Assert.Equal(1f, scene.car.handbrakeInput);
        Assert.Equal(0f, scene.car.throttleInput);
        Assert.True(scene.control.IsWaiting);

        // Disabling the obstacle clears the fan; within 12 steps the handbrake is off and the
        // throttle is full again.
        obstacle.SetActive(false);
        Scene.Steps(12);
        Assert.Equal(0f, scene.car.handbrakeInput);
        Assert.Equal(1f, scene.car.throttleInput);
    }

    [Fact]
    public void TheRearFanIgnoresTheOwnToolButBrakesTheReversingAssistantForAnObstacle()
    {
        // At (8,30) heading +z the first waypoint is straight behind, so it reverses.
        Scene scene = new Scene(8, 30);
        scene.control.raycastLayerMask = 1 << LayerMask.NameToLayer("Obstacle");
        scene.control.rayCastOriginBackward = Scene.Child(scene.control.gameObject, "Back", new Vector3(0, 0, -2)).transform;
        // The rear origin is at (8,28), and the tractor's own tool at (8,27) is on the Obstacle
        // layer. The first step still reverses at -1, so the tool does not count.
        scene.tool.gameObject.layer = LayerMask.NameToLayer("Obstacle");
        scene.tool.gameObject.AddComponent<Collider>().radius = 0.4f;
        scene.car.cachedRigidbody.velocity = new Vector3(0, 0, -2);
        scene.control.StartAIControl(scene.field);
        Scene.Steps(1);
        Assert.Equal(-1f, scene.car.throttleInput);

        // The obstacle added at (6.85,26) lies behind the tractor and to its -x side, within the
        // rear fan.
        Obstacle(new Vector3(6.85f, 0, 26), 0.5f, "Obstacle");
        Scene.Steps(12);
        Assert.Equal(1f, scene.car.handbrakeInput);
        Assert.Equal(0f, scene.car.throttleInput);
        Assert.True(scene.control.IsWaiting);
    }

    [Fact]
    public void AVehicleContactStopsDrivingUntilItEnds()
    {
        Scene scene = new Scene();
        scene.car.cachedRigidbody.velocity = new Vector3(0, 0, 0.5f);
        // The contacted object sits on the Vehicle layer, 3 m ahead. The contact arrives by
        // message rather than by physics, so it lasts until the matching OnCollisionExit.
        Collision contact = new Collision(Obstacle(new Vector3(0, 0, 3), 1, "Vehicle").GetComponent<Collider>());
        scene.control.StartAIControl(scene.field);
        scene.control.gameObject.SendMessage("OnCollisionEnter", contact);
        Scene.Steps(1);
        Assert.Equal(1f, scene.car.handbrakeInput);
        Assert.Equal(0f, scene.car.throttleInput);

        scene.control.gameObject.SendMessage("OnCollisionExit", contact);
        Scene.Steps(1);
        Assert.Equal(1f, scene.car.throttleInput);
    }

    [Fact]
    public void AMediumObstacleSkipsAheadOnceOrWhileRevertingTakesTheNextWaypoint()
    {
        Scene scene = new Scene(8, 10, simplified: true);
        // The MediumObjects collider is placed at z -50, far from every ray, so only the sent
        // contacts act.
        Collision contact = new Collision(Obstacle(new Vector3(0, 0, -50), 0.5f, "MediumObjects").GetComponent<Collider>());
        scene.control.StartAIControl(scene.field);
        Scene.StepUntil(() => scene.tool.IsWorking);

        // Working row 0 toward its end at (8,44): two contacts move that waypoint 2 m, not 4.
        scene.control.gameObject.SendMessage("OnCollisionEnter", contact);
        scene.control.gameObject.SendMessage("OnCollisionEnter", contact);
        Scene.StepUntil(() => !scene.tool.IsWorking);
        // The tractor stands near z 46 when the tool switches off, which is the row end of 44
        // moved once by 2 m.
        Assert.InRange(scene.control.transform.position.z, 45.9f, 46.1f);

        // Heading for the turn at (14,44.5): a contact goes straight on to the next row's start (12,36).
        scene.control.gameObject.SendMessage("OnCollisionEnter", contact);
        // furthestX records the largest x reached before the tool works again. Peaking at 12
        // rather than 14 shows the turn waypoint was skipped.
        float furthestX = 0;
        Scene.StepUntil(() =>
        {
            furthestX = Mathf.Max(furthestX, scene.control.transform.position.x);
            return scene.tool.IsWorking;
        });
        Assert.InRange(furthestX, 11.9f, 12.1f);
    }

    [Theory]
    // Me heading +x, the other at (2,14) heading -z: the headings cross at (2,0), 2 m away.
    [InlineData(90f, 2f, 14f, 180f)]
    // Me heading exactly along +z, the other at (-14,2) heading +x: they cross at (0,2).
    [InlineData(0f, -14f, 2f, 90f)]
    public void OfTwoAssistantsWhoseHeadingsCrossNearbyTheOneWithTheOtherFrontLeftWaits(float myYaw, float otherX, float otherZ, float otherYaw)
    {
        // A myYaw of 0 heads +z and 90 heads +x. The other tractor is added to the same simulation
        // with its own tool. In both cases only this scene's tractor is expected to wait.
        Scene scene = new Scene(0, 0, myYaw);
        CarUserControl other = scene.AddTractor(otherX, otherZ, otherYaw);
        scene.control.StartAIControl(scene.field);
        other.StartAIControl(scene.field);
        Scene.Steps(12);
        Assert.True(scene.control.IsWaiting);
        Assert.False(other.IsWaiting);
    }
}
