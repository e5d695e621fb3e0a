using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The UI prefabs of the game's messages and overlays: toasts, chat lines, alerts, timed tips, HUD counters,
    /// world icons, the tooltip, work icons and debug-log lines, with the children their users look up by name.
    /// </summary>
    public static class UiPrefabs
    {
        public static GameObject Line, Alert, Tip, Counter, Marker, WorkIcon;

        /// <summary>Made in Prefabs.MakeAll, before the prefabs are wired and registered.</summary>
        public static void MakeAll()
        {
            Line = Rect(Prefabs.Prefab("TextLine"));
            Line.AddComponent<Text>();
            Alert = Rect(Prefabs.Prefab("Alert", "DestroyAfterTime", "MouseHandler"));
            Alert.AddComponent<Text>();
            Wiring.Set(Alert.AddComponent(Host.Make.T("MouseHandler")), "button", PointerEventData.InputButton.Right);
            foreach (var handler in Alert.GetComponents<Component>().Where(c => c.GetType().Name == "MouseHandler")) Wiring.Set(handler, "callBack", new UnityEngine.Events.UnityEvent());
            Tip = Rect(Prefabs.Prefab("Notification"));
            Host.Make.Text(Tip, "HeadingText");
            Host.Make.Text(Tip, "BodyText");
            Counter = Rect(Prefabs.Prefab("QuantityItem", "TooltipTrigger"));
            Host.Make.Child(Counter, "Image").AddComponent<Image>();
            Host.Make.Text(Counter, "Text");
            Marker = Rect(Prefabs.Prefab("NotifyImage", "TooltipTrigger"));
            Marker.AddComponent<Image>();
            WorkIcon = Rect(Prefabs.Prefab("WorkIcon"));
            Host.Make.Child(WorkIcon, "Image").AddComponent<Image>();
            var tooltip = Rect(Prefabs.Prefab("Tooltip"));
            tooltip.AddComponent<Animator>();
            Host.Make.Text(Host.Make.Child(tooltip, "Image"), "Text");
        }

        /// <summary>Wires the scene's message managers and overlays (MainScene.Build) to these prefabs.</summary>
        public static void Wire(GameObject canvas, GameObject ui, GameObject engine)
        {
            Wiring.Set(Get(ui, "StatusMessages", "StatusMessageManager"), "messagePrefab", Line);
            var chat = Get(ui, "Chat", "ChatController");
            Wiring.Set(chat, "chatEntryPrefab", Line);
            Wiring.Set(chat, "chatEntryParent", Host.Make.Child(chat.gameObject, "ChatEntries").transform);
            Wiring.Set(Get(ui, "Alerts", "AlertManager"), "alertPrefab", Alert);
            Wiring.Set(Get(ui, "NofiticationPanel", "NotificationManager"), "notificationPrefab", Tip);
            Wiring.Set(Get(ui, "QuantityPanel", "QuantityPanel"), "qtyItemPrefab", Counter);
            Wiring.Set(Get(ui, "VisualizeWork", "VisualizeWork"), "iconPrefab", WorkIcon);
            Host.Make.Child(canvas, "DebugItems");
            var debug = Host.Make.Get(engine, "DebugWindow");
            Wiring.Set(debug, "textPrefab", Line);
            Wiring.Set(debug, "contentParent", Host.Make.Child(Host.Make.Hidden(canvas, "DebugWindow"), "Content").transform);
            ObjectAssets.Wire(canvas, ui, engine);
        }

        static Component Get(GameObject parent, string child, string type)
        {
            return Host.Make.Get(parent.transform.Find(child).gameObject, type);
        }

        static GameObject Rect(GameObject go)
        {
            go.AddComponent<RectTransform>();
            return go;
        }
    }
}
