// Stand-in for UnityEngine.Behaviour (Unity engine; not available here).
namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (owner != null && awoken && !destroyed && owner.activeInHierarchy)
                    UnityPlayer.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }
}
