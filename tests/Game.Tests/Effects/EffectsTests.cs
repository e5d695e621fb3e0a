using System;
using System.Linq;
using Assets.Code.Game;
using Assets.Code.Rendering;
using Assets.Code.UI;
using Assets.Code.World;
using Host;
using UnityEngine;
using UnityEngine.Rendering;
using UnityStandardAssets.ImageEffects;
using Xunit;

namespace Game.Tests.Effects
{
    [Collection("Player")]
    public class EffectsTests
    {
        /// <summary>The prefab editor's scene, started with these saved settings (the options' PlayerPrefs).</summary>
        static GameManager StartWith(Action prefs)
        {
            World.Menu();
            PlayerPrefs.SetInt("SettingsVersion", 4);
            prefs();
            World.Click("PrefabEditor");
            Ui.Until(() => GameObject.Find("GameManager") != null, 20);
            return GameObject.Find("GameManager").GetComponent<GameManager>();
        }

        [Fact]
        public void T1_SettingsOffTurnPostEffectsOff()
        {
            var game = StartWith(() =>
            {
                PlayerPrefs.SetString("AA", "None");
                PlayerPrefs.SetString("SSAO", "Off");
                PlayerPrefs.SetInt("vignette", 0);
                PlayerPrefs.SetInt("chromatic", 0);
            });
            Assert.False(Wiring.Get<Antialiasing>(game, "fxaa").enabled);
            Assert.False(Wiring.Get<Smaa.SMAA>(game, "smaa").enabled);
            Assert.False(Wiring.Get<SSAOPro>(game, "ssaoPro").enabled);
            Assert.False(Wiring.Get<VignetteAndChromaticAberration>(game, "vignetteAndChromaticAberration").enabled);
        }

