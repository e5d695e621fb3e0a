/*
 * Once a second, switches the projector to its transmitting material while the storage holds
 * energy or sent any in the last second, and to the off material otherwise.
 */
using Assets.Code.Energy;
using UnityEngine;

namespace Assets.Code.UI.InfoDialog
{
    public class EnergyProjectorController : MonoBehaviour
    {
        [SerializeField]
        private EnergyStorage energyStorage;
        [SerializeField]
        private Material projectorTransmittingOff;
        [SerializeField]
        private Material projectorTransmittingOn;
        [SerializeField]
        private Projector projector;

        private float timer;

        private void Update()
        {
            timer += Time.deltaTime;

            if (timer >= 1f)
            {
                // Resetting to zero drops the overshoot, so each check comes slightly more than a
                // second after the last.
                timer = 0f;

                projector.material = energyStorage.StoredEnergy > 0f || energyStorage.EnergySentLastSecond > 0f ? projectorTransmittingOn : projectorTransmittingOff;
            }
        }
    }
}
