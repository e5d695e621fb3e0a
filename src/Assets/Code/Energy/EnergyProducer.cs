/*
 * Generates energy into the sibling EnergyStorage each frame, optionally burning fuel taken from
 * the global inventory. NetworkStart disables the component on non-owners, so only the owning peer
 * runs Update. When the producer is operational and the storage is not full, ConsumeFuel decides
 * whether this frame produces; if so, generateEPS × GenerationRate × deltaTime is added. Producers
 * with no fuel always produce and leave GenerationRate to other code such as HydroPowerPlant.
 * Fuelled producers set it to 1 or 0 from whether fuel was obtained. Once a second, a fuelled
 * producer that burned nothing has its rate zeroed, and the producing indicator is updated.
 */
using System.Collections.Generic;
using Assets.Code.Commands;
using Assets.Code.Library;
using Assets.Code.Utility;
using BeardedManStudios.Network;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Energy
{
    [RequireComponent(typeof(EnergyStorage))]
    public class EnergyProducer : SimpleNetworkedMonoBehavior
    {
        [JsonIgnore]
        [SerializeField] private float generateEPS;
        public float GenerateEPS { get { return generateEPS; } }

        /// <summary>
        /// Multiplier on generateEPS; written by ConsumeFuel for fuelled producers and read by
        /// CoalPowerPlant to decide on smoke.
        /// </summary>
        public float GenerationRate;

        [JsonIgnore]
        [SerializeField] private ResourceRequirement fuel;
        [JsonIgnore]
        public ResourceRequirement Fuel { get { return fuel; } }

        [JsonIgnore]
        [HideInInspector]
        [SerializeField] private EnergyStorage esc;
        [JsonIgnore]
        [SerializeField] private GameObject producingPower;

        [SerializeField] private bool fuelConsumed;
        [SerializeField] private float timer = 0;
        /// <summary>
        /// Seconds burned on the current fuel unit; only advances while fuel is held.
        /// </summary>
        [SerializeField] private float elapsed = 0;
        [SerializeField] private float fuelBurnTime = 1;
        [SerializeField] private bool obtainedFuel;
        /// <summary>
        /// True if any frame in the current one-second window consumed fuel.
        /// </summary>
        private bool burnedThisSecond;

        public static readonly ObservableHashset<EnergyProducer> AllProducers = new ObservableHashset<EnergyProducer>();
        [SerializeField] private bool operational = true;

        public bool Operational
        {
            get { return operational; }
            set { operational = value; }
        }

        protected override void NetworkStart()
        {
            base.NetworkStart();

            // Non-owners stop running Update, so fuel is only taken and energy only generated on
            // the owner.
            if (!IsOwner)
                enabled = false;
        }

        private void Start()
        {
            // RequireComponent guarantees an EnergyStorage on the same GameObject.
            esc = GetComponent<EnergyStorage>();
            AllProducers.Add(this);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            AllProducers.Remove(this);
        }

        private void Update()
        {
            // Keeps counting while not operational, so the first frame after resuming closes the
            // one-second window immediately.
            timer += Time.deltaTime;

            if (!operational)
            {
                if (producingPower != null)
                {
                    producingPower.SetActive(false);
                }
                return;
            }

            // A full store skips fuel entirely, so no fuel is spent; a fuelled producer then reads
            // as not burning and has its rate zeroed at the next second.
            if (!esc.Full)
            {
                fuelConsumed = ConsumeFuel(Time.deltaTime);
                if (fuelConsumed)
                {
                    // For example, generateEPS 10, rate 1 and a 0.02 s frame add 0.2 energy.
                    esc.AddEnergy(generateEPS * GenerationRate * Time.deltaTime);
                }
            }
            else
            {
                fuelConsumed = false;
            }
            burnedThisSecond |= fuelConsumed;

            if (timer >= 1)
            {
                timer = 0;
                // Only applies to fuelled producers; without fuel, GenerationRate keeps whatever
                // value other code set.
                if (!burnedThisSecond && fuel != null && fuel.Quantity != 0)
                    GenerationRate = 0;
                burnedThisSecond = false;
                if (producingPower != null)
                {
                    // Shown only while the effective output is above zero.
                    producingPower.SetActive(generateEPS*GenerationRate > 0);
                }
            }
        }

        private bool ConsumeFuel(float dt)
        {
            // Producers with no fuel requirement always produce and keep their current
            // GenerationRate.
            if (fuel == null || fuel.Quantity == 0) return true;

            if (obtainedFuel)
            {
                elapsed += dt;
            }


            // Draws fuel at once when none is held; otherwise once each fuelBurnTime seconds.
            if (elapsed >= fuelBurnTime || !obtainedFuel)
            {
                // Carries the overshoot, so with a burn time of 1, an elapsed of 1.02 keeps 0.02;
                // the clamp stops it going negative when no fuel was held.
                elapsed -= fuelBurnTime;
                if (elapsed < 0)
                    elapsed = 0;
                // Takes a whole fuel.Quantity batch only if the inventory holds at least that
                // much; partial amounts are left alone.
                if (Engine.GlobalInventory.PeekItem(fuel.Name).Quantity >= fuel.Quantity)
                {
                    Engine.GlobalInventory.TakeItem(fuel.Name, fuel.Quantity);
                    obtainedFuel = true;
                }
                else
                {
                    obtainedFuel = false;
                }
            }

            GenerationRate = obtainedFuel ? 1 : 0;

            return obtainedFuel;
        }
    }
}
