/*
 * Sets up the main menu. It resets the time scale to normal and fills the change log from the
 * build asset's release notes, with the scroll bar at 1. It also shows the build date string and
 * exposes Quit.
 */
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Assets.Code.UI.MainMenu
{
    class MainMenuManager : MonoBehaviour
    {
        private RtsVoxelCamera rtsCam;
        public float turnSpeed = 2f;
        public GameObject sceneLoadingImage;
        AsyncOperation backGroundLoading;
        [SerializeField] Slider progress;
        [SerializeField] private BuildPlusSO build;
        [SerializeField] private Text devBuildText;
        bool loadComplete = false;

        void Awake()
        {
            // A time scale of 1 undoes any paused or slowed rate left over from gameplay.
            Time.timeScale = 1;
            LoadChangeLog();

            //set the change log to the last line
            this.GetComponentInChildren<Scrollbar>().value = 1;
        }

        void LoadChangeLog()
        {
            var changeLogText = this.transform.FindChildRecursive("ChangeLogText", true).GetComponent<Text>();
            changeLogText.text = build.build.releaseNotes;
            this.transform.FindChildRecursive("ChangeLog", true).GetComponentInChildren<Scrollbar>().value = 1;

            // The label is built from the build asset's date string rather than a version number.
            devBuildText.text = $"Build {build.build.CurrentVersion.dateString}";
        }

        public void Quit()
        {
            Engine.QuitGame();
        }
    }
}
