/*
 * Handles moving between menu and game scenes. Each start method shows the loading splash and sets
 * the game mode, plus the save name when loading a game. It then unloads MainScene if it is loaded
 * and loads it again asynchronously. LoadMainMenu tears down the running game and networking and
 * loads the menu scene. A controller starts only one load, and Update mirrors its progress on the
 * slider or text; with persistUntilLoaded the controller survives the scene change and removes
 * itself once loading is done.
 */
using System;
using System.Collections;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Threading;
using Assets.Code.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class LoadGameController : MonoBehaviour
{
    [SerializeField]
    private GameObject objectTracker;
    [SerializeField]
    private ChunkManager chunkManager;
    [SerializeField]
    private GrassGrowController grassGrowController;
    [SerializeField]
    private GameObject engine;
    [SerializeField]
    private GameObject fpsCounter;
    [SerializeField]
    private GameObject forgeServer;

    private AsyncOperation asyncOperation;
    [SerializeField]
    private Slider progressBar;
    [SerializeField]
    private GameObject loadingSplash;
    [SerializeField]
    private Text progressText;
    [SerializeField]
    private bool persistUntilLoaded;

    private WorkFactory workFactory;

    private bool loading;

    private void Awake()
    {
        // If no text was assigned, a child named ProgressText under the progress bar is used
        // instead.
        if (progressText == null && progressBar != null)
        {
            var textObject = progressBar.transform.FindChildRecursive("ProgressText", true);
            if (textObject != null)
            {
                progressText = textObject.GetComponent<Text>();
            }
        }
        if (persistUntilLoaded)
        {
            // Keeps this object alive across the scene load, so Update can go on reporting
            // progress.
            DontDestroyOnLoad(this);
        }
    }

    public void StartNew()
    {
        loadingSplash.SetActive(true);
        DestroyBackgroundScene();
        GameManager.GameMode = GameMode.New;
    }

    public void StartNetworked()
    {
        loadingSplash.SetActive(true);
        DestroyBackgroundScene();
        GameManager.GameMode = GameMode.NetworkClient;
    }

    public void StartPrefabEditor()
    {
        loadingSplash.SetActive(true);
        DestroyBackgroundScene();
        GameManager.GameMode = GameMode.PrefabEditor;
    }

    public void GenerateDestination(Text destination)
    {
        // Seeds from the text field and starts the game directly through the GameManager, without
        // the splash or a scene reload.
        FindObjectOfType<GameManager>().GenerateSeed(destination.text);
        GameManager.GameMode = GameMode.New;
        FindObjectOfType<GameManager>().Begin();
    }

    public void Load(string fileName)
    {
        loadingSplash.SetActive(true);
        DestroyBackgroundScene();
        GameManager.GameMode = GameMode.LoadGame;
        GameManager.SaveGameName = fileName;
    }

    private void DestroyBackgroundScene()
    {
        WaitTillDestroyed("MainScene");
    }

    private void WaitTillDestroyed(string sceneName)
    {
        // Reloads MainScene after unloading it, so starting a game loads a fresh copy.
        StartCoroutine(Unloader(sceneName, () =>
        {
            Loader("MainScene");
        }));
    }

    private IEnumerator Unloader(string sceneName, Action onFinished)
    {
        var s = SceneManager.GetSceneByName(sceneName);
        // If the scene is not loaded, nothing is awaited and the callback runs immediately.
        if (s.isLoaded)
        {
            var operation = SceneManager.UnloadSceneAsync(s);
            while (!operation.isDone)
            {
                yield return null;
            }
        }
        if (onFinished != null)
            onFinished.Invoke();
    }

    public void LoadMainMenu()
    {
        Assets.Code.Utility.Engine.MeshPool.Initialize();

        // World systems are stopped and networking disconnected before the engine and network
        // objects are destroyed and the menu scene is loaded.
        if (objectTracker != null) objectTracker.DestroyChildren();
        if (chunkManager != null) chunkManager.enabled = false;
        if (grassGrowController != null) grassGrowController.enabled = false;
        BeardedManStudios.Network.Networking.Disconnect();
        GameManager.SaveGameName = "Default";

        Destroy(engine);
        Destroy(fpsCounter);
        Destroy(forgeServer);
        Destroy(GameObject.Find("NetWorker Authority"));

        Loader("MainMenuScene");
    }

    private void Loader(string sceneName)
    {
        // Only the first call starts a load; the flag is never cleared, so later calls on this
        // controller are ignored.
        if (!loading)
        {
            loading = true;
            StartCoroutine(LoadScene(sceneName));
        }
    }

    void Update ()
	{
	    if (loading)
        {
            if (asyncOperation != null)
            {
                if (progressBar != null)
                {
                    progressBar.value = asyncOperation.progress;
                    // The slider takes the raw 0–1 progress, and the text shows it as a
                    // percentage, e.g. 0.45 as 45%.
                    if (progressText != null) progressText.text = $"{asyncOperation.progress:0%}";
                }
                else if (progressText != null)
                {
                    // Without a slider, the text shows a bare number, e.g. 0.45 becomes 45.
                    progressText.text = $"{(asyncOperation.progress * 100f):0}";
                }
                if (persistUntilLoaded && asyncOperation.isDone)
                {
                    Destroy(this);
                }
            }
        }
	}

    IEnumerator LoadScene(string sceneName)
    {
        // The Application loads the Scene in the background as the current Scene runs.
        // This is particularly good for creating loading screens.

        asyncOperation = SceneManager.LoadSceneAsync(sceneName);

        // Wait until the asynchronous scene fully loads
        yield return asyncOperation;
    }
}
