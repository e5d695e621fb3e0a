/*
 * Builds an ObjectInfoBuilder by hand on a copy of a prefab object, with minimal prefabs made in
 * the test for its dialog, stats panel and tab button. It then checks that Build shows a card on
 * the taskbar and a scaled model under a holder, that a second Build closes the card, and that
 * Destroy clears both.
 */
using System.Linq;
using Assets.Code.UI.InfoDialog;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests.Dialogs
{
    [Collection("Player")]
    public class InfoPanelTests
    {
        /// <summary>
        /// Makes a named prefab object with a RectTransform, lets build add its children, registers
        /// it as "test/" plus the name, and only then activates it.
        /// </summary>
        static GameObject Prefab(string name, System.Action<GameObject> build)
        {
            var go = Host.Prefabs.Prefab(name);
            go.AddComponent<RectTransform>();
            build(go);
            UnityPlayer.RegisterResource("test/" + name, go);
            go.SetActive(true);
            return go;
        }

        [Fact]
        public void ObjectProfileBuildsDialogModelAndTabThenCloses()
        {
            World.PrefabEditor();
            var thing = Object.Instantiate(Host.Prefabs.Objects.First());
            // The object is inactive while the builder is added and wired: Unity holds back a new
            // component's Awake on an inactive object until activation, so the prefabs and texture
            // are set first.
            thing.SetActive(false);
            var builder = thing.AddComponent<ObjectInfoBuilder>();
            Host.Wiring.Set(builder, "dialogPrefab", Prefab("ObjectInfoCard", go =>
            {
                Host.Make.Child(go, "RawImage").AddComponent<RawImage>();
                Host.Make.Child(go, "ButtonsPanel");
            }));
            Host.Wiring.Set(builder, "statsPanelPrefab", Prefab("StatsPanel", go => { }));
            Host.Wiring.Set(builder, "tabButtonPrefab", Prefab("TabButton", go => { go.AddComponent<Button>(); Host.Make.Text(go, "Text"); }));
            var texture = new RenderTexture(64, 64, 16, RenderTextureFormat.ARGB32);
            Host.Wiring.Set(builder, "renderTexture", texture);
            thing.SetActive(true);
            UnityPlayer.Frame();
            // Left alone, the builder is disabled after the first frame.
            Assert.False(builder.enabled);

            var taskbar = World.Go("Canvas", "TaskBar").transform;
            var holder = new GameObject("ObjectHolder").transform;
            // SetReferences must come before Build; it supplies the parent for the card and the
            // holder for the model.
            builder.SetReferences(taskbar, holder);
            builder.Build();
            Assert.True(builder.Visible());
            var card = taskbar.Cast<Transform>().Last();
            Assert.Same(texture, card.GetComponentInChildren<RawImage>().texture);
            Assert.Equal(new[] { "Info" }, Ui.Texts(card.Find("ButtonsPanel")));
            var model = holder.Find("ObjectModelClone");
            var size = thing.GetComponent<BoxCollider>().size;
            // The model's scale is 1 over the collider's largest side, e.g. size (2, 1, 0.5) gives
            // 0.5.
            Assert.Equal(1f / Mathf.Max(size.x, size.y, size.z), model.localScale.x);
            Assert.Equal("RotationPoint(Clone)", model.GetChild(0).name);

            builder.Build();
            UnityPlayer.Frame();
            // Unity's overloaded == reports a destroyed object as null, which Assert.Null would
            // not detect.
            Assert.True(card == null);
            // The second Build closes the card, but the model stays until Destroy.
            Assert.Equal(1, holder.childCount);

            builder.Destroy();
            UnityPlayer.Frame();
            Assert.False(builder.Visible());
            Assert.Equal(0, holder.childCount);
            Assert.DoesNotContain(taskbar.Cast<Transform>(), t => t.name.StartsWith("ObjectInfoCard"));
        }
    }
}
