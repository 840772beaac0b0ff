using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// TargetController keeps its state in statics: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    private readonly StringWriter output = new StringWriter();

    public GameTests()
    {
        PlayerPrefs.path = Path.Combine(Path.GetTempPath(), "shard-run-tests.json");
        PlayerPrefs.DeleteAll();
        Console.SetOut(output);
    }

    private static TargetController Game_ => Game.Controller;
    private static Vector3 Ship => PlaneController.Instance.transform.position;

    /// <summary>Runs frames, moving each shard that is about to reach the ship aside first.</summary>
    private static void FlyClear(float seconds)
    {
        for (int frame = 0; frame < seconds * 30 && !Game.AtMenu; frame++)
        {
            foreach (GameObject shard in TargetController.TargetsInScene)
            {
                Transform t = shard.transform;
                if (t.position.z < 20 && Math.Abs(t.position.x - Ship.x) <= 0.32f * t.localScale.x + 2)
                {
                    t.position = new Vector3(Ship.x + 1000, t.position.y, t.position.z);
                }
            }
            Engine.Frame();
        }
    }

    /// <summary>Keeps one shard, brings it level with the ship at an x offset and runs one frame.</summary>
    private static GameObject Pass(float dx, float width = 10, float height = 20)
    {
        TargetController.TargetsInScene.Skip(1).ToList().ForEach(UnityEngine.Object.Destroy);
        TargetController.TargetsInScene.RemoveRange(1, TargetController.TargetsInScene.Count - 1);
        GameObject shard = TargetController.TargetsInScene[0];
        shard.transform.localScale = new Vector3(width, shard.transform.localScale.y, height);
        shard.transform.position = new Vector3(Ship.x + dx, -1, 0);
        Engine.Frame();
        return shard;
    }

    /// <summary>Brings a diamond to the ship, runs one frame, then parks it far ahead.</summary>
    private static void Collect()
    {
        GameObject diamond = TargetController.PowersInScene[0];
        diamond.transform.position = new Vector3(Ship.x, -3, 0);
        Engine.Frame();
        diamond.transform.position = new Vector3(0, -3, 100000);
    }

    private static bool Shown(string name) => Game.Screen().Split("\nshown: ")[1].Split(", ").Contains(name);

    [Fact]
    public void LevelModeStartShowsBestAndLevelPanelAndSpawnsAhead()
    {
        PlayerPrefs.SetInt("MaxScore0", 7);
        Game.Load();
        Assert.Equal(60, TargetController.TargetsInScene.Count);
        Assert.Equal(5, TargetController.PowersInScene.Count);
        Assert.All(TargetController.TargetsInScene.Concat(TargetController.PowersInScene), o => Assert.True(o.transform.position.z > 100));
        Assert.Equal("7", Game_.MaxScoreTxt.text);
        Assert.Equal(("1", "BAMBOO"), (Game_.NewLevelText.text, Game_.NewLevelNameText.text));
        Assert.True(Shown("NewLevelPanel") && Shown("PROTO") && !Shown("PHOENIX"));
        FlyClear(Game.ClipLength + 0.1f);
        Assert.False(Shown("NewLevelPanel"));
    }
}
