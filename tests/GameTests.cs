/*
 * Plays the game through Game and Engine.Frame with xUnit, and checks the text screen, the
 * controller's fields, PlayerPrefs and the lines printed to the console. Each test starts from an
 * empty prefs file and its own captured output, then loads a mode and ship. FlyClear and
 * FlyClearUntil run frames while pushing oncoming shards and diamonds aside, so time passes
 * without hits. Pass and Collect instead put one shard or diamond at the ship for a single frame,
 * to force a crash, near miss or pickup. Count and Shown read the printed lines and the last line
 * of the screen.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// TargetController keeps its state in statics: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test counts only the lines printed during its
    /// own run.
    /// </summary>
    private readonly StringWriter output = new StringWriter();

    public GameTests()
    {
        // Points the prefs at a file in the temp folder and empties it, so no test sees keys left
        // by another test or by a normal run.
        PlayerPrefs.path = Path.Combine(Path.GetTempPath(), "shard-run-tests.json");
        PlayerPrefs.DeleteAll();
        Console.SetOut(output);
    }

    private static TargetController Controller => Game.Controller;
    private static Vector3 Ship => PlaneController.Instance.transform.position;

    /// <summary>Runs frames, moving each shard and diamond that is about to reach the ship aside first.</summary>
    private static void FlyClear(float seconds)
    {
        // Assumes 30 frames a second: FlyClear(4.1f) runs 123 frames. It stops early once the menu
        // has loaded.
        for (int frame = 0; frame < seconds * 30 && !Game.AtMenu; frame++)
        {
            foreach (GameObject obj in TargetController.TargetsInScene.Concat(TargetController.PowersInScene))
            {
                Transform t = obj.transform;
                // Anything nearer than z 20 whose x lies within 0.32 times its x scale plus 2 of
                // the ship's x is moved 1000 units to the right. Its y and z are kept.
                if (t.position.z < 20 && Math.Abs(t.position.x - Ship.x) <= 0.32f * t.localScale.x + 2)
                {
                    t.position = new Vector3(Ship.x + 1000, t.position.y, t.position.z);
                }
            }
            Engine.Frame();
        }
    }

    /// <summary>
    /// Checks before each single frame. It never returns if the condition never comes true.
    /// </summary>
    private static void FlyClearUntil(Func<bool> done)
    {
        while (!done())
        {
            FlyClear(1 / 30f);
        }
    }

    private static GameObject KeepFirst(System.Collections.Generic.List<GameObject> objects)
    {
        // Destroys all but the first and trims the list to one entry, so the scene's counts match.
        // The list must hold at least one object.
        objects.Skip(1).ToList().ForEach(UnityEngine.Object.Destroy);
        objects.RemoveRange(1, objects.Count - 1);
        return objects[0];
    }

    /// <summary>Keeps one shard, brings it level with the ship at an x offset and runs one frame.</summary>
    private static GameObject Pass(float dx, float width = 10, float height = 20)
    {
        GameObject shard = KeepFirst(TargetController.TargetsInScene);
        shard.transform.localScale = new Vector3(width, shard.transform.localScale.y, height);
        // x scale is the shard's width and z scale its height. It sits at y -1 and z 0, at dx from
        // the ship, for the one frame that follows.
        shard.transform.position = new Vector3(Ship.x + dx, -1, 0);
        Engine.Frame();
        return shard;
    }

    /// <summary>Keeps one diamond, brings it to the ship, runs one frame, then parks it far ahead.</summary>
    private static void Collect()
    {
        GameObject diamond = KeepFirst(TargetController.PowersInScene);
        diamond.transform.position = new Vector3(Ship.x, -3, 0);
        Engine.Frame();
        // After the frame, the diamond is parked far ahead so that it is not at the ship on later
        // frames.
        diamond.transform.position = new Vector3(0, -3, 100000);
    }

    /// <summary>
    /// Matches whole trimmed lines, for example "PROTO shatters" or "sound: CrashSound".
    /// </summary>
    private int Count(string line) => output.ToString().Split('\n').Count(l => l.Trim() == line);

    /// <summary>
    /// Names must match exactly, so a greyed button only matches with its " (greyed)" suffix.
    /// </summary>
    private static bool Shown(string name) => Game.Screen().Split("\nshown: ")[1].Split(", ").Contains(name);

    [Fact]
    public void LevelModeStartShowsBestAndLevelPanelAndSpawnsAhead()
    {
        PlayerPrefs.SetInt("MaxScore0", 7);
        Game.Load();
        Assert.Equal(60, TargetController.TargetsInScene.Count);
        Assert.Equal(5, TargetController.PowersInScene.Count);
        Assert.All(TargetController.TargetsInScene.Concat(TargetController.PowersInScene), o => Assert.True(o.transform.position.z > 100));
        Assert.Equal("7", Controller.MaxScoreTxt.text);
        Assert.Equal(("1", "BAMBOO"), (Controller.NewLevelText.text, Controller.NewLevelNameText.text));
        Assert.True(Shown("NewLevelPanel") && Shown("PROTO") && !Shown("PHOENIX"));
        // 4.1 s is 123 frames, enough for the 4 s panel clip to end.
        FlyClear(Game.ClipLength + 0.1f);
        Assert.False(Shown("NewLevelPanel"));
    }

    [Fact]
    public void ChallengeModeShowsItsBestAndPlaysGeneratedLevels()
    {
        PlayerPrefs.SetInt("MaxScore", 5);
        Game.Load("challenge");
        Assert.Equal(("5", "LEVEL", 55, 1), (Controller.MaxScoreTxt.text, Controller.NewLevelNameText.text, TargetController.TargetsInScene.Count, TargetController.PowersInScene.Count));
        FlyClearUntil(() => Controller.NewLevelText.text == "2");
        Assert.Equal(("LEVEL", 75f), (Controller.NewLevelNameText.text, TargetController.Speed));
        Assert.Equal(0, PlayerPrefs.GetInt("1idx"));
    }

    [Fact]
    public void SecondShipIsShownAndHasOneExtraLifePerRun()
    {
        Color black = new Color(19f / 255f, 19f / 255f, 20f / 255f);
        Game.Load("level", "PHOENIX");
        Assert.True(Shown("PHOENIX") && !Shown("PROTO"));
        Assert.Equal(1, PlaneController.Instance.CurrentShip);
        // On PHOENIX the first hit only shatters the ship and darkens its material. The second hit
        // ends the run.
        Pass(0);
        Assert.Equal(1, Count("PHOENIX shatters"));
        Assert.Equal(black, Controller.ShipMeshPheonix.material.color);
        Assert.False(Shown("RetryPanel"));
        Assert.Equal(70f, TargetController.Speed);
        Pass(0);
        Assert.True(Shown("RetryPanel"));
        Game.Command("click retry");
        Assert.Equal(Color.white, Controller.ShipMeshPheonix.material.color);
        // After retry, one frame is needed before the next hit. That hit again uses the extra
        // life, so the retry panel stays hidden.
        Engine.Frame();
        Pass(0);
        Assert.False(Shown("RetryPanel"));
    }

    [Fact]
    public void FlyingMovesShardsToTheGroundAndSteeringMovesTheShip()
    {
        Game.Load();
        float[] before = TargetController.TargetsInScene.Select(s => s.transform.position.z).ToArray();
        // Worked numbers: 60 frames at RotationSpeed 2 and axis 1 put the ship at x 120. Each
        // shard's z drops by 140, which is 2 s at speed 70.
        string screen = Game.Command("fly 2 right");
        Assert.Contains("CurrentDistanceTxt: 1 ", screen);
        Assert.Contains("bars: 0.07 0.07 | ship x: 120.0 |", screen);
        Assert.Equal(60, PlaneController.TickCounter);
        Assert.All(TargetController.TargetsInScene.Select((s, i) => (s.transform.position, before[i])), p =>
        {
            Assert.Equal(p.Item2 - 140, p.position.z, 0.01);
            Assert.Equal(-1, p.position.y);
        });
    }

    [Theory]
    [InlineData("level", "MaxScore0", 0)]
    [InlineData("challenge", "MaxScore", 5)]
    public void CrashEndsTheRunAndSavesTheBestOfTheMode(string mode, string key, int best)
    {
        PlayerPrefs.SetInt(key, best);
        Game.Load(mode);
        FlyClear(1.9f);
        Pass(0);
        // The run scores 1, so the shown best is the larger of 1 and the stored best. For example,
        // challenge with 5 keeps "5", while level with 0 shows "1" and the new-high-score text.
        string high = Math.Max(best, 1).ToString();
        Assert.Equal((Math.Max(best, 1), 0), (PlayerPrefs.GetInt(key), PlayerPrefs.GetInt(key == "MaxScore" ? "MaxScore0" : "MaxScore")));
        Assert.Equal(("1", high, high), (Controller.ScoreTxt.text, Controller.HighScoreText.text, Controller.MaxScoreTxt.text));
        Assert.Equal(best == 0, Shown("NewHighScoreTxt"));
        Assert.True(Shown("RetryPanel") && Shown("ContinueWithAdButton") && Shown("ContinueWithDiamondButton (greyed)"));
        // After the crash timeScale is 0.02, and steering then leaves the ship at x 0.
        Assert.Equal((1, 1, 0.02f), (Count("PROTO shatters"), Count("sound: CrashSound"), Time.timeScale));
        Assert.Contains("ship x: 0.0 ", Game.Command("fly 1 right"));
    }

    [Theory]
    [InlineData(20, 30, 5.0f, false, "crash")]
    [InlineData(20, 30, 5.2f, false, "right")]
    [InlineData(8, 20, 2.3f, false, "crash")]
    [InlineData(20, 10, -5.0f, false, "left")]
    [InlineData(20, 30, -6.2f, false, "none")]
    [InlineData(20, 30, 0, true, "none")]
    public void ShardsWithinTheHitRadiusCrashAndCloseOnesBlinkTheirSide(float width, float height, float dx, bool loading, string outcome)
    {
        Game.Load();
        SceneChangeController.isLoading = loading;
        Pass(dx, width, height);
        Assert.Equal(outcome == "crash", Shown("RetryPanel"));
        Assert.Equal(outcome == "left", Controller.LeftBlinkObj.color.a > 0);
        Assert.Equal(outcome == "right", Controller.RightBlinkObj.color.a > 0);
        Assert.Equal(outcome == "left" || outcome == "right" ? 1 : 0, Count("sound: CloseCallSound"));
    }

    [Fact]
    public void DiamondsShowOnTheHudAndAreSavedAtTheCrash()
    {
        PlayerPrefs.SetInt("DIAMONDS", 40);
        Game.Load();
        Collect();
        Assert.Equal("41", Controller.DiamondTextHUD.text);
        Assert.True(Controller.DiamondHUD.color.a > 0);
        // The pickup shows 41 on the HUD while the saved count stays 40 until the crash.
        Assert.Equal((1, 1, 40), (Count("diamond_new shatters"), Count("sound: DiamondSound1"), PlayerPrefs.GetInt("DIAMONDS")));
        Pass(0);
        Assert.Equal((41, "41"), (PlayerPrefs.GetInt("DIAMONDS"), Controller.TotalDiamondsText.text));
    }

    [Fact]
    public void PickupSoundStepsUpAndStartsOverAfterThreeSeconds()
    {
        Game.Load();
        for (int i = 0; i < 4; i++)
        {
            Collect();
        }
        FlyClear(3.1f);
        Collect();
        string[] sounds = output.ToString().Split('\n').Where(l => l.StartsWith("sound: Diamond")).ToArray();
        // Takes the last character of each diamond sound: it rises 1, 2, 3, stays at 3, and
        // returns to 1 after a 3.1 s gap.
        Assert.Equal(new[] { "1", "2", "3", "3", "1" }, sounds.Select(l => l.Trim()[^1..]));
    }

    [Fact]
    public void FunnelNarrowsIntoTheCorridorWhichEndsAtTheFinishShare()
    {
        Game.Load();
        FlyClearUntil(() => Controller.LBar.fillAmount >= 0.4f);
        // Level 1: the funnel starts 60 wide around the ship's x (0); the corridor is 15 to 16 wide.
        for (float width = 60; width > 15; width -= 0.5f)
        {
            // Pass(1000) keeps the shard clear of the ship, and the asserted x is where that frame
            // places it next. Walls alternate left then right, narrowing by 0.5: -60, 59.5, -59.5,
            // 59 and so on, down to 15.5.
            Assert.Equal(-width, Pass(1000).transform.position.x);
            Assert.Equal(width - 0.5f, Pass(1000).transform.position.x);
        }
        Transform wall = Pass(1000).transform;
        Assert.InRange(wall.position.x, -16, -15);
        Assert.InRange(wall.localScale.z, 50, 60);
        FlyClearUntil(() => Controller.LBar.fillAmount >= 0.7f);
        // Past 0.7 of the bar, placed y alternates between -1 and 199.
        Assert.Equal(-1, Pass(1000).transform.position.y);
        Assert.Equal(199, Pass(1000).transform.position.y);
    }

    [Fact]
    public void FinishingALevelShowsTheNextAndSavesItsRecords()
    {
        Game.Load();
        Game.Command("fly 1 right");
        FlyClearUntil(() => Controller.NewLevelText.text == "2");
        Assert.Equal("VALLEY", Controller.NewLevelNameText.text);
        Assert.True(Shown("NewLevelPanel"));
        Assert.Equal((1, 30), (PlayerPrefs.GetInt("1idx"), PlayerPrefs.GetInt("1val")));
        Assert.Equal(1, Count("achievement ACHIEVEMENT_ID_LEVEL_1: 100"));
        Engine.Frame();
        // Right after the level change no shards remain. After 2.5 s, level 2 has 55 shards.
        Assert.Empty(TargetController.TargetsInScene);
        FlyClear(2.5f);
        Assert.Equal(55, TargetController.TargetsInScene.Count);
    }

    [Fact]
    public void LevelNineUnlocksTheSecondShipOnceAndLevelTenEndsTheMode()
    {
        Game.Load();
        FlyClearUntil(() => Controller.NewLevelText.text == "10");
        // Reaching level 10 shows the ship panel in place of the level panel and stores PHOENIX as
        // 1. The level panel follows once the clip ends.
        Assert.True(Shown("NewShipPanel") && !Shown("NewLevelPanel"));
        Assert.Equal(1, PlayerPrefs.GetInt("PHOENIX"));
        FlyClear(Game.ClipLength + 0.1f);
        Assert.True(!Shown("NewShipPanel") && Shown("NewLevelPanel"));
        FlyClearUntil(() => Game.AtMenu);
        // The end of level mode loads scene 0 through BackToPreviousScene, which leaves isLoading
        // set.
        Assert.Equal((0, true), (UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex, SceneChangeController.isLoading));
        Assert.Equal((1, 1), (Count("achievement ACHIEVEMENT_ID_NEW_SHIP_1: 100"), Count("achievement ACHIEVEMENT_ID_LEVEL_10: 100")));
        Assert.Equal(("11", "SALVATION"), (Controller.NewLevelText.text, Controller.NewLevelNameText.text));
    }

    [Fact]
    public void RetryRestartsAtLevelOne()
    {
        Game.Load();
        FlyClearUntil(() => Controller.NewLevelText.text == "2");
        FlyClear(3);
        Pass(0);
        Assert.DoesNotContain("RetryPanel", Game.Command("click retry"));
        Engine.Frame();
        // Retry returns to level 1's values: 60 shards, speed 70 and normal time.
        Assert.Equal((60, 70f, 1f), (TargetController.TargetsInScene.Count, TargetController.Speed, Time.timeScale));
        Assert.Equal("0", Controller.CurrentDistanceTxt.text);
    }

    [Fact]
    public void ContinueWithDiamondsCountsDownAndRestartsTheFailedLevel()
    {
        PlayerPrefs.SetInt("DIAMONDS", 100);
        Game.Load();
        FlyClearUntil(() => Controller.NewLevelText.text == "2");
        FlyClear(3);
        Pass(0);
        Game.Command("click diamonds");
        // The diamond continue spends 100 diamonds, leaving 0 of 100. The distance resumes at 21,
        // and a 3-2-1 countdown runs before level 2 starts again.
        Assert.Equal(0, PlayerPrefs.GetInt("DIAMONDS"));
        Engine.Frame();
        Assert.Equal("21", Controller.CurrentDistanceTxt.text);
        var counts = new System.Collections.Generic.List<string>();
        while (Shown("CountDownObj"))
        {
            counts.Add(Controller.CountDown.text);
            Engine.Frame();
        }
        Assert.Equal(new[] { "3", "2", "1" }, counts.Distinct());
        Assert.Equal(("2", "VALLEY"), (Controller.NewLevelText.text, Controller.NewLevelNameText.text));
        FlyClear(2.5f);
        Assert.Equal(55, TargetController.TargetsInScene.Count);
    }

    [Fact]
    public void EachContinueServesOnceARunAndRetryRestoresBoth()
    {
        PlayerPrefs.SetInt("DIAMONDS", 250);
        Game.Load();
        Pass(0);
        Assert.True(Shown("ContinueWithAdButton") && Shown("ContinueWithDiamondButton"));
        Game.Command("click ad");
        FlyClear(5);
        Pass(0);
        Assert.Equal("ContinueWithAdButton is greyed out.", Game.Command("click ad"));
        Assert.True(Shown("RetryPanel"));
        Game.Command("click diamonds");
        FlyClear(5);
        Pass(0);
        // The diamond continue took 100 of 250, leaving 150. After retry only 99 remain, so the ad
        // button returns while the diamond button stays greyed.
        Assert.Equal(150, PlayerPrefs.GetInt("DIAMONDS"));
        Assert.True(Shown("ContinueWithAdButton (greyed)") && Shown("ContinueWithDiamondButton (greyed)"));
        Game.Command("click retry");
        PlayerPrefs.SetInt("DIAMONDS", 99);
        Engine.Frame();
        Pass(0);
        Assert.True(Shown("ContinueWithAdButton") && Shown("ContinueWithDiamondButton (greyed)"));
    }

    [Fact]
    public void PanelsOpenAndCloseFromButtons()
    {
        Game.Load();
        Assert.True(Shown("NewLevelPanel"));
        Game.Command("close NewLevelPanel");
        Assert.False(Shown("NewLevelPanel"));
        Game.Command("open NewShipPanel");
        Assert.True(Shown("NewShipPanel"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SignInAtStartLetsTheScoreReachTheLeaderboard(bool signedIn)
    {
        // Cleared first, so the assertion below shows that the scene's Start signed in. Setting it
        // afterwards decides whether the crash score is reported.
        GooglePlayManager.isLoggedIn = false;
        Game.Load("challenge");
        Assert.True(GooglePlayManager.isLoggedIn);
        GooglePlayManager.isLoggedIn = signedIn;
        FlyClear(1.9f);
        Pass(0);
        Assert.Equal(signedIn ? 1 : 0, Count("leaderboard LEADERBOARD_ID_CHALLENGE: 1"));
    }

    [Theory]
    [InlineData("level", 1, 70, 2)]
    [InlineData("level", 11, 100, 2.339)]
    [InlineData("challenge", 1, 65, 2)]
    [InlineData("challenge", 2, 75, 2.056)]
    [InlineData("challenge", 4, 125, 2.621)]
    [InlineData("challenge", 9, 425, 5.5)]
    [InlineData("challenge", 10, 500, 5.5)]
    [InlineData("challenge", 1000, 500, 5.5)]
    public void LevelTablesSetSpeedAndTurnRate(string mode, int level, float speed, double turnRate)
    {
        Game.Load(mode);
        Controller.SetLevelParameters(level);
        Assert.Equal(speed, TargetController.Speed);
        Assert.Equal(turnRate, PlaneController.Instance.RotationSpeed, 0.001);
    }
}
