/*
 * Runs an endless flying game loop. Obstacle shards and diamond pickups are spawned ahead of the
 * ship and scrolled toward it each frame; when they reach the ship's plane they are tested for
 * hits and near misses, then sent back into the distance. Level settings live in a list of
 * LevelParameters that is built once: hand-made entries for normal mode, generated entries for
 * challenge mode. SetLevelParameters copies an entry into the working fields whenever a level
 * starts, restarts or resumes. Update drives everything through boolean flags and timers:
 * isSceneCleared destroys all objects, isCreateRandom spawns a fresh set, the level-change pair
 * delays that spawn, and other flags run the edge blinks, diamond HUD fade and continue countdown.
 * CrashHappened either spends the Phoenix extra life or ends the run, after which Retry restarts
 * at level one or ContinueLevel resumes the crashed level.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System;
using UnityEngine.Advertisements;

/// <summary>
/// The public fields double as the working values of the current level, since SetLevelParameters
/// overwrites most of them at every level start. The static lists and Speed are shared by all
/// instances of this component and are not tied to any one instance's lifetime.
/// </summary>
public class TargetController : MonoBehaviour 
{
    #region - Variables -
    [Header("Level Design")]
    public int LevelLength = 50;
        
    /// <summary>
    /// Only Start and CrashHappened copy this into TotalTargets; during play the shard count comes
    /// from the level table through SetLevelParameters.
    /// </summary>
    public int StartTargets = 40;
    public int StartPowers = 5;
    /// <summary>
    /// Shards and diamonds spawn at a random x within plus or minus this value of the ship's
    /// current x.
    /// </summary>
    public float TargetRadiusX = 200;
    /// <summary>
    /// Spawn depth is random between this value and twice it, e.g. 145 to 290. Koni and Koridor
    /// shards are placed at half of it instead.
    /// </summary>
    public float TargetRadiusZ = 200;

    /// <summary>
    /// Retry assigns this to Speed, but the SetLevelParameters call that follows replaces it with
    /// the level's own speed.
    /// </summary>
    public float StartSpeed = 50;
    public float SpeedConstant = 50;

    public GameObject TargetPrefab;
    public GameObject PowerPrefab;
    public GameObject CrapTargetPrefab;
    public MeshExploder CrapTargetExploder;

    public GameObject TargetParent;
    public GameObject PowerParent;

    /// <summary>
    /// Live shards and diamonds that Update moves every frame. They are emptied only when the
    /// isSceneCleared branch destroys their objects.
    /// </summary>
    public static List<GameObject> TargetsInScene = new List<GameObject>();
    public static List<GameObject> PowersInScene = new List<GameObject>();
    public static List<GameObject> GroundCubes = new List<GameObject>();

    /// <summary>
    /// Floor for falling shards: random shards spawn 200 above it and are clamped to it while they
    /// fall, and Koni and Koridor shards are placed directly on it.
    /// </summary>
    private static float GroundAverageHeight = -1f;
    public static bool EvtetroMode = false;

    /// <summary>
    /// Left and right edge images that flash on a close call on that side.
    /// </summary>
    public Image LeftBlinkObj;
    public Image RightBlinkObj;

    /// <summary>
    /// The two progress bars always receive the same fill value.
    /// </summary>
    public Image LBar;
    public Image RBar;

    public Text CurrentDistanceTxt;
    public Text MaxScoreTxt;
    public Text ScoreTxt;

    public GameObject RetryPanel;

    public Button ContinueWithAdButton;
    public Text ContinueWithAdButton0;
    public Image ContinueWithAdButton1;
    public Text ContinueWithAdButton2;

    public Button ContinueWithDiamondButton;
    public Text ContinueWithDiamondButton0;
    public Image ContinueWithDiamondButton1;
    public Text ContinueWithDiamondButton2;

    public GameObject NewHighScoreTxt;

    public GameObject NewLevelPanel;
    public GameObject NewShipPanel;
    public Text NewLevelText;
    public Text NewLevelNameText;

    public Text HighScoreText;
    public Text TotalDiamondsText;

    public Image DiamondHUD;
    public Text DiamondTextHUD;

    public Material ShardMaterial;

    public Camera CamObj;

    public ParticleSystem ShardParticles;

    public GameObject PROTO;
    public GameObject PHOENIX;

    public Text CountDown;
    public GameObject CountDownObj;

    public AudioClip[] DiamondSound;
    public AudioClip CrashSound;
    public AudioClip CloseCallSound;
    public AudioSource MainAudioSource;

    public bool isChallengeMode;

    /// <summary>
    /// Forward speed, in units per second, of every shard and diamond, and the rate at which
    /// CurrentDistance grows. It is set per level and zeroed on a crash.
    /// </summary>
    public static float Speed;

    /// <summary>
    /// Set to the first controller whose Start runs.
    /// </summary>
    public static TargetController _Instance;

    public float EVignette = 3;
    public float SVignette = -500;

    /// <summary>
    /// Number of shards created per spawn. Recycling reuses them, so the count stays fixed until
    /// the next spawn.
    /// </summary>
    private int TotalTargets = 0;
    private int DimCubesCount = 0;
    private int TotalPower = 0;
    /// <summary>
    /// One-frame request to spawn TotalTargets shards and TotalPower diamonds; it is cleared right
    /// after spawning.
    /// </summary>
    private bool isCreateRandom = false;

    /// <summary>
    /// Distance flown since the run began. The shown score is this value divided by 100 and
    /// truncated, e.g. 2150 shows 21.
    /// </summary>
    private float CurrentDistance = 0;

    /// <summary>
    /// Elapsed times of the left and right blink animations; each is reset between its fade-in and
    /// fade-out stages.
    /// </summary>
    private float timeL, timeR;

    /// <summary>
    /// Transparent and opaque black for the edge blink images.
    /// </summary>
    private Color ZeroAlphaColor = new Color(0, 0, 0, 0);
    private Color OneAlphaColor = new Color(0, 0, 0, 1f);

    /// <summary>
    /// Transparent and opaque white for the diamond HUD fade.
    /// </summary>
    private Color ZeroAlphaColor0 = new Color(1f, 1f, 1f, 0);
    private Color OneAlphaColor0 = new Color(1f, 1f, 1f, 1f);

    /// <summary>
    /// Shared timer for the two 1.2-second level-change stages.
    /// </summary>
    private float timeLC;

    private bool isLeftBlinking = false;
    private bool isRightBlinking = false;
    private bool isLeftFading = false;
    private bool isRightFading = false;

    /// <summary>
    /// Two consecutive transition stages; when the second one ends, a new spawn is requested.
    /// </summary>
    private bool isLevelChanging = false;
    private bool isLevelChangingE = false;

    private Color DefaultBGColor = new Color(236 / 255f, 236 / 255f, 236 / 255f);
    private Color DarkBGColor = new Color(19 / 255f, 19 / 255f, 19 / 255f);

    /// <summary>
    /// Starts true, so the first Update clears the lists and spawns level one.
    /// </summary>
    private bool isSceneCleared = true;

    private int CurrentLevel = 1;

    /// <summary>
    /// Lane centre x shared by the Koni and Koridor phases. It is taken from the ship's x when the
    /// Koni phase starts and drifts during the Koridor phase.
    /// </summary>
    private float KoridorX = 0;
    /// <summary>
    /// Depth at which Koni and Koridor shards are placed after being recycled.
    /// </summary>
    private float KoniZ = 0;
    private float KoridorSideEffect = 0;
    private float KoridorWidth = 0;
    private float KoniWidth = 45;

    private bool isKoridor = false;
    private bool isKoni = false;
    /// <summary>
    /// Keeps the Koni/Koridor sequence to one start per level; it is reset when the scene is
    /// cleared.
    /// </summary>
    private bool isKoridorHappened = false;
    /// <summary>
    /// Alternates on every recycled shard so that Koni and Koridor shards land on both sides of the
    /// lane in turn.
    /// </summary>
    private bool isLeftKoni = true;
    private bool isLeftKoridor = true;

    /// <summary>
    /// Distance at which the current level began, used as the zero point of the progress bars.
    /// </summary>
    private float PreviousLength = 0;

    public float KoridorChangeSideDaBir = 20;
    public float KoridorWidthOffset = 1;
    public float KoridorSideEffectScaler = 60;
    public float KoridorStartPercentage = 0.5f;
    public float KoridorFinishPercentage = 0.7f;

    public float KoniStartWidth = 70;
    public float KoniShardWidth = 30;
    public float KoniMinShardHeight = 50;
    public float KoniMaxShardHeight = 150;

    public float KoridorShardWidth = 30;
    public float KoridorMinShardHeight = 50;
    public float KoridorMaxShardHeight = 150;


    [Header("Shard Design")]
    public float ShardDepth = 4;
    public float FallSpeed = 10;
    public float MinShardWidth = 10;
    public float MaxShardWidth = 40;
    public float MinShardHeight = 10;
    public float MaxShardHeight = 40;
    [Header("Koridor Design")]
    public float DefaultKoridorWidth = 30;
    
    #endregion

    #region - World Parameters -
    /// <summary>
    /// One level's full settings, copied field by field into the controller's matching fields by
    /// SetLevelParameters.
    /// </summary>
    public struct LevelParameters
    {
        public int LevelLength;
        public int StartTargets;
        public int StartPowers;
        public float TargetRadiusX;
        public float TargetRadiusZ;
        public float StartSpeed;
        public float SpeedConstant;
        public float ShardDepth;
        public float MinShardWidth;
        public float MaxShardWidth;
        public float MinShardHeight;
        public float MaxShardHeight;
        public float DefaultKoridorWidth;
        public float KoridorChangeSideDaBir;
        public float KoridorWidthOffset;
        public float KoridorSideEffectScaler;
        public float KoridorStartPercentage;
        public float KoridorFinishPercentage;
        public float KoniStartWidth;
        public float KoniShardWidth;
        public float KoniMinShardHeight;
        public float KoniMaxShardHeight;
        public float KoridorShardWidth;
        public float KoridorMinShardHeight;
        public float KoridorMaxShardHeight;
        public float FallSpeed;
        public string LevelName;

        /// <summary>
        /// Arguments are positional and follow the field order; the preset tables in
        /// PresetLevelParameters rely on this order.
        /// </summary>
        public LevelParameters (int LevelLength, int StartTargets, int StartPowers, float TargetRadiusX, float TargetRadiusZ, float StartSpeed, float SpeedConstant, float ShardDepth, float MinShardWidth, float MaxShardWidth, float MinShardHeight, float MaxShardHeight, float DefaultKoridorWidth, float KoridorChangeSideDaBir, float KoridorWidthOffset, float KoridorSideEffectScaler, float KoridorStartPercentage, float KoridorFinishPercentage, float KoniStartWidth, float KoniShardWidth, float KoniMinShardHeight, float KoniMaxShardHeight, float KoridorShardWidth, float KoridorMinShardHeight, float KoridorMaxShardHeight, float FallSpeed, string LevelName)
        {
            this.LevelLength = LevelLength;
            this.StartTargets = StartTargets;
            this.StartPowers = StartPowers;
            this.TargetRadiusX = TargetRadiusX;
            this.TargetRadiusZ = TargetRadiusZ;
            this.StartSpeed = StartSpeed;
            this.SpeedConstant = SpeedConstant;
            this.ShardDepth = ShardDepth;
            this.MinShardWidth = MinShardWidth;
            this.MaxShardWidth = MaxShardWidth;
            this.MinShardHeight = MinShardHeight;
            this.MaxShardHeight = MaxShardHeight;
            this.DefaultKoridorWidth = DefaultKoridorWidth;
            this.KoridorChangeSideDaBir = KoridorChangeSideDaBir;
            this.KoridorWidthOffset = KoridorWidthOffset;
            this.KoridorSideEffectScaler = KoridorSideEffectScaler;
            this.KoridorStartPercentage = KoridorStartPercentage;
            this.KoridorFinishPercentage = KoridorFinishPercentage;
            this.KoniStartWidth = KoniStartWidth;
            this.KoniShardWidth = KoniShardWidth;
            this.KoniMinShardHeight = KoniMinShardHeight;
            this.KoniMaxShardHeight = KoniMaxShardHeight;
            this.KoridorShardWidth = KoridorShardWidth;
            this.KoridorMinShardHeight = KoridorMinShardHeight;
            this.KoridorMaxShardHeight = KoridorMaxShardHeight;
            this.FallSpeed = FallSpeed;
            this.LevelName = LevelName;
        }
    }
    /// <summary>
    /// Index 0 holds level 1. Start fills the list once, choosing the table by isChallengeMode.
    /// </summary>
    List<LevelParameters> LevelParameterCollection = new List<LevelParameters>();
    private string CurrentLevelName = string.Empty;
    #endregion

    #region - Flat Colors -
    /// <summary>
    /// Half-alpha colours (0.1) mark the disabled continue buttons; full-alpha colours mark the
    /// enabled ones.
    /// </summary>
    Color FlatHalfBlack = new Color(19f / 255f, 19f / 255f, 20f / 255f, 0.1f);
    Color FlatFullBlack = new Color(19f / 255f, 19f / 255f, 20f / 255f, 1f);
    Color FlatFullRed = new Color(235f / 255f, 27f / 255f, 35f / 255f, 1f);
    Color FlatHalfRed = new Color(235f / 255f, 27f / 255f, 35f / 255f, 0.1f);
    #endregion

    public MeshExploder Exploder;
    public MeshExploder ExploderPheonix;

    public MeshRenderer ShipMesh;
    public MeshRenderer ShipMeshPheonix;

    private float NewLevelAnimLength = 0;
    private float NewShipAnimLength = 0;

    /// <summary>
    /// Latest random lane drift, and the previous one for comparison, used in the Koridor phase.
    /// </summary>
    private float TempKoridorChange = 0;
    private float TempKoridorChange0 = 0;

    /// <summary>
    /// Diamonds collected in this run that are not yet added to the stored "DIAMONDS" total;
    /// CrashHappened commits them.
    /// </summary>
    private int TempDiamonds = 0;

    /// <summary>
    /// Snapshot taken by CrashHappened so that ContinueLevel can resume the crashed level.
    /// </summary>
    private int PreviousLevel = 0;
    private float PreviousDistance = 0;

    /// <summary>
    /// True while the continue countdown runs. It also stops the scene clear from spawning at once.
    /// </summary>
    private bool isContinueCountdown = false;
    private float CountdownTimer = 0;

    /// <summary>
    /// One-use counters: an ad continue, a diamond continue, and the Phoenix ship's extra life.
    /// </summary>
    private int LiveAd = 0;
    private int LiveDiamond = 0;
    private int LivePhoenix = 0;

    /// <summary>
    /// Diamond HUD fade timer and the combo timer that resets the pickup sound sequence.
    /// </summary>
    private float timeD = 0;
    private float timeDC = 0;
    private float ImpController = 0;

    private bool isDiamondFading = false;
    private bool isDiamondBlinking = false;
    private bool isNewShipHappened = false;
    private bool isDiamondCombo = false;
    /// <summary>
    /// Index into DiamondSound for the next pickup in a combo.
    /// </summary>
    private int DiamondSoundCounter = 0;

    #region - Unity Events -
    /// <summary>
    /// Sets up the chosen ship, the mode, the level table and level 1. The objects themselves are
    /// spawned by the first Update, because isSceneCleared starts true.
    /// </summary>
    private void Start()
    {
        // Caps the frame rate at 30, so movement still depends on Time.deltaTime for steady speed.
        Application.targetFrameRate = 30;
        // The saved "SHIP" choice, defaulting to PROTO, decides which ship object is active and
        // which ship index PlaneController is told.
        if (PlayerPrefs.GetString("SHIP", "PROTO") == "PROTO")
        {
            PlaneController.Instance.CurrentShip = 0;
            PHOENIX.SetActive(false);
            PROTO.SetActive(true);
        }
        else
        {
            PlaneController.Instance.CurrentShip = 1;
            PHOENIX.SetActive(true);
            PROTO.SetActive(false);
        }



        // This must run before PresetLevelParameters, which builds a different table for each
        // mode.
        isChallengeMode = (PlayerPrefs.GetInt("PlayMode") == 0 ? false : true);
        // A controller that starts later leaves the existing _Instance in place.
        if (_Instance == null)
        {
            _Instance = this;
        }

        // The best score is read from a separate key per mode: "MaxScore" for challenge mode,
        // "MaxScore0" for normal mode.
        MaxScoreTxt.text = isChallengeMode ? PlayerPrefs.GetInt("MaxScore").ToString() : PlayerPrefs.GetInt("MaxScore0").ToString();
        TotalTargets = StartTargets;
        TotalPower = StartPowers;
        Speed = StartSpeed;

        // Panel durations come from the first clip of each panel's animator; the coroutines use
        // them to hide the panels once the clip has played.
        NewLevelAnimLength = NewLevelPanel.GetComponent<Animator>().runtimeAnimatorController.animationClips[0].length;
        NewShipAnimLength = NewShipPanel.GetComponent<Animator>().runtimeAnimatorController.animationClips[0].length;

        // Clears any slow motion left from a crash; fixedDeltaTime is kept at 0.02 times the time
        // scale.
        Time.timeScale = 1;
        Time.fixedDeltaTime = 0.02F * Time.timeScale;
        PlaneController.Instance.isControlEnable = true;
        PlaneController.Instance.RotationSpeed = 2;

        // The table is built only when it is empty, so a second Start does not rebuild it.
        if (LevelParameterCollection.Count <= 0) { PresetLevelParameters(); }
        SetLevelParameters(1);

        // Each run grants one ad continue and one diamond continue, and the Phoenix ship also gets
        // one extra life.
        LiveAd = 1;
        LiveDiamond = 1;
        if (PlayerPrefs.GetString("SHIP", "PROTO") == "PHOENIX")
        {
            LivePhoenix = 1;
        }

        // Shows the level-1 panel, which the coroutine hides after its animation length.
        NewLevelNameText.text = CurrentLevelName;
        NewLevelText.text = CurrentLevel.ToString();
        NewLevelPanel.SetActive(true);
        StartCoroutine(SetDeactiveDelay());
    }

    /// <summary>
    /// Hides the new-level panel once its animation length has passed.
    /// </summary>
    private IEnumerator SetDeactiveDelay()
    {
        yield return new WaitForSeconds(NewLevelAnimLength);
        NewLevelPanel.SetActive(false);
    }

    /// <summary>
    /// Plays the new-ship panel first and then the new-level panel, so the two are never shown
    /// together.
    /// </summary>
    private IEnumerator SetDeactiveDelayNewShip()
    {
        yield return new WaitForSeconds(NewShipAnimLength);
        NewShipPanel.SetActive(false);

        NewLevelPanel.SetActive(true);
        StartCoroutine(SetDeactiveDelay());
    }

    /// <summary>
    /// Order within a frame matters: the transition timers and scene clear run before spawning,
    /// spawning runs before movement, and movement runs before the level-end check.
    /// </summary>
    private void Update()
    {
        // Two consecutive 1.2-second stages run before isCreateRandom asks for new shards, so a
        // level change or a continue leaves about 2.4 seconds with nothing spawned.
        if (isLevelChanging)
        {
            if (timeLC <= 1.2f)
            {
                timeLC += Time.deltaTime;
            }
            else
            {
                isLevelChanging = false;
                isLevelChangingE = true;
                timeLC = 0f;
            }
        }

        if (isLevelChangingE)
        {
            if (timeLC <= 1.2f)
            {
                timeLC += Time.deltaTime;
            }
            else
            {
                isLevelChanging = false;
                isLevelChangingE = false;
                isCreateRandom = true;
            }
        }

        // Runs for one frame after start, a level change, Retry or ContinueLevel. It restores time
        // and visuals, destroys every spawned object and resets the Koni/Koridor state.
        if (isSceneCleared)
        {
            ResetProperties();

            foreach (GameObject obj in TargetsInScene)
            {
                Destroy(obj);
            }

            foreach (GameObject obj in PowersInScene)
            {
                Destroy(obj);
            }

            PowersInScene.Clear();
            TargetsInScene.Clear();

            isSceneCleared = false;
            // Only level 1 with no continue countdown pending spawns at once; every other case
            // waits for the level-change stages.
            if (CurrentLevel == 1 && !isContinueCountdown) 
            {
                isCreateRandom = true;
                NewLevelText.text = CurrentLevel.ToString();
            }

            KoniWidth = 45;
            isKoridorHappened = false;
            isKoridor = false;
            isKoni = false;
            isLeftKoni = true;
        }

        // Shards start 200 above the ground, at a random x around the ship and a random depth
        // between R and 2R, so they fall into place as they approach.
        if (isCreateRandom)
        {
            for (int i = 0; i < TotalTargets; i++)
            {
                GameObject spawnedObj = Instantiate(TargetPrefab, new Vector3(UnityEngine.Random.Range(-TargetRadiusX + PlaneController.Instance.transform.position.x, TargetRadiusX + PlaneController.Instance.transform.position.x), GroundAverageHeight + 200, UnityEngine.Random.Range(TargetRadiusZ, TargetRadiusZ + TargetRadiusZ)), TargetPrefab.transform.rotation) as GameObject;
                spawnedObj.transform.SetParent(TargetParent.transform);
                // The x scale is the shard's width, y its depth (ShardDepth) and z its height; the
                // hit test and the Koni/Koridor sizing read them the same way.
                spawnedObj.transform.localScale = new Vector3(UnityEngine.Random.Range(MinShardWidth, MaxShardWidth), ShardDepth, UnityEngine.Random.Range(MinShardHeight, MaxShardHeight));
                TargetsInScene.Add(spawnedObj);
            }

            for (int i = 0; i < TotalPower; i++)
            {
                // Diamonds sit at a fixed height of -3 and never fall.
                GameObject spawnedObj = Instantiate(PowerPrefab, new Vector3(UnityEngine.Random.Range(-TargetRadiusX + PlaneController.Instance.transform.position.x, TargetRadiusX + PlaneController.Instance.transform.position.x), -3f, UnityEngine.Random.Range(TargetRadiusZ, TargetRadiusZ + TargetRadiusZ)), PowerPrefab.transform.rotation) as GameObject;
                spawnedObj.transform.SetParent(PowerParent.transform);
                PowersInScene.Add(spawnedObj);
            }

            isCreateRandom = false;
        }

        // Moves every shard toward the ship by Speed * deltaTime, drops it toward the ground, and
        // tests and recycles it once it passes the ship.
        foreach(GameObject targetObj in TargetsInScene)
        {
            targetObj.transform.position -= Vector3.forward * Speed * Time.deltaTime;
            if (targetObj.transform.position.y > GroundAverageHeight)
            {
                // The fall rate grows as the shard approaches. The factor (2R - z + 1) / 2R is
                // about 0 at the spawn depth and about 1 at z = 0; with R = 145 it is 1/290 at z =
                // 290 and 146/290 (about 0.5) at z = 145. The result is then multiplied by Speed,
                // deltaTime and FallSpeed.
                targetObj.transform.position = targetObj.transform.position + Vector3.down * Speed * Time.deltaTime * (((TargetRadiusZ + TargetRadiusZ) - targetObj.transform.position.z + 1) / (TargetRadiusZ + TargetRadiusZ)) * FallSpeed;
                // Clamping keeps a large frame step from pushing a shard below the ground.
                targetObj.transform.position = new Vector3(targetObj.transform.position.x, Mathf.Max(GroundAverageHeight, targetObj.transform.position.y), targetObj.transform.position.z);
            }
            // A shard is tested once it crosses the ship's plane, offset by half its depth minus
            // 0.5: with ShardDepth 1 the test starts at z <= 0, with depth 3 at z <= -1. The same
            // branch sends the shard back ahead, so it is tested once per pass.
            if (targetObj.transform.position.z <= 0 - ((targetObj.transform.localScale.y / 2) - 0.5f))
            {
                // The hit distance is measured only in the x/y plane, because the shard has
                // already reached the ship's depth.
                float Dist = Vector2.Distance(new Vector2(targetObj.transform.position.x, targetObj.transform.position.y), new Vector2(PlaneController.Instance.transform.position.x, PlaneController.Instance.transform.position.y));
                // The hit radius scales with the shard's width. The base factor is 0.26, or 0.32
                // for widths under 10, minus 0.01 when the shard is wider than it is tall. E.g.
                // width 20 and height 40 give 0.26 * 20 = 5.2; width 5 and height 20 give 0.32 * 5
                // = 1.6.
                float Tolerance = 0.26f;
                if (targetObj.transform.localScale.x < 10)
                {
                    Tolerance = 0.32f;
                }

                if (targetObj.transform.localScale.z / targetObj.transform.localScale.x < 1)
                {
                    Tolerance -= 0.01f;
                }

                Tolerance *= targetObj.transform.localScale.x;
                if (Dist <= Tolerance)
                {
                    // No crash is counted while SceneChangeController reports that a scene is
                    // loading.
                    if (!SceneChangeController.isLoading)
                    {
                        CrashHappened();
                    }
                }
                else
                {
                    // A miss within one unit of the hit radius counts as a close call. The sign of
                    // the x offset picks which screen edge blinks, and that blink restarts from
                    // zero.
                    if (Dist <= Tolerance + 1 && targetObj.transform.position.x - PlaneController.Instance.transform.position.x < 0)
                    {
                        timeL = 0;
                        isLeftBlinking = true;
                        MainAudioSource.PlayOneShot(CloseCallSound, 1);
                    }else if (Dist <= Tolerance + 1 && targetObj.transform.position.x - PlaneController.Instance.transform.position.x > 0)
                    {
                        timeR = 0;
                        isRightBlinking = true;
                        MainAudioSource.PlayOneShot(CloseCallSound, 1);
                    }
                }

                // Once the Koni phase is active, each passing shard is reused as a wall piece with
                // a fixed width, placed on the ground alternately left and right of KoridorX.
                if (isKoni)
                {
                    targetObj.transform.localScale = new Vector3(KoniShardWidth, ShardDepth, UnityEngine.Random.Range(KoniMinShardHeight, KoniMaxShardHeight));
                    if (isLeftKoni)
                    {
                        targetObj.transform.position = new Vector3(KoridorX - KoniStartWidth, GroundAverageHeight, KoniZ);
                    }
                    else
                    {
                        // Only right-hand pieces narrow the funnel. The compound assignment lowers
                        // KoniStartWidth by 0.5 before the position uses it, so each left/right
                        // pair closes by 0.5; going from 60 to 15 on the first normal level takes
                        // 90 pairs. SetLevelParameters restores the width at the next level.
                        targetObj.transform.position = new Vector3(KoridorX + (KoniStartWidth -= 0.5f), GroundAverageHeight, KoniZ);
                    }
                    isLeftKoni = !isLeftKoni;

                    // When the funnel has narrowed to the corridor width, the Koridor phase takes
                    // over with a small random drift in ±0.3 and a width between
                    // DefaultKoridorWidth and DefaultKoridorWidth + KoridorWidthOffset.
                    if (KoniStartWidth <= DefaultKoridorWidth)
                    {
                        isKoridor = true;
                        isKoni = false;
                        KoridorSideEffect = UnityEngine.Random.Range(-0.3f, 0.3f);
                        KoridorWidth = UnityEngine.Random.Range(DefaultKoridorWidth, DefaultKoridorWidth + KoridorWidthOffset);
                    }
                }
                else
                {
                    // In the Koridor phase, pieces keep a constant half-width on each side of a
                    // centre that drifts.
                    if (isKoridor)
                    {
                        targetObj.transform.localScale = new Vector3(KoridorShardWidth, ShardDepth, UnityEngine.Random.Range(KoridorMinShardHeight, KoridorMaxShardHeight));
                        if (isLeftKoridor)
                        {
                            targetObj.transform.position = new Vector3(KoridorX - KoridorWidth, GroundAverageHeight, KoniZ);
                        }
                        else
                        {
                            targetObj.transform.position = new Vector3(KoridorX + KoridorWidth, GroundAverageHeight, KoniZ);
                        }

                        // Random.Range(0, KoridorChangeSideDaBir) < 1 picks a new drift with a
                        // chance of about 1 in KoridorChangeSideDaBir per recycled shard, e.g. 1
                        // in 5 on the first normal level.
                        if (UnityEngine.Random.Range(0f, KoridorChangeSideDaBir) < 1)
                        {
                            TempKoridorChange = UnityEngine.Random.Range(-KoridorSideEffectScaler, KoridorSideEffectScaler);
                            // A new drift that differs from the last one by more than 1.6 *
                            // KoridorSideEffectScaler is forced positive. With a scaler of 80, a
                            // jump from +70 to -65 (135 > 128) becomes +65.
                            if (Mathf.Abs(TempKoridorChange0 - TempKoridorChange) > (KoridorSideEffectScaler * 1.6f))
                            {
                                TempKoridorChange =  Mathf.Abs(TempKoridorChange);
                            }
                            TempKoridorChange0 = TempKoridorChange;
                            // Dividing by Speed turns the drift into an x step per shard: a drift
                            // of 80 at speed 70 gives about 1.14, which the clamp below then caps.
                            KoridorSideEffect = TempKoridorChange / Speed;
                            KoridorWidth = UnityEngine.Random.Range(DefaultKoridorWidth, DefaultKoridorWidth + KoridorWidthOffset);
                        }

                        // The Koridor phase ends when the progress bar reaches
                        // KoridorFinishPercentage, e.g. 0.7 on the first normal level. Shards
                        // recycled after that go back to random spawns.
                        if (LBar.fillAmount >= KoridorFinishPercentage)
                        {
                            isKoridor = false;
                            isKoni = false;
                        }
                        // Each recycled shard moves the lane centre by the step, capped at
                        // RotationSpeed / 2 in normal mode and RotationSpeed / 7 in challenge
                        // mode. At speed 70, RotationSpeed is 2, so the cap is 1 or about 0.29
                        // units.
                        KoridorX += isChallengeMode ? Mathf.Clamp(KoridorSideEffect, -PlaneController.Instance.RotationSpeed / 7, PlaneController.Instance.RotationSpeed / 7) : Mathf.Clamp(KoridorSideEffect, -PlaneController.Instance.RotationSpeed / 2, PlaneController.Instance.RotationSpeed / 2);
                        isLeftKoridor = !isLeftKoridor;
                    }
                    else
                    {
                        // Outside the Koni and Koridor phases, a passed shard is reused like a new
                        // spawn: high above the ground, somewhere ahead, with a new random size.
                        targetObj.transform.position = new Vector3(UnityEngine.Random.Range(-TargetRadiusX + PlaneController.Instance.transform.position.x, TargetRadiusX + PlaneController.Instance.transform.position.x), GroundAverageHeight + 200, UnityEngine.Random.Range(TargetRadiusZ, TargetRadiusZ + TargetRadiusZ));
                        targetObj.transform.localScale = new Vector3(UnityEngine.Random.Range(MinShardWidth, MaxShardWidth), ShardDepth, UnityEngine.Random.Range(MinShardHeight, MaxShardHeight));
                    }
                }
            }
        }

        // Diamonds move like shards but never fall. Entries that compare equal to null are
        // skipped.
        foreach (GameObject powerObj in PowersInScene)
        {
            if (powerObj != null)
            {
                powerObj.transform.position -= Vector3.forward * Speed * Time.deltaTime;
                // A diamond is tested when it reaches z = 0 and is sent back ahead afterwards,
                // whether or not it was collected.
                if (powerObj.transform.position.z <= 0)
                {
                    float Dist = Vector2.Distance(new Vector2(powerObj.transform.position.x, powerObj.transform.position.y), new Vector2(PlaneController.Instance.transform.position.x, PlaneController.Instance.transform.position.y));
                    // The pickup radius is a fixed 3.5 units in the x/y plane.
                    if (Dist <= 3.5f)
                    {
                        powerObj.transform.FindChild("diamond_new").GetComponent<MeshExploder>().Explode();

                        TempDiamonds += 1;
                        // The HUD shows the stored total plus the diamonds collected in this run,
                        // which are only written to PlayerPrefs in CrashHappened.
                        DiamondTextHUD.text = (PlayerPrefs.GetInt("DIAMONDS", 0)+TempDiamonds).ToString();
                        isDiamondBlinking = true;
                        timeD = 0;
                        MainAudioSource.PlayOneShot(DiamondSound[DiamondSoundCounter]);
                        // Each pickup in a combo plays the next clip and stays on the last clip
                        // once the end of the array is reached.
                        DiamondSoundCounter = Mathf.Clamp(DiamondSoundCounter+1, 0, DiamondSound.Length-1);
                        isDiamondCombo = true;
                        timeDC = 0;
                    }
                    powerObj.transform.position = new Vector3(UnityEngine.Random.Range(-TargetRadiusX + PlaneController.Instance.transform.position.x, TargetRadiusX + PlaneController.Instance.transform.position.x), -3f, UnityEngine.Random.Range(TargetRadiusZ, TargetRadiusZ + TargetRadiusZ));
                }
            }
        }

        // Distance grows with Speed, so it stops while Speed is 0 after a crash.
        CurrentDistance += Speed * Time.deltaTime;
        CurrentDistanceTxt.text = ((int)(CurrentDistance / 100)).ToString();

        // Progress within the current level. The second normal level starts at PreviousLength 2100
        // and ends at 60 * 80 = 4800, so at distance 3450 the bars show (3450 - 2100) / 2700 =
        // 0.5.
        LBar.fillAmount = (CurrentDistance - PreviousLength) / ((LevelLength * Speed) - PreviousLength);
        RBar.fillAmount = LBar.fillAmount;

        // Once progress reaches KoridorStartPercentage, the Koni funnel starts, centred on the
        // ship's current x.
        if (!isKoridorHappened && LBar.fillAmount >= KoridorStartPercentage)
        {
            isKoni = true;
            isKoridorHappened = true;
            KoridorX = PlaneController.Instance.transform.position.x;
            // Funnel pieces appear at half the spawn radius, closer than random spawns, and at
            // ground level, so they do not fall.
            KoniZ = TargetRadiusZ / 2;
            KoniWidth = 70;
        }

        // The level-change flags stop this block from firing again while the transition runs.
        if (CurrentDistance > (LevelLength * Speed) && !isLevelChanging && !isLevelChangingE)
        {
            if (!isChallengeMode)
            {
                // In normal mode, finishing level 9 or later unlocks the Phoenix ship once. Its
                // panel is shown first and its coroutine shows the new-level panel afterwards, so
                // the usual panel further down is skipped.
                if (CurrentLevel >= 9 && PlayerPrefs.GetInt("PHOENIX", 0) == 0)
                {
                    PlayerPrefs.SetInt("PHOENIX", 1);
                
                    NewShipPanel.SetActive(true);
                    isNewShipHappened = true;
                    
                    if (GooglePlayManager.isLoggedIn && Social.localUser.authenticated)
                    {
                        Social.ReportProgress("ACHIEVEMENT_ID_NEW_SHIP_1", 100.0f, (bool success0) =>
                        {
                        });
                        
                        Social.ReportProgress("ACHIEVEMENT_ID_NEW_SHIP_2", 100.0f, (bool success0) =>
                        {
                        });
                    }

                    StartCoroutine(SetDeactiveDelayNewShip());
                }
                else
                {
                    isNewShipHappened = false;
                }

                // In normal mode, finishing level 10 or later leaves the scene through
                // SceneChangeController.
                if (CurrentLevel >= 10)
                {
                    SceneChangeController._Instance.BackToPreviousScene();
                }

                // Per-level stats keyed by level number: "<level>idx" counts completions and
                // "<level>val" adds up PlaneController.TickCounter, which SetLevelParameters
                // resets at each level start.
                PlayerPrefs.SetInt(CurrentLevel + "idx", PlayerPrefs.GetInt(CurrentLevel + "idx", 0) + 1);
                PlayerPrefs.SetInt(CurrentLevel + "val", PlayerPrefs.GetInt(CurrentLevel + "val", 0) + PlaneController.TickCounter);
            }

            // Achievements are reported only in normal mode, only for levels 1 to 10, and each
            // with an empty callback.
            if (!isChallengeMode && GooglePlayManager.isLoggedIn && Social.localUser.authenticated)
            {
                if (CurrentLevel == 1)
                {
                    Social.ReportProgress("ACHIEVEMENT_ID_LEVEL_1", 100.0f, (bool success0) =>
                    {
                    });
                } else if (CurrentLevel == 2)
                {
                    Social.ReportProgress("ACHIEVEMENT_ID_LEVEL_2", 100.0f, (bool success0) =>
                    {
                    });
                }
                else if (CurrentLevel == 3)
                {
                    Social.ReportProgress("ACHIEVEMENT_ID_LEVEL_3", 100.0f, (bool success0) =>
                    {
                    });
                }
                else if (CurrentLevel == 4)
                {
                    Social.ReportProgress("ACHIEVEMENT_ID_LEVEL_4", 100.0f, (bool success0) =>
                    {
                    });
                }
                else if (CurrentLevel == 5)
                {
                    Social.ReportProgress("ACHIEVEMENT_ID_LEVEL_5", 100.0f, (bool success0) =>
                    {
                    });
                }
                else if (CurrentLevel == 6)
                {
                    Social.ReportProgress("ACHIEVEMENT_ID_LEVEL_6", 100.0f, (bool success0) =>
                    {
                    });
                }
                else if (CurrentLevel == 7)
                {
                    Social.ReportProgress("ACHIEVEMENT_ID_LEVEL_7", 100.0f, (bool success0) =>
                    {
                    });
                }
                else if (CurrentLevel == 8)
                {
                    Social.ReportProgress("ACHIEVEMENT_ID_LEVEL_8", 100.0f, (bool success0) =>
                    {
                    });
                } else if (CurrentLevel == 9)
                {
                    Social.ReportProgress("ACHIEVEMENT_ID_LEVEL_9", 100.0f, (bool success0) =>
                    {
                    });
                } else if (CurrentLevel == 10)
                {
                    Social.ReportProgress("ACHIEVEMENT_ID_LEVEL_10", 100.0f, (bool success0) =>
                    {
                    });
                }
            }
            // Order matters here: PreviousLength must be taken from the finished level's
            // LevelLength and Speed before SetLevelParameters loads the next level's values.
            isLevelChanging = true;
            timeLC = 0;
            PreviousLength = (LevelLength * Speed);
            CurrentLevel += 1;

            // Next frame the clear destroys every shard and diamond. Because CurrentLevel is now
            // above 1, the new set appears only after the two 1.2-second stages.
            isSceneCleared = true;
            SetLevelParameters(CurrentLevel);
            NewLevelNameText.text = CurrentLevelName;
            NewLevelText.text = CurrentLevel.ToString();
            if (!isNewShipHappened)
            {
                NewLevelPanel.SetActive(true);
                StartCoroutine(SetDeactiveDelay());
            }
        }

        //LEFT BLINK
        if (isLeftBlinking)
        {
            // Each close-call blink fades the edge image in over 0.15 s and then out over 0.3 s; a
            // new close call restarts the fade-in.
            if (timeL <= 0.15f)
            {
                timeL += Time.deltaTime;

                LeftBlinkObj.color = Color.Lerp(ZeroAlphaColor, OneAlphaColor, timeL / 0.15f);
            }
            else
            {
                isLeftFading = true;
                isLeftBlinking = false;
                timeL = 0f;
            }
        }
        if (isLeftFading)
        {
            if (timeL <= 0.3f)
            {
                timeL += Time.deltaTime;

                LeftBlinkObj.color = Color.Lerp(OneAlphaColor, ZeroAlphaColor, timeL / 0.3f);
            }
            else
            {
                isLeftFading = false;
                isLeftBlinking = false;
            }
        }

        //RIGHT BLINK
        if (isRightBlinking)
        {
            if (timeR <= 0.15f)
            {
                timeR += Time.deltaTime;

                RightBlinkObj.color = Color.Lerp(ZeroAlphaColor, OneAlphaColor, timeR / 0.15f);
            }
            else
            {
                isRightFading = true;
                isRightBlinking = false;
                timeR = 0f;
            }
        }
        if (isRightFading)
        {
            if (timeR <= 0.3f)
            {
                timeR += Time.deltaTime;

                RightBlinkObj.color = Color.Lerp(OneAlphaColor, ZeroAlphaColor, timeR / 0.3f);
            }
            else
            {
                isRightFading = false;
                isRightBlinking = false;
                timeR = 0f;
            }
        }

        // Countdown
        if (isContinueCountdown)
        {
            // Shows the remaining seconds rounded to a whole number, starting at 3.
            CountDown.text = Mathf.RoundToInt(CountdownTimer).ToString();
            CountdownTimer -= Time.deltaTime;

            // At 0.5 s left, the countdown ends and starts the level-change stages, so shards
            // return about 2.4 s later.
            if (CountdownTimer <= 0.5f)
            {
                isLevelChanging = true;
                isContinueCountdown = false;

                CountDownObj.SetActive(false);

                NewLevelNameText.text = CurrentLevelName;
                NewLevelText.text = CurrentLevel.ToString();
                NewLevelPanel.SetActive(true);
                StartCoroutine(SetDeactiveDelay());
            }
        }

        // DIAMOND BLINK
        if (isDiamondBlinking)
        {
            // After a pickup, the diamond HUD fades in over 0.3 s and then out over 1 s.
            if (timeD <= 0.3f)
            {
                timeD += Time.deltaTime;
                
                DiamondHUD.color = Color.Lerp(ZeroAlphaColor0, OneAlphaColor0, timeD/0.3f);
                DiamondTextHUD.color = Color.Lerp(ZeroAlphaColor0, OneAlphaColor0, timeD / 0.3f);
            }
            else
            {
                isDiamondBlinking = false;
                isDiamondFading = true;
                timeD = 0;
            }
        }

        if (isDiamondFading)
        {
            if (timeD <= 1f)
            {
                timeD += Time.deltaTime;

                DiamondHUD.color = Color.Lerp(OneAlphaColor0, ZeroAlphaColor0, timeD / 1f);
                DiamondTextHUD.color = Color.Lerp(OneAlphaColor0, ZeroAlphaColor0, timeD / 1f);
            }
            else
            {
                isDiamondBlinking = false;
                isDiamondFading = false;
                timeD = 0;
            }
        }

        // Three seconds after the last pickup, the sound sequence goes back to the first clip.
        if (isDiamondCombo && DiamondSoundCounter > 0)
        {
            timeDC += Time.deltaTime;
            if (timeDC >= 3f)
            {
                DiamondSoundCounter = 0;
                timeDC = 0f;
                if (DiamondSoundCounter <= 0)
                {
                    isDiamondCombo = false;
                }
            }            
        }
    }
    #endregion

    #region - Custom Functions -
    /// <summary>
    /// Handles a hit in one of two ways. A Phoenix ship that still has its extra life loses it,
    /// turns black and keeps flying. Otherwise the run ends: scores and diamonds are saved, the
    /// continue buttons are set up, the ship explodes and the retry panel opens in slow motion.
    /// </summary>
    public void CrashHappened()
    {
        if (LivePhoenix > 0)
        {
            LivePhoenix = 0;
            // The extra life is spent even when the Phoenix object is inactive; only the explosion
            // and the recolouring need it to be active.
            if (PHOENIX.activeInHierarchy)
            {
                ExploderPheonix.Explode();
                ShipMeshPheonix.material.color = FlatFullBlack;
            }
        }
        else
        {
            // Scores are stored per mode, and only challenge scores are sent to the leaderboard.
            if (isChallengeMode)
            {
                if (PlayerPrefs.GetInt("MaxScore") < (int)(CurrentDistance / 100))
                {
                    PlayerPrefs.SetInt("MaxScore", (int)(CurrentDistance / 100));
                    NewHighScoreTxt.SetActive(true);
                }
                else
                {
                    NewHighScoreTxt.SetActive(false);
                }

                HighScoreText.text = PlayerPrefs.GetInt("MaxScore").ToString();
                if (GooglePlayManager.isLoggedIn && Social.localUser.authenticated)
                {
                    Social.ReportScore((int)(CurrentDistance / 100), "LEADERBOARD_ID_CHALLENGE", (bool success) =>
                    {
                    });
                }
            }
            else
            {
                if (PlayerPrefs.GetInt("MaxScore0") < (int)(CurrentDistance / 100))
                {
                    PlayerPrefs.SetInt("MaxScore0", (int)(CurrentDistance / 100));
                    NewHighScoreTxt.SetActive(true);
                }
                else
                {
                    NewHighScoreTxt.SetActive(false);
                }
                HighScoreText.text = PlayerPrefs.GetInt("MaxScore0").ToString();
            }

            ScoreTxt.text = ((int)(CurrentDistance / 100)).ToString();

            // The ad continue can be used once per run: ContinueLevel clears LiveAd and Retry
            // restores it.
            if (LiveAd > 0)
            {
                ContinueWithAdButton.interactable = true;
                ContinueWithAdButton0.color = FlatFullBlack;
                ContinueWithAdButton1.color = Color.white;
                ContinueWithAdButton2.color = FlatFullRed;
            }
            else
            {
                ContinueWithAdButton.interactable = false;
                ContinueWithAdButton0.color = FlatHalfBlack;
                ContinueWithAdButton1.color = new Color(1, 1, 1, 0.5f);
                ContinueWithAdButton2.color = FlatHalfRed;
            }

            // Diamonds collected in the run are committed here, before the 100-diamond check for
            // the diamond continue.
            PlayerPrefs.SetInt("DIAMONDS", PlayerPrefs.GetInt("DIAMONDS", 0) + TempDiamonds);
            if (LiveDiamond > 0 && PlayerPrefs.GetInt("DIAMONDS", 0) >=100)
            {
                ContinueWithDiamondButton.interactable = true;
                ContinueWithDiamondButton0.color = FlatFullRed;
                ContinueWithDiamondButton1.color = Color.white;
                ContinueWithDiamondButton2.color = FlatFullRed;
            }
            else
            {
                ContinueWithDiamondButton.interactable = false;
                ContinueWithDiamondButton0.color = FlatHalfRed;
                ContinueWithDiamondButton1.color = new Color(1, 1, 1, 0.5f);
                ContinueWithDiamondButton2.color = FlatHalfRed;
            }

            MaxScoreTxt.text = isChallengeMode ? PlayerPrefs.GetInt("MaxScore").ToString() : PlayerPrefs.GetInt("MaxScore0").ToString();
            // PreviousDistance takes the start of the crashed level, not the point of the crash,
            // so a continue replays that level from its beginning.
            PreviousLevel = CurrentLevel;
            PreviousDistance = PreviousLength;
            // The run is reset to level 1 here, but level values are reloaded only by Retry or
            // ContinueLevel.
            CurrentLevel = 1;
            CurrentDistance = 0;
            TotalTargets = StartTargets;

            if (PROTO.activeInHierarchy)
            {
                Exploder.Explode();
                ShipMesh.enabled = false;
            }
            else if (PHOENIX.activeInHierarchy)
            {
                ExploderPheonix.Explode();
                ShipMeshPheonix.enabled = false;
            }

            // Speed 0 freezes scrolling and distance, and a time scale of 0.02 slows everything
            // else; fixedDeltaTime is scaled with it so physics steps stay in proportion.
            Speed = 0;
            PlaneController.Instance.isControlEnable = false;
            PlaneController.Instance.RotationSpeed = 0.05f;
            Time.timeScale = 0.02f;
            Time.fixedDeltaTime = 0.02F * Time.timeScale;
            RetryPanel.SetActive(true);
            MainAudioSource.PlayOneShot(CrashSound);

            // TempDiamonds is emptied only after being committed, so the next run starts counting
            // from zero.
            TotalDiamondsText.text = PlayerPrefs.GetInt("DIAMONDS", 0).ToString();
            TempDiamonds = 0;
        }
    }

    /// <summary>
    /// Restarts at level 1 with both continues restored, and the Phoenix's extra life if that ship
    /// is chosen. Objects are rebuilt on the next Update through isSceneCleared.
    /// </summary>
    public void Retry()
    {
        // SetLevelParameters then replaces this speed with level 1's own value.
        Speed = StartSpeed;
        SetLevelParameters(1);
        isSceneCleared = true;
        RetryPanel.SetActive(false);
        LiveAd = 1;
        LiveDiamond = 1;
        PreviousLength = 0;
        if (PlayerPrefs.GetString("SHIP", "PROTO") == "PHOENIX")
        {
            LivePhoenix = 1;
        }
        ResetProperties();
    }

    /// <summary>
    /// Builds the level table according to isChallengeMode, so that flag must already be set. Start
    /// sets it just before calling this.
    /// </summary>
    public void PresetLevelParameters()
    {
        LevelParameterCollection.Clear();
        if (!isChallengeMode)
        {
            // Ten fixed normal-mode levels in constructor order. The first gives LevelLength 30,
            // 60 shards, 5 diamonds, speed 70, and a corridor from 40% to 70% of the level; levels
            // beyond ten reuse the last entry.
            LevelParameterCollection.Add(new LevelParameters(30, 60, 5, 145f, 145f, 70f, 10f, 1f, 5f, 10f, 20f, 60f, 15f, 5f, 1f, 80f, 0.4f, 0.7f, 60f, 5f, 30f, 30f, 5f, 50f, 60f, 10f, "BAMBOO"));
            LevelParameterCollection.Add(new LevelParameters(60, 55, 8, 180f, 180f, 80f, 10f, 1f, 10f, 30f, 20f, 40f, 30f, 5f, 1f, 150f, 0.1f, 0.9f, 120f, 30f, 40f, 60f, 40f, 50f, 150f, 10f, "VALLEY"));
            LevelParameterCollection.Add(new LevelParameters(90, 270, 12, 250f, 200f, 90f, 10f, 3f, 7f, 7f, 3f, 4f, 26f, 32f, 0f, 38f, 0.7f, 0.9f, 70f, 7f, 3f, 4f, 7f, 3f, 4f, 10f, "RAIN DROPS"));
            LevelParameterCollection.Add(new LevelParameters(120, 30, 14, 200f, 230f, 120f, 10f, 1f, 50f, 60f, 40f, 40f, 80f, 25f, 1f, 400f, 0.4f, 0.8f, 70f, 150f, 30f, 50f, 100f, 50f, 50f, 10f, "HIGHLANDER"));
            LevelParameterCollection.Add(new LevelParameters(150, 30, 15, 155f, 145f, 130f, 10f, 1f, 20f, 25f, 20f, 40f, 45f, 15f, 0f, 170f, 0.2f, 0.4f, 70f, 95f, 40f, 95f, 95f, 20f, 20f, 10f, "LONG RIDE"));
            LevelParameterCollection.Add(new LevelParameters(180, 27, 16, 145f, 180f, 140f, 10f, 3f, 40f, 10f, 5000f, 5000f, 18f, 20f, 0f, 130f, 0.4f, 0.7f, 70f, 40f, 5000f, 5000f, 40f, 5000f, 5000f, 3.5f, "BARCODE"));
            LevelParameterCollection.Add(new LevelParameters(210, 30, 17, 220f, 220f, 200f, 10f, 1f, 30f, 40f, 70f, 70f, 50f, 23f, 0f, 433f, 0.001f, 1f, 70f, 50f, 30f, 60f, 40f, 10f, 10f, 10f, "HALFTOP"));
            LevelParameterCollection.Add(new LevelParameters(240, 30, 18, 600f, 700f, 350f, 10f, 1f, 100f, 200f, 300f, 300f, 25f, 15f, 0f, 1000f, 0.0f, 0f, 1f, 70f, 30f, 60f, 40f, 40f, 40f, 10f, "01"));
            LevelParameterCollection.Add(new LevelParameters(270, 25, 20, 170f, 222f, 355f, 10f, 1f, 5f, 8f, 20f, 70f, 23f, 17f, 0f, 200f, 0.4f, 0.6f, 70f, 7f, 30f, 30f, 7f, 50f, 60f, 10f, "IMPOSSIBLE"));
            LevelParameterCollection.Add(new LevelParameters(980, 20, 350, 200f, 230f, 100f, 10f, 3f, 50f, 60f, 40f, 40f, 20f, 15f, 1f, 250f, 0.001f, 1f, 70f, 30f, 30f, 30f, 30f, 15f, 15f, 10f, "SALVATION"));
        }
        else
        {
            // Challenge mode starts from these values and derives 1000 levels. Each entry raises
            // the values for the next one, up to the caps below.
            int LevelLength = 30;
            int StartTargets = 55;
            int StartPowers = 1;
            float TargetRadiusX = 130;
            float TargetRadiusZ = 85;
            float StartSpeed = 65;
            float SpeedConstant = 10;
            float ShardDepth = 3;
            float MinShardWidth = 7;
            float MaxShardWidth = 7;
            float MinShardHeight = 6;
            float MaxShardHeight = 6;
            float DefaultKoridorWidth = 15;
            float KoridorChangeSideDaBir = 40;
            float KoridorWidthOffset = 1;
            float KoridorSideEffectScaler = 55;
            float KoridorStartPercentage = 0.5f;
            float KoridorFinishPercentage = 0.8f;
            float KoniStartWidth = 70;
            float KoniShardWidth = 6;
            float KoniMinShardHeight = 5;
            float KoniMaxShardHeight = 8;
            float KoridorShardWidth = 6;
            float KoridorMinShardHeight = 5;
            float KoridorMaxShardHeight = 8;
            float FallSpeed = 10;
            string LevelName = "LEVEL";

            for (int i = 0; i < 1000; i++)
            {
                LevelParameterCollection.Add(new LevelParameters(LevelLength, StartTargets, StartPowers, TargetRadiusX, TargetRadiusZ, StartSpeed, SpeedConstant, ShardDepth, MinShardWidth, MaxShardWidth, MinShardHeight, MaxShardHeight, DefaultKoridorWidth, KoridorChangeSideDaBir, KoridorWidthOffset, KoridorSideEffectScaler, KoridorStartPercentage, KoridorFinishPercentage, KoniStartWidth, KoniShardWidth, KoniMinShardHeight, KoniMaxShardHeight, KoridorShardWidth, KoridorMinShardHeight, KoridorMaxShardHeight, FallSpeed, LevelName));
                // Level length grows by 30 per entry with no cap: 30, 60, 90 and so on.
                LevelLength += 30;
                StartTargets += 5;
                StartTargets = Mathf.Min(StartTargets, 160);
                StartPowers += 3;
                StartPowers = Mathf.Min(StartPowers, 20);
                TargetRadiusX += 5;
                TargetRadiusX = Mathf.Min(TargetRadiusX, 300);
                TargetRadiusZ += 15;
                TargetRadiusZ = Mathf.Min(TargetRadiusZ, 300);
                // Speed grows by a rising step: entries are 65, 75, 95, 125, 165 and so on until
                // capped at 500.
                StartSpeed += 10 * (i + 1);
                StartSpeed = Mathf.Min(StartSpeed, 500);
                MinShardWidth += 0.0f;
                MinShardWidth = Mathf.Min(MinShardWidth, 47);
                MaxShardWidth += 0.0f;
                MaxShardWidth = Mathf.Min(MaxShardWidth, 50);
                MinShardHeight += 0.0f;
                MinShardHeight = Mathf.Min(MinShardHeight, 35);
                MaxShardHeight += 0.0f;
                MaxShardHeight = Mathf.Min(MaxShardHeight, 40);
                DefaultKoridorWidth += 4;
                DefaultKoridorWidth = Mathf.Min(DefaultKoridorWidth, 40);
                KoridorChangeSideDaBir += 4;
                KoridorChangeSideDaBir = Mathf.Min(KoridorChangeSideDaBir, 60);
                KoridorSideEffectScaler += 1;
                // Mathf.Max keeps this value at 100 or more: from the second entry it is 100, then
                // it rises by one per entry.
                KoridorSideEffectScaler = Mathf.Max(KoridorSideEffectScaler, 100);
                // The corridor start is random between 0.1 and 0.8, and its end falls 0.2 to 0.6
                // later but no later than 0.8, e.g. a start of 0.7 plus 0.3 gives 0.8. These
                // values are fixed when the table is built, not when the level is played.
                KoridorStartPercentage = UnityEngine.Random.Range(0.1f, 0.8f);
                KoridorFinishPercentage = UnityEngine.Random.Range(0.2f, 0.6f);
                KoridorFinishPercentage = Mathf.Min(KoridorStartPercentage + KoridorFinishPercentage, 0.8f);
            }
            
        }
    }

    /// <summary>
    /// Takes a 1-based level number. Numbers past the end of the table use the last entry, e.g.
    /// normal level 12 loads index 9.
    /// </summary>
    public void SetLevelParameters(int level)
    {
        level--;
        LevelParameters cLevel = LevelParameterCollection[Mathf.Min(level, LevelParameterCollection.Count-1)];

        LevelLength = cLevel.LevelLength;
        TotalTargets = cLevel.StartTargets;
        TotalPower = cLevel.StartPowers;
        TargetRadiusX = cLevel.TargetRadiusX;
        TargetRadiusZ = cLevel.TargetRadiusZ;
        Speed = cLevel.StartSpeed;
        SpeedConstant = cLevel.SpeedConstant;
        ShardDepth = cLevel.ShardDepth;
        MinShardWidth = cLevel.MinShardWidth;
        MaxShardWidth = cLevel.MaxShardWidth;
        MinShardHeight = cLevel.MinShardHeight;
        MaxShardHeight = cLevel.MaxShardHeight;
        DefaultKoridorWidth = cLevel.DefaultKoridorWidth;
        KoridorChangeSideDaBir = cLevel.KoridorChangeSideDaBir;
        KoridorWidthOffset = cLevel.KoridorWidthOffset;
        KoridorSideEffectScaler = cLevel.KoridorSideEffectScaler;
        KoridorStartPercentage = cLevel.KoridorStartPercentage;
        KoridorFinishPercentage = cLevel.KoridorFinishPercentage;
        KoniStartWidth = cLevel.KoniStartWidth;
        KoniShardWidth = cLevel.KoniShardWidth;
        KoniMinShardHeight = cLevel.KoniMinShardHeight;
        KoniMaxShardHeight = cLevel.KoniMaxShardHeight;
        KoridorShardWidth = cLevel.KoridorShardWidth;
        KoridorMinShardHeight = cLevel.KoridorMinShardHeight;
        KoridorMaxShardHeight = cLevel.KoridorMaxShardHeight;
        CurrentLevelName = cLevel.LevelName;
        FallSpeed = cLevel.FallSpeed;
        // Particles move at half the world speed.
        ShardParticles.startSpeed = Speed / 2;
        // The ship's turning speed rises with the level's speed. Mathf.Lerp clamps its factor to 0
        // to 1, so the result runs from 2 at speed 70 or less to 5.5 at 380 or more; speed 200
        // gives about 3.47.
        PlaneController.Instance.RotationSpeed = (Mathf.Lerp(0f, 3.5f, (Speed - 70f) / (380f - 70f)) + 2);
        // Restarting the tick count here makes the "<level>val" stat cover one level at a time.
        PlaneController.TickCounter = 0;
    }

    public void ClosePanelOnClick(GameObject obj)
    {
        obj.SetActive(false);
    }

    public void OpenPanelOnClick(GameObject obj)
    {
        obj.SetActive(true);
    }

    /// <summary>
    /// Resumes the crashed level from its start after a 3-second countdown. Type 0 spends the ad
    /// continue; type 1 spends the diamond continue and 100 stored diamonds; any other value spends
    /// neither.
    /// </summary>
    public void ContinueLevel(int type)
    {
        RetryPanel.SetActive(false);
        // CurrentDistance goes back to the level start, and PreviousLength still holds that same
        // value, so the progress bars restart at 0.
        CurrentDistance = PreviousDistance;
        CurrentLevel = PreviousLevel;

        SetLevelParameters(PreviousLevel);

        isContinueCountdown = true;
        CountdownTimer = 3;
        CountDownObj.SetActive(true);

        // Because isContinueCountdown is already true, the scene clear does not spawn at once;
        // shards wait for the countdown and the transition stages.
        isSceneCleared = true;

        if (type == 0)
        {
            LiveAd = 0;
        }else if (type == 1)
        {
            LiveDiamond = 0;
            PlayerPrefs.SetInt("DIAMONDS", PlayerPrefs.GetInt("DIAMONDS", 0) - 100);
        }

        ResetProperties();
    }

    /// <summary>
    /// Undoes the crash state: normal time, player control, a visible ship mesh, hidden HUD
    /// overlays and the default colours. Update calls it when the scene is cleared, and Retry and
    /// ContinueLevel call it directly.
    /// </summary>
    public void ResetProperties()
    {
        Time.timeScale = 1;
        Time.fixedDeltaTime = 0.02F * Time.timeScale;
        PlaneController.Instance.isControlEnable = true;

        if (PROTO.activeInHierarchy)
        {
            ShipMesh.enabled = true;
        }
        else if (PHOENIX.activeInHierarchy)
        {
            ShipMeshPheonix.enabled = true;
        }

        DiamondHUD.color = ZeroAlphaColor0;
        DiamondTextHUD.color = ZeroAlphaColor0;

        isDiamondFading = false;
        isDiamondBlinking = false;

        isRightFading = false;
        isRightBlinking = false;
        isLeftFading = false;
        isLeftBlinking = false;

        LeftBlinkObj.color = ZeroAlphaColor;
        RightBlinkObj.color = ZeroAlphaColor;

        // A Phoenix that has spent its extra life stays black and a Phoenix that still has it is
        // white; for any other saved ship, ShipMesh is set to white.
        if (PlayerPrefs.GetString("SHIP", "PROTO") == "PHOENIX" && LivePhoenix == 0)
        {
            ShipMeshPheonix.material.color = FlatFullBlack;
        }
        else if (PlayerPrefs.GetString("SHIP", "PROTO") == "PHOENIX" && LivePhoenix == 1)
        {
            ShipMeshPheonix.material.color = Color.white;
        }
        else
        {
            ShipMesh.material.color = Color.white;
        }

        // Sets the light camera background and the dark shard emission colour.
        CamObj.backgroundColor = DefaultBGColor;
        ShardMaterial.SetColor("_EmissionColor", DarkBGColor);
    }
    #endregion
}