        [Fact]
        public void T2_EdgeHighlightersRenderOutlineFromDepth()
        {
            World.Empty();
            foreach (var name in new[] { "EdgeHighlighter", "EdgeHighlighter2", "EdgeHighlighter3", "EdgeHighlighterSimple" })
            {
                var type = Host.Make.T(name);
                var go = new GameObject("Main Camera");
                go.SetActive(false);
                var camera = go.AddComponent<Camera>();
                var depth = new GameObject("Depth Camera").AddComponent<Camera>();
                var effect = go.AddComponent(type);
                Host.Wiring.Set(effect, "edgeHighlightShader", Shader.Find("Hidden/EdgeHighlight"));
                if (type.GetField("DepthCamera", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) != null)
                    Host.Wiring.Set(effect, "DepthCamera", depth);
                go.SetActive(true);
                UnityPlayer.Frame();
                Assert.Empty(World.Errors);
                // the depth comes from a depth camera rendering into a screen-sized texture, or from the camera's own depth texture
                Assert.True(depth.targetTexture != null ? depth.targetTexture.width == Screen.width : camera.depthTextureMode.HasFlag(DepthTextureMode.Depth), name);

                Make.Call(effect, "OnRenderImage", new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32), new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32));
                var material = Wiring.Get<Material>(effect, "edgeHighlightMaterial");
                Assert.True(material != null, name);
                Assert.True(material.HasProperty("_SampleDistance") && material.HasProperty("_BgColor"), name);
                if (depth.targetTexture != null)
                    Assert.Same(depth.targetTexture, material.GetTexture("_CameraDepthTexture"));
            }
        }

        [Fact]
        public void T3_RenderPathForwardOnlyOnLowQuality()
        {
            World.Empty();
            foreach (var level in new[] { "Low", "High" })
            {
                QualitySettings.SetQualityLevel(Array.IndexOf(QualitySettings.names, level));
                var go = new GameObject("Camera");
                go.SetActive(false);
                var camera = go.AddComponent<Camera>();
                go.AddComponent<ApplyRenderPath>();
                go.SetActive(true);
                Assert.Equal(level == "Low" ? RenderingPath.Forward : RenderingPath.DeferredShading, camera.renderingPath);
            }
            QualitySettings.SetQualityLevel(2);
        }

        [Fact]
        public void T4_WaterGetsTheSunDirection()
        {
            World.Empty();
            var sun = new GameObject("Light").AddComponent<Light>();
            sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
            var water = new Material(Shader.Find("Water"));
            var go = new GameObject("Water");
            go.SetActive(false);
            var controller = go.AddComponent<WaterSpecularController>();
            Host.Wiring.Set(controller, "waterMaterial", water);
            Host.Wiring.Set(controller, "castingLight", sun);
            go.SetActive(true);
            UnityPlayer.Frames(2);
            Assert.Equal((Vector4)sun.transform.forward, water.GetVector("_WorldLightDir"));
        }

        [Fact]
        public void T5_ParticleQualityOffReducedFull()
        {
            StartWith(() => PlayerPrefs.SetInt("particles", 0));
            var go = new GameObject("Campfire");
            go.SetActive(false);
            var ps = new GameObject("Particles").AddComponent<ParticleSystem>();
            ps.transform.SetParent(go.transform, false);
            var main = ps.main;
            main.maxParticles = 100;
            go.AddComponent<ParticleQualityManager>();
            go.SetActive(true);
            Assert.Equal(0, ps.main.maxParticles); // placed after the game started with particles off

            Host.Make.CallStatic("VideoController", "SetParticleQuality", ParticleQuality.Reduced, go);
            Assert.Equal(25, ps.main.maxParticles);
            Host.Make.CallStatic("VideoController", "SetParticleQuality", ParticleQuality.Full, go);
            Assert.Equal(100, ps.main.maxParticles);
            GameManager.ParticleQuality = ParticleQuality.Full;
        }

        [Fact]
        public void T6_ShadowsFollowTheShadowSetting()
        {
            var game = StartWith(() => PlayerPrefs.SetInt("shadows", 1));
            Assert.Equal(LightShadows.Soft, Wiring.Get<Light>(game, "sunLight").shadows);

            var go = new GameObject("Farm");
            var carrot = new GameObject("Carrot") { tag = "Vegetable" }.AddComponent<MeshRenderer>();
            var fence = new GameObject("Fence").AddComponent<MeshRenderer>();
            carrot.transform.SetParent(go.transform);
            fence.transform.SetParent(go.transform);
            game.ConfigureShadows(go);
            Assert.Equal(ShadowCastingMode.Off, carrot.shadowCastingMode);
            Assert.Equal(ShadowCastingMode.On, fence.shadowCastingMode);

            var lamp = new GameObject("Lamp") { tag = "Light" };
            var point = new GameObject("Bulb").AddComponent<Light>();
            point.type = LightType.Point;
            point.shadows = LightShadows.Hard;
            point.transform.SetParent(lamp.transform);
            game.ConfigureShadows(lamp);
            Assert.Equal(LightShadows.None, point.shadows);

            game = StartWith(() => PlayerPrefs.SetInt("shadows", 0));
            Assert.Equal(LightShadows.None, Wiring.Get<Light>(game, "sunLight").shadows);
        }

        [Fact]
        public void T7_FocusFollowsCameraDistance()
        {
            World.PrefabEditor();
            var main = Camera.main.gameObject;
            var rts = main.GetComponent<RtsVoxelCamera>();
            var dof = main.GetComponent<DepthOfField>();
            var controller = main.GetComponents<MonoBehaviour>().First(c => c.GetType().Name == "DepthOfFieldController");
            Host.Wiring.Set(controller, "FocusSpeed", 50f); // Lerp(…, deltaTime * 50) = 1: the focus reaches its target in one frame
            var far = Wiring.Get<float>(controller, "defaultFocusDistance");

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
        public void T8_PlacedObjectsAreBatchedPerChunk()
        {
            var save = "T8 " + Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Ui.LoadedGame(save);
                var prefab = Host.Prefabs.Objects.First();
                var id = Assets.Code.Utility.Engine.BlockManager.GetDefinition(prefab.name).BlockID;
                var placed = new[] { new Coordinate(4, 12, 4), new Coordinate(-4, 12, 4) }.Select(at =>
                {
                    Assets.Code.Forge.NetworkedInstanceHelper.Instance.RequestCreateObject(id, at, 0);
                    UnityPlayer.Frame(); // the request reaches the server through its RPC
                    var go = Assets.Code.Utility.Engine.ObjectTracker.TrackedObjects.Last();
                    go.GetComponentInChildren<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
                    go.GetComponentInChildren<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
                    return go;
                }).ToArray();
                Assert.NotSame(placed[0], placed[1]);
                placed[0].layer = RuntimeMeshBatcherController.instance.rmbLayer; // made to be batched (the host's prefabs are not); the other is not

                // the Engine looks for changed chunks every 5 s and batches the chunk (64 x 128 x 64) of the object on the batching layer only
                var batches = Wiring.Get<System.Collections.Generic.Dictionary<Coordinate, GameObject>>(UnityEngine.Object.FindObjectOfType<Assets.Code.Utility.Engine>(), "combinedParents");
                World.Until(() => batches.Count > 0, "the batching");
                UnityPlayer.Frames(260); // one chunk a round: another marked chunk would be batched by now
                Assert.Equal(new[] { new Coordinate(0, 0, 0) }, batches.Keys);
                Assert.Equal(LayerMask.LayerToName(placed[0].layer), batches[new Coordinate(0, 0, 0)].tag);
            }
            finally
            {
                Ui.DeleteSave(save);
            }
        }
    }
}
