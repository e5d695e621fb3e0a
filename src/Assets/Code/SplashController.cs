/*
 * Loads the main menu scene whenever SplashFinished is invoked.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SplashController : MonoBehaviour
{
    public void SplashFinished()
    {
        SceneManager.LoadScene("MainMenuScene");
    }
}
