/*
 * Builds the objects of play scene 1 each time that scene loads, and drives it from text commands.
 * Load stores the mode and ship in PlayerPrefs, asks for scene 1 and runs one frame. That frame's
 * pending load raises sceneLoaded, whose handler sets AtMenu and calls Build. Build fills
 * TargetController's public fields by reflection with named objects, components, clips and
 * materials. Command turns words into steering and frames, or into clicks and panel calls, and
 * Screen reads the result back as three lines of text. Objects is the name table that Build,
 * Command and Screen share, and it holds one scene at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Does Unity's part for the play scene: builds it (build index 1) as the Unity scene holds it,
/// with blank placeholders for art, runs the frames, takes the player's commands and prints the
/// screen as text.
/// </summary>
public static class Game
{
    /// <summary>The placeholder length of the level and new-ship panels' animation clips.</summary>
    public const float ClipLength = 4;

    // Components that sit on another object than one named after their field.
    private static readonly Dictionary<string, string> Holders = new Dictionary<string, string>
    {
        ["ShipMesh"] = "PROTO", ["Exploder"] = "PROTO", ["ShipMeshPheonix"] = "PHOENIX", ["ExploderPheonix"] = "PHOENIX",
    };

    /// <summary>
    /// Maps each parent name to the names that Build puts under it. Because activeInHierarchy
    /// follows the parent, hiding RetryPanel also hides its texts and its three buttons, and those
    /// count as not shown for Click and Screen.
    /// </summary>
    private static readonly Dictionary<string, string[]> Children = new Dictionary<string, string[]>
    {
        ["PlaneController"] = new[] { "PROTO", "PHOENIX" },
        ["PowerPrefab"] = new[] { "diamond_new" },
        ["RetryPanel"] = new[] { "ScoreTxt", "HighScoreText", "NewHighScoreTxt", "TotalDiamondsText", "ContinueWithAdButton", "ContinueWithDiamondButton", "RetryButton" },
        ["ContinueWithAdButton"] = new[] { "ContinueWithAdButton0", "ContinueWithAdButton1", "ContinueWithAdButton2" },
        ["ContinueWithDiamondButton"] = new[] { "ContinueWithDiamondButton0", "ContinueWithDiamondButton1", "ContinueWithDiamondButton2" },
        ["NewLevelPanel"] = new[] { "NewLevelText", "NewLevelNameText" },
        ["CountDownObj"] = new[] { "CountDown" },
    };

    /// <summary>
    /// Build switches these off after parenting. The children listed above for RetryPanel and
    /// CountDownObj start hidden with them.
    /// </summary>
    private static readonly string[] Hidden = { "RetryPanel", "NewHighScoreTxt", "NewLevelPanel", "NewShipPanel", "CountDownObj" };
    /// <summary>
    /// Screen looks each name up with Objects[p], so every name here must have been made by Build.
    /// PROTO and PHOENIX come from Children, NewShipPanel from the animator loop, and the rest from
    /// Children or Hidden.
    /// </summary>
    private static readonly string[] Panels = { "PROTO", "PHOENIX", "NewLevelPanel", "NewShipPanel", "CountDownObj", "RetryPanel", "NewHighScoreTxt" };

    /// <summary>
    /// Filled lazily by Obj, so each name maps to one object. A TargetController field and a
    /// Children entry with the same name share that object.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();

    public static TargetController Controller { get; private set; }

    /// <summary>True once BackToPreviousScene has loaded the menu.</summary>
    public static bool AtMenu { get; private set; }

    /// <summary>
    /// Runs before Load's first line, so the handler is in place before any scene is asked for. It
    /// stays subscribed for the whole process.
    /// </summary>
    static Game()
    {
        SceneManager.sceneLoaded += scene =>
        {
            // Any build index other than 1 counts as the menu. For example, BackToPreviousScene
            // from scene 1 loads 0, which sets AtMenu and builds nothing.
            AtMenu = scene.buildIndex != 1;
            if (!AtMenu)
            {
                Build();
            }
        };
    }

    /// <summary>Sets the play mode and ship where given, as the menu would, and loads the play scene.</summary>
    public static void Load(params string[] args)
    {
        // Later arguments overwrite earlier ones. Any word other than level or challenge is stored
        // as the ship, with no check here.
        foreach (string arg in args)
        {
            if (arg == "level" || arg == "challenge")
            {
                PlayerPrefs.SetInt("PlayMode", arg == "level" ? 0 : 1);
            }
            else
            {
                PlayerPrefs.SetString("SHIP", arg);
            }
        }
        // LoadScene only records the index. This frame performs the load and builds the scene,
        // whose components already got Awake while being added. It then runs Start and one Update,
        // so the scene is live when Load returns.
        SceneManager.LoadScene(1);
        Engine.Frame();
    }

    private static GameObject Obj(string name)
    {
        // Get-or-create by name. A new GameObject also joins the engine's scene list, so it is
        // visible to FindObjectsOfType.
        return Objects.TryGetValue(name, out GameObject obj) ? obj : Objects[name] = new GameObject(name);
    }

    private static void Build()
    {
        // The previous scene's objects were unloaded by the load, so stale entries are dropped
        // before anything is made.
        Objects.Clear();
        Obj("PlaneController").AddComponent<PlaneController>();
        Obj("SceneChangeController").AddComponent<SceneChangeController>();
        Obj("GooglePlayManager").AddComponent<GooglePlayManager>();
        // Adding the component runs its Awake at once, while its fields are still unset. They are
        // filled below, before the first frame calls Start.
        Controller = Obj("TargetController").AddComponent<TargetController>();
        foreach (FieldInfo field in typeof(TargetController).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            Type type = field.FieldType;
            // CrapTargetPrefab and CrapTargetExploder are never read.
            if (field.Name.StartsWith("Crap"))
            {
                continue;
            }
            // Each field's type picks its value. A GameObject field gets the object named after
            // the field. A Component field gets a new component on the object named by Holders, or
            // on one named after the field. ShipMesh and Exploder both land on PROTO, so an
            // Explode prints "PROTO shatters". A clip is named after the field, so a sound prints
            // as "sound: CrashSound". A clip array gets three clips suffixed 1 to 3, for example
            // DiamondSound1 to DiamondSound3.
            object value = type == typeof(GameObject) ? Obj(field.Name)
                : typeof(Component).IsAssignableFrom(type) ? Obj(Holders.GetValueOrDefault(field.Name, field.Name)).AddComponent(type)
                : type == typeof(AudioClip) ? new AudioClip { name = field.Name }
                : type == typeof(AudioClip[]) ? Enumerable.Range(1, 3).Select(i => new AudioClip { name = field.Name + i }).ToArray()
                : type == typeof(Material) ? new Material()
                : null;
            // Other field types give null and keep the value the field already had.
            if (value != null)
            {
                field.SetValue(Controller, value);
            }
        }
        Obj("diamond_new").AddComponent<MeshExploder>();
        // Click looks up a Button on RetryButton, so one is added here.
        Obj("RetryButton").AddComponent<Button>();
        foreach (string panel in new[] { "NewLevelPanel", "NewShipPanel" })
        {
            AnimationClip clip = new AnimationClip { name = panel, length = ClipLength };
            // Each panel's animator carries one clip of ClipLength seconds. The tests wait
            // ClipLength plus a little for a panel to close.
            Obj(panel).AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { clip } };
        }
        foreach (var pair in Children)
        {
            Array.ForEach(pair.Value, child => Obj(child).transform.SetParent(Obj(pair.Key).transform));
        }
        Array.ForEach(Hidden, name => Obj(name).SetActive(false));
    }

    /// <summary>Runs one command and answers with the screen, or with why it could not run.</summary>
    public static string Command(string line)
    {
        // Blank lines or extra spaces give no empty words. An empty line has a null verb and falls
        // through to Help.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string verb = words.FirstOrDefault();
        string arg = words.Length > 1 ? words[1] : null;
        // The number is parsed with the invariant culture, so "fly 1.5 left" works in any locale.
        // More than three words is not a fly command.
        if (verb == "fly" && float.TryParse(arg, System.Globalization.CultureInfo.InvariantCulture, out float seconds) && words.Length <= 3)
        {
            string side = words.Length == 3 ? words[2] : "none";
            if (side != "left" && side != "right" && side != "none")
            {
                return Help;
            }
            // PlaneController reads this axis each frame. It moves RotationSpeed units per frame
            // times the axis value.
            Input.axes["Horizontal"] = side == "left" ? -1 : side == "right" ? 1 : 0;
            // The frame count is seconds times targetFrameRate, rounded. At 30 frames a second,
            // "fly 2 right" runs 60 frames. The loop stops early once a frame has loaded the menu.
            for (int frame = 0; frame < Math.Round(seconds * Application.targetFrameRate) && !AtMenu; frame++)
            {
                Engine.Frame();
            }
            // The axis is reset so that frames run later by other code do not keep steering.
            Input.axes["Horizontal"] = 0;
            // Once the menu has loaded, the active scene index is reported instead of the screen.
            return AtMenu ? "The level mode is over: back to the menu (scene " + SceneManager.GetActiveScene().buildIndex + ")." : Screen();
        }
        if (verb == "click" && words.Length == 2)
        {
            switch (arg)
            {
                // An unknown argument leaves the switch and ends at Help below. Retry goes through
                // the button that Build added, while ad and diamonds use the controller's own
                // buttons and call ContinueLevel with 0 and 1.
                case "retry": return Click(Obj("RetryButton").GetComponent<Button>(), Controller.Retry);
                case "ad": return Click(Controller.ContinueWithAdButton, () => Controller.ContinueLevel(0));
                case "diamonds": return Click(Controller.ContinueWithDiamondButton, () => Controller.ContinueLevel(1));
            }
        }
        if ((verb == "open" || verb == "close") && words.Length == 2)
        {
            // Any built object can be named, not only panels. The object is handed to the
            // controller's open or close handler.
            if (!Objects.TryGetValue(arg, out GameObject obj))
            {
                return "There is no object named " + arg + ".";
            }
            if (verb == "open")
            {
                Controller.OpenPanelOnClick(obj);
            }
            else
            {
                Controller.ClosePanelOnClick(obj);
            }
            return Screen();
        }
        return Help;
    }

    private const string Help = "Commands: fly SECONDS [left|right] | click retry|ad|diamonds | open NAME | close NAME | quit";

    /// <summary>As in Unity's UI, a click reaches its handler only while the button is shown and interactable.</summary>
    private static string Click(Button button, Action handler)
    {
        // A button under a hidden parent, such as the continue buttons while RetryPanel is hidden,
        // is refused here. The handler is not run.
        if (!button.gameObject.activeInHierarchy)
        {
            return button.name + " is not shown.";
        }
        if (!button.interactable)
        {
            return button.name + " is greyed out.";
        }
        handler();
        return Screen();
    }

    public static string Screen()
    {
        Transform ship = PlaneController.Instance.transform;
        // FindObjectsOfType skips inactive objects, so only texts on shown objects that have
        // non-empty text are listed.
        IEnumerable<string> texts = UnityEngine.Object.FindObjectsOfType<Text>().Where(t => t.text != "").Select(t => t.name + ": " + t.text);
        IEnumerable<string> buttons = UnityEngine.Object.FindObjectsOfType<Button>().Select(b => b.name + (b.interactable ? "" : " (greyed)"));
        // Formatting is invariant, so the decimal point is always a dot; one example line is
        // "bars: 0.07 0.07 | ship x: 120.0 |". The last line lists the shown Panels, then every
        // active button, with " (greyed)" after each that is not interactable.
        return string.Join(" | ", texts) + "\n"
            + FormattableString.Invariant($"bars: {Controller.LBar.fillAmount:0.00} {Controller.RBar.fillAmount:0.00} | ship x: {ship.position.x:0.0} | shards: {TargetController.TargetsInScene.Count} | diamonds: {TargetController.PowersInScene.Count}\n")
            + "shown: " + string.Join(", ", Panels.Where(p => Objects[p].activeInHierarchy).Concat(buttons));
    }
}
