using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Scene changes. isLoading stays true from a load's start until the next scene wakes up.
/// </summary>
public class SceneChangeController : MonoBehaviour
{
    public static SceneChangeController _Instance;
    public static bool isLoading = false;

    private void Awake()
    {
        _Instance = this;
        isLoading = false;
    }

    public void BackToPreviousScene()
    {
        isLoading = true;
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex - 1);
    }
}
