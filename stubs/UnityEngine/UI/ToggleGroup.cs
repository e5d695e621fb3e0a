// Stand-in for UnityEngine.UI.ToggleGroup (Unity UI package; not available here). Of its tick boxes one is on at a time (Unity's allowSwitchOff left at false).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class ToggleGroup : EventSystems.UIBehaviour
    {
        private readonly List<Toggle> m_Toggles = new List<Toggle>();

        internal void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle))
                m_Toggles.Add(toggle);
        }

        internal void UnregisterToggle(Toggle toggle)
        {
            m_Toggles.Remove(toggle);
        }

        // The other boxes go off when one goes on.
        internal void NotifyToggleOn(Toggle toggle)
        {
            // Unity throws for a toggle not in the group; this stub does not.
            foreach (var other in m_Toggles.ToArray())
                if (other != toggle)
                    other.isOn = false;
        }

        internal bool AnyOtherTogglesOn(Toggle toggle)
        {
            foreach (var other in m_Toggles)
                if (other != toggle && other.isOn)
                    return true;
            return false;
        }
    }
}
