/*
 * Checks the main camera's image effects, the water's light direction, particle limits, shadow
 * settings, depth of field and mesh batching in the running game. Each test opens the prefab
 * editor scene or a fresh save, then reads components and private fields through Wiring. StartWith
 * writes PlayerPrefs between the main menu and the editor's load, so the scene reads them as it
 * starts. Tests that change static or global state (GameManager.ParticleQuality, the quality
 * level) set it back at the end, since later tests in the Player collection would otherwise start
 * with it.
 */
using System;
using System.Linq;
using Assets.Code.EdgeDetection;
using Assets.Code.Game;
using Assets.Code.Rendering;
using Assets.Code.UI;
using Assets.Code.World;
using Colorful;
using Host;
using UnityEngine;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;
using Xunit;

namespace Game.Tests.Effects
{
    /// <summary>
    /// The Player collection is shared with the energy tests, so xUnit never runs these tests in
    /// parallel with each other.
    /// </summary>
    [Collection("Player")]
    public class EffectsTests
    {
        /// <summary>The prefab editor's scene, started with these saved settings (the options' PlayerPrefs).</summary>
        static GameManager StartWith(Action prefs)
        {
            // Going back to the menu first means the editor scene is loaded again, so its startup
            // reads the preferences the caller sets below rather than finding a scene already
            // running.
            World.Menu();
            PlayerPrefs.SetInt("SettingsVersion", 4);
            prefs();
            World.Click("PrefabEditor");
            // GameObject.Find returns null until the scene has loaded, so this waits, with a limit
            // of 20, for the GameManager object before taking its component.
            Ui.Until(() => GameObject.Find("GameManager") != null, 20);
            return GameObject.Find("GameManager").GetComponent<GameManager>();
        }

        [Fact]
        public void SettingsOffTurnPostEffectsOff()
        {
            var game = StartWith(() =>
            {
                PlayerPrefs.SetString("AA", "None");
                PlayerPrefs.SetString("SSAO", "Off");
                PlayerPrefs.SetInt("vignette", 0);
                PlayerPrefs.SetInt("chromatic", 0);
            });
            // each setting switches the main camera's own effect; the iso camera has its own grading
            var main = Camera.main;
            // Each setting maps to its own components: AA "None" disables both Antialiasing and
            // SMAA, and SSAO Off disables SSAOPro. Vignette and chromatic, both 0, disable the
            // single VignetteAndChromaticAberration component.
            Assert.False(main.GetComponent<Antialiasing>().enabled);
            Assert.False(main.GetComponent<Smaa.SMAA>().enabled);
            Assert.False(main.GetComponent<SSAOPro>().enabled);
            Assert.False(main.GetComponent<VignetteAndChromaticAberration>().enabled);
            Assert.NotSame(main.GetComponent<BrightnessContrastGamma>(), Wiring.Get<RtsVoxelCamera>(game, "isoRtsCam").GetComponent<BrightnessContrastGamma>());
        }

