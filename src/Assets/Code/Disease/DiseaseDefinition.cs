/*
 * Inspector-set data for one disease, read through getters by the register, Disease and
 * DiseaseController.
 */
using UnityEngine;

namespace Assets.Code.Disease
{
    public class DiseaseDefinition : MonoBehaviour
    {
        /// <summary>
        /// Key in DiseaseRegister's lookup and in DiseaseController's duplicate check.
        /// </summary>
        [SerializeField]
        string _name;

        /// <summary>
        /// Used in the death reason.
        /// </summary>
        [SerializeField]
        string _friendlyName;

        [Tooltip("How long (seconds) this disease naturally lasts")]
        [SerializeField]
        float _lifeTime;

        /// <summary>
        /// If set, finishing without a cure kills the carrier.
        /// </summary>
        [SerializeField]
        bool _killIfNotCured;

        [SerializeField]
        string _cureName;

        [SerializeField]
        int _qty;

        [SerializeField]
        string _cureSpeedModifier;

        /// <summary>
        /// Added into DiseaseController's sums; the default is 1.
        /// </summary>
        [SerializeField]
        float _movementModifier = 1;

        [SerializeField]
        float _fatigueModifier = 1;

        [SerializeField]
        float _hungerModifier = 1;

        public float LifeTime
        {
            get { return _lifeTime; }
        }

        public bool KillIfNotCured
        {
            get { return _killIfNotCured; }
        }

        public string Name
        {
            get { return _name; }
        }

        public float HungerModifier
        {
            get { return _hungerModifier; }
        }

        public float FatigueModifier
        {
            get { return _fatigueModifier; }
        }

        public float MovementModifier
        {
            get { return _movementModifier; }
        }

        public string FriendlyName
        {
            get { return _friendlyName; }
        }
    }
}
