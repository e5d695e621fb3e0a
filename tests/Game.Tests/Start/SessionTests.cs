using System.Linq;
using Assets.Code.Game;
using Assets.Code.UI;
using Assets.Code.Objects;
using Assets.Code.Utility;
using BeardedManStudios.Network;
using Assets.Code.Entities;
using Host;
using TOD;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Start
{
    [Collection("Player")]
    public class SessionTests
    {
        [Fact]
        public void A4_PrefabEditorSessionComesUpReady()
        {
            var gm = World.PrefabEditor();
            Assert.Equal(1f, GameManager.LoadingProgress);
            Assert.Equal(1f, Wiring.Get<Slider>(gm, "loadingSlider").value);
            Assert.False(World.Go("Canvas", "LoadingPanel").activeSelf);
            Assert.True(World.Go("Canvas", "UserInterface").activeSelf);
            Assert.Equal(WorldSize.PrefabEditor, Engine.ChunkManager.WorldSize);
            Assert.True(Assets.Code.UI.Controls.Instance.enabled);
            // The editor's HUD: New/Load/Save instead of the colony's tools, a sunny frozen noon.
            Assert.False(World.Go("Canvas", "QuantityPanel").activeSelf);
            Assert.True(World.Go("Canvas", "Save").activeSelf);
            Assert.False(World.Go("Canvas", "Mine").activeSelf);
            Assert.Equal(12f, Object.FindObjectOfType<TOD_Sky>().Cycle.Hour);
            Assert.False(Object.FindObjectOfType<TOD_Time>().ProgressTime);
            Assert.Null(GameObject.Find("RainCubeSystem"));
        }

        [Fact]
        public void A4_NetworkClientShowsErrorWhenHostDoesNotAnswer()
        {
            World.Menu();
            Object.FindObjectOfType<LoadGameController>().StartNetworked();
            UnityPlayer.Frames(2);
            var gm = GameManager.Instance;
            Assert.True(World.Go("Canvas", "LoadingPanel").activeSelf);
            var error = Wiring.Get<GameObject>(gm, "connectionErrorPanel");
            Assert.False(error.activeSelf);
            Assert.True(World.FastUntil(() => error.activeSelf, 1000));
            Assert.False(GameManager.SceneReady);
        }

        [Fact]
        public void A5_EngineBatchesTrackedObjectsOfItsChunk()
        {
            World.NewGameScene();
            Assert.True(Engine.Valid);
            var rock = new GameObject("Rock");
            rock.layer = RuntimeMeshBatcherController.instance.rmbLayer;
            rock.transform.position = new Vector3(3, 10, 3);
            var mesh = new Mesh();
            mesh.vertices = new[] { Vector3.zero, Vector3.up, Vector3.right };
            mesh.triangles = new[] { 0, 1, 2 };
            rock.AddComponent<MeshFilter>().sharedMesh = mesh;
            rock.AddComponent<MeshRenderer>();
            rock.AddComponent<BoxCollider>();
            rock.AddComponent<ObjectDetails>().SetDetails("Rock", "Rock", "Rocks");
            UnityPlayer.Frame();
            Assert.Contains(rock, Engine.GetGameObjectsAt(new Coordinate(3, 10, 3)));
            Assert.Empty(Engine.GetGameObjectsAt(new Coordinate(3, 20, 3)));

            UnityPlayer.Frames(260);
            var combined = GameObject.Find("Combined Meshes");
            Assert.NotNull(combined);
            Assert.Equal(LayerMask.LayerToName(rock.layer), combined.tag);
            Assert.Equal(3, combined.GetComponentInChildren<MeshFilter>().sharedMesh.vertices.Length);
        }

        [Fact]
        public void A7_GameSpeedKeysSetTimeScale()
        {
            var gm = World.PrefabEditor();
            Press(KeyCode.Alpha2);
            Assert.Equal(1.5f, Time.timeScale);
            Assert.Equal(GameSpeed.Fast, gm.GameSpeed);
            Press(KeyCode.Space);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(GameSpeed.Paused, gm.GameSpeed);
            Press(KeyCode.Space);
            Assert.Equal(1f, Time.timeScale);
            UnityPlayer.PressKey(KeyCode.Alpha2);
            UnityPlayer.PressKey(KeyCode.Alpha1);
            UnityPlayer.Frame();
            Assert.Equal(1f, Time.timeScale);
        }

        /// <summary>A key pressed for one frame, then released.</summary>
        static void Press(KeyCode key)
        {
            UnityPlayer.PressKey(key);
            UnityPlayer.Frames(2);
        }

        [Fact]
        public void A7_DelayedPauseAndOpenOptionsHoldTheSpeed()
        {
            var gm = World.PrefabEditor();
            gm.SetGameSpeedPaused(0.5f);
            UnityPlayer.Frames(10);
            Assert.Equal(1f, Time.timeScale);
            UnityPlayer.Frames(20);
            Assert.Equal(0f, Time.timeScale);
            gm.SetGameSpeedNormal();

            World.Go("Canvas", "OptionsPanel").SetActive(true);
            Press(KeyCode.Alpha2);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void A11_LoggedErrorShowsCrashDialogAndLocksSpeed()
        {
            var gm = World.NewGameScene();
            var crash = Wiring.Get<GameObject>(gm, "crashDialog");
            Debug.Log("fine");
            Debug.LogWarning("still fine");
            Assert.False(crash.activeSelf);

            Debug.LogError("boom");
            Assert.True(crash.activeSelf);
            Assert.StartsWith("(Ref: ", World.Go("Canvas", "BugID").GetComponent<Text>().text);
            Assert.False(Engine.TerrainEntity.gameObject.activeSelf);
            Assert.False(Engine.ObjectTracker.gameObject.activeSelf);
            gm.SetGameSpeedFast();
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
