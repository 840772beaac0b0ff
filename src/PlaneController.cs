using UnityEngine;

/// <summary>
/// The ship. Its children are the two ship models, PROTO and PHOENIX. While control is on, it moves
/// sideways by RotationSpeed units a frame in the direction steered.
/// </summary>
public class PlaneController : MonoBehaviour
{
    public static PlaneController Instance;
    // Frames steered since the level started; TargetController adds it up per level and resets it.
    public static int TickCounter = 0;

    public int CurrentShip = 0;
    public bool isControlEnable = true;
    public float RotationSpeed = 2;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        float steer = Input.GetAxis("Horizontal");
        if (isControlEnable && steer != 0)
        {
            transform.position += Vector3.right * RotationSpeed * steer;
            TickCounter++;
        }
    }
}
