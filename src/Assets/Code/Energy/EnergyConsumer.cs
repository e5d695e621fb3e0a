/*
 * Draws energy from the storage network and turns it into a powered or unpowered state each
 * second. Start makes it a receive-only store of 10000 that starts empty and switches off its
 * energy-driven objects. It also registers the consumer in AllConsumers. The base class pulls
 * energy into it once a second and then calls ResetPerSecond. There, one second's InputEPS is
 * deducted if enough is stored, and ReceivingEnergyEvent reports the outcome. The handler toggles
 * the energy-driven objects and the no-power indicator.
 */
using System;
using System.Collections.Generic;
using Assets.Code.Library;
using Assets.Code.Utility;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Energy
{
    public class EnergyConsumer : EnergyStorage
    {
        /// <summary>
        /// Consumers are tracked here instead of in EnergyStorage.AllEnergyStorage, which the base
        /// Start skips for consumers, so they never act as providers.
        /// </summary>
        public static ObservableHashset<EnergyConsumer> AllConsumers = new ObservableHashset<EnergyConsumer>();

        [JsonIgnore]
        [SerializeField] private GameObject powerIndicator;
        [JsonIgnore]
        public List<GameObject> ActiveByEnergyObjects;

        public event Action<bool> ReceivingEnergyEvent;

        public bool IsPowered { get; private set; }

        protected override void Start()
        {
            base.Start();

            Flow = FlowMethod.Receive;
            // Overrides any serialized capacity, so every consumer holds up to 10000.
            totalStorageEnergy = 10000;
            StoredEnergy = 0;

            ReceivingEnergyEvent += EnergyConsumer_ReceivingEnergyEvent;

            // Throws if the list is null here, although the event handler allows a null list.
            ActiveByEnergyObjects.ForEach(o => {
                                              o.SetActive(false);
                                          });

            AllConsumers.Add(this);
        }

        private void EnergyConsumer_ReceivingEnergyEvent(bool enoughEnergyRecieved)
        {
            IsPowered = enoughEnergyRecieved;
            if (ActiveByEnergyObjects != null)
            {
                ActiveByEnergyObjects.ForEach(o => {
                    o.SetActive(enoughEnergyRecieved);
                                              });
            }

            // Only calls SetActive when the indicator's state must change; the indicator shows
            // while power is missing.
            if (powerIndicator != null && powerIndicator.activeSelf != !enoughEnergyRecieved)
            {
                powerIndicator.SetActive(!enoughEnergyRecieved);
            }
        }

        protected override void ResetPerSecond()
        {
            // For example, with InputEPS 5, storing 7 leaves 2 and reports powered; storing 3 is
            // left untouched and reports unpowered.
            var received = StoredEnergy >= InputEPS;
            if (received)
            {
                StoredEnergy -= InputEPS;

                if (StoredEnergy < 0)
                    StoredEnergy = 0;
            }

            OnReceivingEnergy(received);
            // Called after the deduction so the base class rolls this second's transfer counters
            // over.
            base.ResetPerSecond();
        }

        private void OnReceivingEnergy(bool energy)
        {
            if (ReceivingEnergyEvent != null)
                ReceivingEnergyEvent(energy);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            AllConsumers.Remove(this);
        }
    }
}
