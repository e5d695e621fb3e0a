/*
 * Holds an object's design-time data: names, type, placement, research settings, recipe and the
 * object types it may be inset on. At Start it configures shadows through GameManager if OnEnable
 * has not already done so, and registers itself with Engine.ObjectManager. Static objects also
 * register with StaticObjectManager. OnDestroy reverses both registrations. When
 * Engine.ObjectManager is null, ObjectManager tracking is skipped, but static registration still
 * requires StaticObjectManager.Instance.
 */
using Assets.Code.Commands;
using Assets.Code.Game;
using Assets.Code.Utility;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Objects
{
    public class ObjectDetails : MonoBehaviour
    {
        [SerializeField]
        string objectName;
        [SerializeField]
        string friendlyName;
        [SerializeField]
        string description;
        [SerializeField]
        private string objectType;
        [SerializeField]
        private bool allowRotate = true;
        [SerializeField]
        private bool persist = true;
        [SerializeField]
        private bool placedOnGround = true;
        public string ObjectGroup;
        /// <summary>
        /// Defaults to a single placement style, so a new object is placeable.
        /// </summary>
        public PlacementStyle[] PlacementStyles = new PlacementStyle[] { PlacementStyle.Single };
        [SerializeField]
        bool staticObject;
        [SerializeField]
        ResearchCategory researchCategory;
        /// <summary>
        /// Defaults to 10 * 60 = 600.
        /// </summary>
        [SerializeField]
        private float researchTimeToUnlock = 10f * 60;
        [SerializeField]
        int researchPriority;

        //Recipe
        public ResourceRequirement[] recipe;
        [SerializeField]
        string[] insetOn;

        //Kins
        public string craftingMethod;

        // Shadows
        private bool shadowsConfigured;

        public string ObjectName { get { return objectName; } }
        public string FriendlyName { get { return friendlyName; } }
        public string Description { get { return description; } }
        public string ObjectType { get { return objectType; } }
        public bool AllowRotate { get { return allowRotate; } }
        public bool Persist {get{return persist;}}
        public bool PlacedOnGround { get { return placedOnGround; } }
        public bool IsStatic { get { return staticObject; } }
        /// <summary>
        /// Only the first style is checked: { Single, NotPlaceable } is placeable, while null, an
        /// empty array or { NotPlaceable, ... } is not.
        /// </summary>
        public bool IsPlaceable { get { return PlacementStyles != null && PlacementStyles.Length > 0 && !(PlacementStyles[0] == PlacementStyle.NotPlaceable); } }
        public ResearchCategory ResearchCategory { get { return researchCategory; } set { researchCategory = value; } }
        public int ResearchPriority { get { return researchPriority; } set { researchPriority = value; } }
        public float ResearchTimeToUnlock { get { return researchTimeToUnlock; } set { researchTimeToUnlock = value; } }

        /// <summary>
        /// Sets only the two names and the group; description, type and the other settings stay as
        /// serialized.
        /// </summary>
        public void SetDetails(string objectName,string friendlyName,string objectGroup)
        {
            this.objectName = objectName;
            this.friendlyName = friendlyName;
            this.ObjectGroup = objectGroup;            
        }

        void Start()
        {
            // OnEnable runs before Start and normally sets shadowsConfigured. This branch covers a
            // GameManager that was missing at OnEnable but exists by Start, and it does not set
            // the flag.
            if (GameManager.Instance != null && !shadowsConfigured)
            {
                GameManager.Instance.ConfigureShadows(gameObject);
            }
            Track();
        }

        /// <summary>
        /// Track and UnTrack pair up, so other code in the assembly can register or unregister an
        /// instance without waiting for Start or destruction.
        /// </summary>
        internal void Track()
        {
            if (Engine.ObjectManager != null)
            {                
                Engine.ObjectManager.AddInstance(this);
            }
            if (staticObject)
            {                
                StaticObjectManager.Instance.RegisterObject(this.gameObject);
            }
        }

        void OnDestroy()
        {
            UnTrack();
            if (staticObject)
            {                                
                StaticObjectManager.Instance.DeRegisterObject(this.gameObject);
            }
        }

        /// <summary>
        /// Removes the object only from ObjectManager. Static registration is undone only in
        /// OnDestroy.
        /// </summary>
        public void UnTrack()
        {
            if (Engine.ObjectManager != null)
            {                
                Engine.ObjectManager.RemoveInstance(this);
            }
        }

        void OnEnable()
        {
            if (GameManager.Instance != null && !shadowsConfigured)
            {
                // The flag is set here so that re-enabling the object does not configure shadows
                // again.
                shadowsConfigured = true;
                GameManager.Instance.ConfigureShadows(gameObject);
            }
        }

        public bool CanBeInsetOn(string objectType)
        {
            // A null insetOn list puts no restriction on insetting, while an empty array allows no
            // object type at all.
            return insetOn == null || (insetOn.Contains(objectType));
        }
    }
}
