using Assets.Code.Library;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Menu
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, since they share the single player and
    /// its static state.
    /// </summary>
    [Collection("Player")]
    public class MainMenuTests
    {
        static string Text(string name)
        {
            return World.Go("Canvas", name).GetComponent<Text>().text;
        }

        [Fact]
        public void MenuShowsReleaseNotesAndBuildDate()
        {
            UnityPlayer.Reset();
            // The time scale is zeroed before the menu loads, so the later check of 1 shows that
            // the menu restores it.
            Time.timeScale = 0;
            World.Menu();
            var build = Host.Wiring.Get<BuildPlusSO>(Object.FindObjectOfType(Host.Make.T("MainMenuManager")), "build").build; // the build the menu holds
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(build.releaseNotes, Text("ChangeLogText"));
            Assert.Matches(@"^Build \d{4}-\d{2}-\d{2}$", Text("DevBuildText"));
            Assert.Equal(1f, World.Go("Canvas", "Scrollbar").GetComponent<Scrollbar>().value);
        }

        [Fact]
        public void WelcomeIsBlankWithoutSteamAndItsHelperOutlivesTheMenu()
        {
            World.Menu();
            Assert.Equal("", World.Go("SteamMainMenu", "WelcomeText").GetComponent<Text>().text);
            var steam = GameObject.Find("SteamManager");
            Assert.NotNull(steam);
            // This loads another scene, and the SteamManager found afterwards must be the same
            // object.
            World.Click("New");
            Assert.Same(steam, GameObject.Find("SteamManager"));
        }
    }
}
