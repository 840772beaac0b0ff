using UnityEngine;

/// <summary>
/// Signs in to the games service when the scene starts; achievement and leaderboard reports wait
/// for isLoggedIn.
/// </summary>
public class GooglePlayManager : MonoBehaviour
{
    public static bool isLoggedIn = false;

    private void Start()
    {
        Social.localUser.Authenticate((bool success) =>
        {
            isLoggedIn = success;
        });
    }
}
