using System.Linq;
using System.Text.RegularExpressions;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.TerrainGeneration;
using Assets.Code.Utility;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Menu
{
    [Collection("Player")]
    public class NewWorldTests
    {
        static void SetUserChoices()
        {
            // The manager's type is found by name and the method is invoked by reflection. It
            // copies the ticked boxes into the game's settings.
            Make.Call(Object.FindObjectOfType(Make.T("OptionSettingsManager")), "SetUserChoices");
        }

        [Fact]
        public void SeedPanelTogglesChooseSizeAndDifficulty()
        {
            var gm = World.NewGameScene();
            // each set of boxes is one group: ticking one unticks the one ticked before
            World.Click("Large");
            World.Click("Hard");
            Assert.False(World.Go("Canvas", "Small").GetComponent<Toggle>().isOn);
            Assert.False(World.Go("Canvas", "Normal").GetComponent<Toggle>().isOn);
            SetUserChoices();
            Assert.Equal(WorldSize.Large, GameManager.WorldSize);
            // The chunk manager keeps its own copy of the size, which must match the game
            // manager's.
            Assert.Equal(WorldSize.Large, Engine.ChunkManager.WorldSize);
            Assert.Equal(GameDifficulty.Hard, GameManager.GameDifficulty);
            Assert.Equal(TerrainGenerationMethod.Terrain, gm.TerrainMethod);

            // a click on the ticked box leaves it ticked
            World.Click("Hard");
            Assert.True(World.Go("Canvas", "Hard").GetComponent<Toggle>().isOn);
        }

        [Fact]
        public void SeedTextHashesToTheSameSeedInRange()
        {
            var gm = World.NewGameScene();
            // Without typed text, the seed box holds 6 to 12 uppercase hex digits.
            Assert.Matches(new Regex("^[0-9A-F]{6,12}$"), World.Go("Canvas", "SeedInput").GetComponent<InputField>().text);

            gm.GenerateSeed("Kin");
            var seed = gm.Seed;
            Assert.Equal("Seed [Kin]", Wiring.Get<Text>(gm, "seedTextComponent").text);
            UnityPlayer.Frame(); // the seed reaches the game info through its RPC
            Assert.Equal(seed, Wiring.Get<int>(gm.NetworkedGameInfo, "seed"));
            gm.GenerateSeed("Kim");
            Assert.NotEqual(seed, gm.Seed);
            gm.GenerateSeed("Kin");
            Assert.Equal(seed, gm.Seed);

            // Any text, however long or empty, must give a seed within ±2,000,000.
            gm.GenerateSeed(new string('z', 100000));
            Assert.InRange(gm.Seed, -2000000, 2000000);
            gm.GenerateSeed("");
            Assert.InRange(gm.Seed, -2000000, 2000000);
            Assert.Equal("Seed []", Wiring.Get<Text>(gm, "seedTextComponent").text);
        }
    }
}
