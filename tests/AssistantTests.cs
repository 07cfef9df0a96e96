using UnityEngine;
using Xunit;

/// <summary>The assistant's jobs through StartAIControl, its loops and StopAIControl.</summary>
public class AssistantTests
{
    [Fact]
    public void WorksTheFieldInSimplifiedPhysicsWithTheToolOnOnlyOnRowsThenFinishes()
    {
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

        Assert.Equal(2, rowsWorked);
        Assert.Contains("Notification: AI_FINISHED", scene.log.ToString());
        Assert.Empty(scene.field.aiControllers);
    }

    [Fact]
    public void DriverModelShowsWhileTheAssistantDrivesUnlessInFirstPersonOrOnAMultiplayerClient()
    {
        Scene scene = new Scene(simplified: true);
        GameObject model = new GameObject("Driver");
        model.SetActive(false);
        scene.control.assistantModel = model;
        scene.control.StartAIControl(scene.field);
        Assert.True(model.activeSelf);

        scene.control.SetPlayerInFPS(true);
        scene.control.SetAssistantModelVisibility(true);
        Assert.False(model.activeSelf);

        scene.game.muliplayerGame = true;
        new GameObject("Network").AddComponent<MgNetworkPlayer>();
        EventsManager.GetInstance().PlayerLoaded(null);
        Assert.True(model.activeSelf);
    }
}