        [Fact]
        public void TheMainCameraOutlinesFromItsDepthCamera()
        {
            World.PrefabEditor();
            var main = Camera.main;
            // The effect is found by type-name prefix, and Single fails if there are none or
            // several. IsType then requires the exact EdgeHighlighter type, not a subclass.
            var effect = main.GetComponents<MonoBehaviour>().Where(c => c.GetType().Name.StartsWith("EdgeHighlighter")).Single();
            Assert.IsType<EdgeHighlighter>(effect);
            // DepthCamera is a second camera, not the main one, and renders into a target texture
            // as wide as the screen.
            var depth = Wiring.Get<Camera>(effect, "DepthCamera");
            Assert.NotSame(main, depth);
            Assert.Equal(Screen.width, depth.targetTexture.width);
            // The main camera must also request a depth texture, so Depth has to be among its
            // DepthTextureMode flags.
            Assert.True(main.depthTextureMode.HasFlag(DepthTextureMode.Depth));

            // OnRenderImage is called directly with two 8 x 8 textures to run one pass without
            // waiting for a frame. Afterwards the material must hold the depth camera's target as
            // _CameraDepthTexture, so the shader's depth input comes from DepthCamera.
            Make.Call(effect, "OnRenderImage", new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32), new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32));
            var material = Wiring.Get<Material>(effect, "edgeHighlightMaterial");
            Assert.Same(depth.targetTexture, material.GetTexture("_CameraDepthTexture"));
            Assert.True(material.HasProperty("_SampleDistance") && material.HasProperty("_BgColor"));
            Assert.Empty(World.Errors);
        }

        [Fact]
        public void RenderPathForwardOnlyOnLowQuality()
        {
            // Each level restarts the editor through StartWith with the level set before the scene
            // loads. Array.IndexOf turns the level's name into the index SetQualityLevel takes.
            foreach (var level in new[] { "Low", "High" })
            {
                StartWith(() => QualitySettings.SetQualityLevel(Array.IndexOf(QualitySettings.names, level)));
                // Low must give Forward and High must give DeferredShading.
                Assert.Equal(level == "Low" ? RenderingPath.Forward : RenderingPath.DeferredShading, Camera.main.renderingPath);
            }
            // Puts the quality level back to index 2 so later tests don't start at High, the last
            // level the loop set.
            QualitySettings.SetQualityLevel(2);
        }

        [Fact]
        public void WaterGetsTheSunDirection()
        {
            World.PrefabEditor();
            // The controller must point at the sky's sun light and at the same material instance
            // the Ocean block uses, so one write to that material reaches every water block.
            var controller = GameObject.Find("Water").GetComponent<WaterSpecularController>();
            var sun = Wiring.Get<Light>(controller, "castingLight");
            Assert.Same(UnityEngine.Object.FindObjectOfType<TOD_Sky>().GetComponentInChildren<Light>(), sun);
            var water = Assets.Code.Utility.Engine.BlockManager.GetDefinition("Ocean").Material; // the water blocks' material
            Assert.Same(water, Wiring.Get<Material>(controller, "waterMaterial"));
            // Two frames after turning the sun, the light's forward vector must be in
            // _WorldLightDir. The Vector3 widens to a Vector4 with w = 0 for the comparison.
            sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
            UnityPlayer.Frames(2);
            Assert.Equal((Vector4)sun.transform.forward, water.GetVector("_WorldLightDir"));
        }

        [Fact]
        public void ParticleQualityOffReducedFull()
        {
            var game = StartWith(() => PlayerPrefs.SetInt("particles", 0));
            // The campfire is built inactive so the manager is added while the system already
            // holds 100 particles. Activating it then applies the game's setting, which is off,
            // and gives 0.
            var go = new GameObject("Campfire");
            go.SetActive(false);
            var ps = new GameObject("Particles").AddComponent<ParticleSystem>();
            ps.transform.SetParent(go.transform, false);
            var main = ps.main;
            main.maxParticles = 100;
            go.AddComponent<ParticleQualityManager>();
            go.SetActive(true);
            Assert.Equal(0, ps.main.maxParticles); // placed after the game started with particles off

            // ConfigureParticles reapplies the static setting: Reduced gives 25, a quarter of the
            // 100, and Full gives 100 again. The original maximum therefore survives being set to
            // 0.
            GameManager.ParticleQuality = ParticleQuality.Reduced;
            game.ConfigureParticles(go);
            Assert.Equal(25, ps.main.maxParticles);
            GameManager.ParticleQuality = ParticleQuality.Full;
            game.ConfigureParticles(go);
            Assert.Equal(100, ps.main.maxParticles);

            // the scene's rain and snow follow the video tab's setting too
            var rain = game.RainSystem.GetComponent<ParticleSystem>();
            var snow = game.SnowSystem.GetComponent<ParticleSystem>();
            Assert.Equal(0, rain.main.maxParticles);
            Assert.Equal(0, snow.main.maxParticles);
            // Opens the Options panel on its Video tab before changing the setting through the
            // console.
            World.Go("Canvas", "OptionsPanel").SetActive(true);
            World.Click("Video");
            new ConsoleCommands().Run("set Particles Full");
            var full = rain.main.maxParticles;
            Assert.True(full > 0);
            new ConsoleCommands().Run("set Particles Reduced");
            // Reduced is a quarter of Full with integer division; a full 1000 would give 250. Snow
            // must match rain.
            Assert.Equal(full / 4, rain.main.maxParticles);
            Assert.Equal(snow.main.maxParticles, rain.main.maxParticles);
            // ParticleQuality is static, so it is set back to Full for the tests that follow.
            GameManager.ParticleQuality = ParticleQuality.Full;
        }

        [Fact]
        public void ShadowsFollowTheShadowSetting()
        {
            var game = StartWith(() => PlayerPrefs.SetInt("shadows", 1));
            // Shadows setting 1 gives the sun soft shadows.
            Assert.Equal(LightShadows.Soft, Wiring.Get<Light>(game, "sunLight").shadows);

            var go = new GameObject("Farm");
            var carrot = new GameObject("Carrot") { tag = "Vegetable" }.AddComponent<MeshRenderer>();
            var fence = new GameObject("Fence").AddComponent<MeshRenderer>();
            carrot.transform.SetParent(go.transform);
            fence.transform.SetParent(go.transform);
            // ConfigureShadows walks the object's renderers. The child tagged Vegetable stops
            // casting shadows, while the untagged fence casts them.
            game.ConfigureShadows(go);
            Assert.Equal(ShadowCastingMode.Off, carrot.shadowCastingMode);
            Assert.Equal(ShadowCastingMode.On, fence.shadowCastingMode);

            var lamp = new GameObject("Lamp") { tag = "Light" };
            var point = new GameObject("Bulb").AddComponent<Light>();
            point.type = LightType.Point;
            point.shadows = LightShadows.Hard;
            point.transform.SetParent(lamp.transform);
            // A point light under an object tagged Light loses its shadows, even though it was set
            // to Hard.
            game.ConfigureShadows(lamp);
            Assert.Equal(LightShadows.None, point.shadows);

            // Restarting with setting 0 turns the sun's shadows off entirely.
            game = StartWith(() => PlayerPrefs.SetInt("shadows", 0));
            Assert.Equal(LightShadows.None, Wiring.Get<Light>(game, "sunLight").shadows);
        }

        [Fact]
        public void FocusFollowsCameraDistance()
        {
            World.PrefabEditor();
            var main = Camera.main.gameObject;
            var rts = main.GetComponent<RtsVoxelCamera>();
            var dof = main.GetComponent<DepthOfField>();
            // The controller is found by type name, and First takes the first match.
            var controller = main.GetComponents<MonoBehaviour>().First(c => c.GetType().Name == "DepthOfFieldController");
            Host.Wiring.Set(controller, "FocusSpeed", 50f); // Lerp(…, deltaTime * 50) = 1: the focus reaches its target in one frame
            var far = Wiring.Get<float>(controller, "defaultFocusDistance");

            // Three distances pin the mapping. Distance 1 gives a focal length of 2.5, a sixth of
            // MaxDistance gives half of defaultFocusDistance, and MaxDistance gives all of it.
            // Each is read after one frame, and the last two are compared to three decimals.
            rts.Distance = 1f;
            UnityPlayer.Frame();
            Assert.Equal(2.5f, dof.focalLength);

            rts.Distance = rts.MaxDistance / 6;
            UnityPlayer.Frame();
            Assert.Equal(far / 2, dof.focalLength, 3);

            rts.Distance = rts.MaxDistance;
            UnityPlayer.Frame();
            Assert.Equal(far, dof.focalLength, 3);
        }
    
        [Fact]
        public void PlacedObjectsAreBatchedPerChunk()
        {
            // A save with a random six-character suffix is deleted in finally, even when an
            // assertion fails, so runs neither collide nor leave saves behind.
            var save = "test " + Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save);
                var prefab = Host.Prefabs.Objects.First();
                var id = Assets.Code.Utility.Engine.BlockManager.GetDefinition(prefab.name).BlockID;
                Assets.Code.Forge.NetworkedInstanceHelper.Instance.RequestCreateObject(id, new Coordinate(4, 12, 4), 0);
                UnityPlayer.Frame(); // the request reaches the server through its RPC
                var placed = Assets.Code.Utility.Engine.ObjectTracker.TrackedObjects.Last();
                Assert.Equal(RuntimeMeshBatcherController.instance.rmbLayer, placed.layer); // objects sit on the layer the batcher combines
                // The placed object gets a one-triangle mesh and a Standard material, so the
                // batcher has a real mesh and renderer to combine.
                placed.GetComponentInChildren<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
                placed.GetComponentInChildren<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));

                // the Engine looks for changed chunks every 5 s and batches the chunk (64 x 128 x 64) of the object on the batching layer
                var batches = Wiring.Get<System.Collections.Generic.Dictionary<Coordinate, GameObject>>(UnityEngine.Object.FindObjectOfType<Assets.Code.Utility.Engine>(), "combinedParents");
                // combinedParents is keyed by chunk coordinate; this waits until it holds any
                // entry.
                World.Until(() => batches.Count > 0, "the batching");
                // (4, 12, 4) falls in chunk (0, 0, 0), because 4 / 64, 12 / 128 and 4 / 64 all
                // round down to 0. The combined parent must carry the Object tag.
                Assert.Equal(new[] { new Coordinate(0, 0, 0) }, batches.Keys);
                Assert.Equal("Object", batches[new Coordinate(0, 0, 0)].tag);
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }
    }
}
