/*
 * Sets the emission colour of a fence's yellow and metal materials from its EnergyConsumer's power
 * state. While powered, it copies the pulsing colours from the shared ElectricFenceManager onto
 * both materials every frame. When power is lost, it resets them once to the manager's start
 * colours. ElectricFenceManager.Instance must already be set when Awake runs, because
 * DisableEmission reads it at that point.
 */
using Assets.Code.Energy;
using UnityEngine;

namespace Assets.Code.Objects
{
    class ElectricFence : MonoBehaviour
    {
        #region design
        [Header("Config")]
        [SerializeField]
        EnergyConsumer _energyConsumer;
        [SerializeField]
        MeshRenderer _yelowMeshRenderer;
        [SerializeField]
        MeshRenderer _metalMeshRenderer;
        #endregion

        const string EMISSION_COLOR_KEYWORD = "_EmissionColor";
        bool _emissionsDisabled;
        bool _init;

        void Awake()
        {
            // The fence starts unlit, with the start colours applied.
            DisableEmission();
        }

        void Update()
        {
            if (_energyConsumer.IsPowered)
            {
                _emissionsDisabled = false;

                // The emission keyword and realtime GI flag are set only on the first powered
                // frame. _init is never cleared, so later power cycles change only the colour.
                if (!_init)
                {
                    _init = true;
                    if (_yelowMeshRenderer != null)
                    {
                        // Reading .material gives this renderer its own material instance, so
                        // these changes do not affect other renderers that share the asset.
                        _yelowMeshRenderer.material.EnableKeyword("_EMISSION");
                        _yelowMeshRenderer.material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        _yelowMeshRenderer.UpdateGIMaterials();
                    }

                    if (_metalMeshRenderer != null)
                    {
                        _metalMeshRenderer.material.EnableKeyword("_EMISSION");
                        _metalMeshRenderer.material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        _metalMeshRenderer.UpdateGIMaterials();
                    }

                }
                // Reapplied on every powered frame so the fence follows the manager's pulse.
                if(_yelowMeshRenderer!=null)
                    _yelowMeshRenderer.material.SetColor(EMISSION_COLOR_KEYWORD, ElectricFenceManager.Instance.YellowEmission);
                if (_metalMeshRenderer != null)
                    _metalMeshRenderer.material.SetColor(EMISSION_COLOR_KEYWORD, ElectricFenceManager.Instance.MetalEmission);

            }
            else
            {
                // The _emissionsDisabled flag makes the reset happen once per loss of power
                // instead of on every unpowered frame.
                if (!_emissionsDisabled)
                    DisableEmission();
            }
        }

        void DisableEmission()
        {
            _emissionsDisabled = true;
            if (_yelowMeshRenderer != null)
                _yelowMeshRenderer.material.SetColor(EMISSION_COLOR_KEYWORD, ElectricFenceManager.Instance.YellowEmissionStart);
            if (_metalMeshRenderer != null)
                _metalMeshRenderer.material.SetColor(EMISSION_COLOR_KEYWORD, ElectricFenceManager.Instance.MetalEmissionStart);
        }
    }
}
