/*
 * Models energy buffers that pull energy from one another once a second. AllEnergyStorage holds
 * every non-consumer and serves as the pool of possible providers. s_allStorage holds every
 * instance, and its add and remove events, like OnStorageMoved, mark each storage's cached
 * provider list as stale. Each second, a receiving storage that is not full rebuilds that list if
 * needed. It then pulls energy in 0.01 chunks from providers in list order until its need, the
 * smaller of InputEPS and its free space, is met. Afterwards ResetPerSecond moves the second's
 * received and sent totals into the last-second properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Library;
using Assets.Code.Utility;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Energy
{
    // EPS = Energy per second
    public enum FlowMethod
    {
        /// <summary>
        /// Receives energy and can also supply it.
        /// </summary>
        Both = 0,
        Receive = 1,
        Send = 2
    }

    public class EnergyStorage : MonoBehaviour
    {
        /// <summary>
        /// Consumers are left out, so they are never offered as providers and their range
        /// projectors are not toggled.
        /// </summary>
        public static ObservableHashset<EnergyStorage> AllEnergyStorage = new ObservableHashset<EnergyStorage>();
        /// <summary>
        /// Holds every storage including consumers; only used for its add and remove events.
        /// </summary>
        private static ObservableHashset<EnergyStorage> s_allStorage = new ObservableHashset<EnergyStorage>();
        /// <summary>
        /// Static, so one storage moving marks every subscribed storage's providers as stale.
        /// </summary>
        public static event Action<EnergyStorage> OnStorageMoved; 

        [JsonIgnore]
        [SerializeField] private EnergyMachineType energyMachineType;

        [JsonIgnore]
        [SerializeField] protected float totalStorageEnergy;
        [SerializeField] private float currentStorageEnergy;

        /// <summary>
        /// Running total for the current second; copied to energyReceivedLastSecond and reset by
        /// ResetPerSecond.
        /// </summary>
        [HideInInspector]
        [SerializeField] private float energyReceived;
        private float energyReceivedLastSecond;
        [HideInInspector]
        [SerializeField] private float energySent;
        private float energySentLastSecond;

        public float EnergyReceivedLastSecond { get { return energyReceivedLastSecond; } }
        public float EnergySentLastSecond { get { return energySentLastSecond; } }

        /// <summary>
        /// The most energy this storage tries to pull in one second.
        /// </summary>
        [SerializeField] private float inputEPS;
        public float InputEPS { get { return inputEPS; } }

        public float StoredEnergy
        {
            get { return currentStorageEnergy; }
            protected set { currentStorageEnergy = value; }
        }

        public float TotalCapacity
        {
            get { return totalStorageEnergy; }
        }

        [JsonIgnore]
        [SerializeField] private FlowMethod flow;
        /// <summary>
        /// Subclasses can set the flow but only this class reads it, including on other instances.
        /// </summary>
        protected FlowMethod Flow
        {
            private get { return flow; }
            set { flow = value; }
        }

        private float RemainingStorage { get { return totalStorageEnergy - StoredEnergy; } }
        public bool Full { get { return StoredEnergy >= totalStorageEnergy; } }

        /// <summary>
        /// Two storages connect when their distance is at most the sum of both ranges; with 16
        /// each, that is up to 32 units.
        /// </summary>
        [JsonIgnore]
        [SerializeField] private int energyRange = 16;
        [JsonIgnore]
        [SerializeField] private GameObject energyRangeProjector;

        /// <summary>
        /// Position snapshot refreshed only on the once-a-second check; distance tests use this,
        /// not the live transform.
        /// </summary>
        Coordinate lastLocation;
        [HideInInspector]
        [SerializeField] private float elapsed;

        /// <summary>
        /// Cached result of GetEnergyProviders, rebuilt only when refreshProviders is set.
        /// </summary>
        [HideInInspector]
        [SerializeField] private List<EnergyStorage> storages = new List<EnergyStorage>();
        /// <summary>
        /// Starts true so the first tick builds the provider list.
        /// </summary>
        private bool refreshProviders = true;

        public static void ToggleDisplayEnergyRange(bool enabled)
        {
            AllEnergyStorage.ForEach(p =>
            {
                if (p.energyRangeProjector != null)
                {
                    p.energyRangeProjector.SetActive(enabled);
                }
            });
        }

        protected virtual void Start()
        {
            lastLocation = transform.position.ToCoordinate();
            // Consumers stay out of the provider pool.
            if (!(this is EnergyConsumer)) AllEnergyStorage.Add(this);
            s_allStorage.Add(this);
            // Every instance subscribes to the shared set, so any storage added or removed
            // anywhere marks all lists stale.
            s_allStorage.OnItemAdded += StorageAddedHandler;
            s_allStorage.OnItemRemoved += StorageRemovedHandler;
            OnStorageMoved += StorageMovedHandler;
        }

        private void StorageMovedHandler(EnergyStorage e)
        {
            refreshProviders = true;
        }

        private void StorageRemovedHandler(EnergyStorage e)
        {
            refreshProviders = true;
        }

        private void StorageAddedHandler(EnergyStorage e)
        {
            refreshProviders = true;
        }

        /// <summary>
        /// Unsubscribes from static events so destroyed storages stop being invoked.
        /// </summary>
        protected virtual void OnDestroy()
        {
            s_allStorage.OnItemAdded -= StorageAddedHandler;
            s_allStorage.OnItemRemoved -= StorageRemovedHandler;
            OnStorageMoved -= StorageMovedHandler;
            AllEnergyStorage.Remove(this);
            s_allStorage.Remove(this);
        }

        /// <summary>
        /// Providers this storage pulled from during its last tick; another storage checks it to
        /// avoid pulling back from a storage that just fed on it.
        /// </summary>
        private readonly HashSet<EnergyStorage> receivedFrom = new HashSet<EnergyStorage>();

        private void Update()
        {
            elapsed += Time.deltaTime;

            if (elapsed >= 1)
            {
                // Keeps the remainder, so 1.03 becomes 0.03 and ticks stay one second apart on
                // average.
                elapsed--;

                if (transform.position.ToCoordinate() != lastLocation)
                {
                    lastLocation = transform.position.ToCoordinate();
                    if (OnStorageMoved != null)
                        OnStorageMoved(this);
                }

                if (Flow == FlowMethod.Receive || Flow == FlowMethod.Both)
                {
                    if (!Full)
                    {
                        if (refreshProviders)
                        {
                            // Materialises the lazy iterator once so the loop can index it.
                            storages = GetEnergyProviders().ToList();
                            refreshProviders = false;
                        }

                        receivedFrom.Clear();
                        if (storages.Count > 0)
                        {
                            // Energy moves in 0.01 chunks; a need of 2 met by one well-stocked
                            // provider takes 200 transfers.
                            const float mini = .01f;
                            var energyNeeded = InputEPS;
                            // Caps the pull at free space; AddEnergy still clamps if the last
                            // chunk overshoots.
                            if(energyNeeded > RemainingStorage)
                                energyNeeded = RemainingStorage;

                            int j = 0;
                            EnergyStorage e = storages[0];
                            while (energyNeeded > 0 && j < storages.Count)
                            {
                                float energyTransferred = 0;
                                // Skips a provider that pulled from this storage in its own latest
                                // tick, so two storages do not trade energy back and forth.
                                if ( e.receivedFrom.Contains(this) )
                                {
                                    j++;
                                    if(j < storages.Count)
                                        e = storages[j];
                                } 
                                else 
                                {
                                    // Here this storage is the receiver; the provider takes up to
                                    // 0.01 from itself and adds it here.
                                    energyTransferred = e.TransferEnergy (this, FlowMethod.Receive, mini);
                                    energyReceived += energyTransferred;
                                    energyNeeded -= energyTransferred;
                                    // A provider that gives nothing is empty or has the wrong
                                    // flow, so the loop moves to the next; otherwise it stays on
                                    // the same provider.
                                    if (energyTransferred == 0) {
                                        j++;
                                        if(j < storages.Count)
                                            e = storages[j];
                                    } else 
                                    {
                                        receivedFrom.Add (e);
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs every tick regardless of flow, so the last-second counters always cover
                // exactly one tick.
                ResetPerSecond();
            }
        }

        protected virtual void ResetPerSecond()
        {
            energyReceivedLastSecond = energyReceived;
            energyReceived = 0;

            energySentLastSecond = energySent;
            energySent = 0;
        }

        /// <summary>
        /// Keeps only storages that can send, match this storage's machine type rules, and lie
        /// within combined range; any type not listed leaves valid false.
        /// </summary>
        private IEnumerable<EnergyStorage> GetEnergyProviders()
        {
            foreach (var otherStorage in AllEnergyStorage)
            {
                if (otherStorage == this)
                    continue;

                if (otherStorage.Flow == FlowMethod.Both || otherStorage.Flow == FlowMethod.Send)
                {
                    var valid = false;

                    switch (energyMachineType)
                    {
                        case EnergyMachineType.Consumer:
                            valid = true;   // Consumers accept every infrastructure type machine.
                            break;
                        case EnergyMachineType.Storage:
                            valid = (otherStorage.energyMachineType == EnergyMachineType.Producer); // Storages accept producer type machines.
                            break;
                        case EnergyMachineType.Tower:
                            valid = true;  // Towers are relay stations who can distribute to everyone without limit.
                            break;
                    }

                    if (valid)
                    {
                        float distanceSqr = (otherStorage.lastLocation - lastLocation).LengthSquared();
                        // Compares squared distances to avoid a square root; ranges of 16 and 16
                        // allow up to 32² = 1024.
                        if (distanceSqr <= Mathf.Pow(otherStorage.energyRange + energyRange, 2))
                        {
                            yield return otherStorage;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For Receive, this storage supplies sesc; for Send, it takes from sesc. Any other flow
        /// combination moves nothing and returns 0.
        /// </summary>
        private float TransferEnergy(EnergyStorage sesc, FlowMethod flow, float energy)
        {
            if (flow == FlowMethod.Receive)
            {
                if (Flow == FlowMethod.Send || Flow == FlowMethod.Both)
                {
                    if (sesc.Flow == FlowMethod.Receive || sesc.Flow == FlowMethod.Both)
                    {
                        var e = TakeEnergy(energy);
                        // The amount returned is the amount taken, even if sesc clamped it at
                        // capacity.
                        var eleft = sesc.AddEnergy(e);
                        return eleft;
                    }
                }
            }

            if (flow == FlowMethod.Send)
            {
                if (Flow == FlowMethod.Receive || Flow == FlowMethod.Both)
                {
                    if (sesc.Flow == FlowMethod.Send || sesc.Flow == FlowMethod.Both)
                    {
                        var e = sesc.TakeEnergy(energy);
                        var eleft = AddEnergy(e);
                        return eleft;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Clamps at capacity but returns the full input, so any excess over capacity is lost, not
        /// refunded; for example, cap 100, stored 99.995, adding 0.01 stores 100 and returns 0.01.
        /// </summary>
        internal float AddEnergy(float e)
        {
            StoredEnergy += e;
            if (StoredEnergy > totalStorageEnergy)
            {
                StoredEnergy = totalStorageEnergy;
            }

            return e;
        }

        /// <summary>
        /// Gives the smaller of stored and requested, or 0 when nothing is stored; for example,
        /// stored 0.004 with 0.01 requested gives 0.004.
        /// </summary>
        private float TakeEnergy(float e)
        {
            float taken = 0;
            if (StoredEnergy > 0 && StoredEnergy < e)
            {
                taken = StoredEnergy;
            } 
            else if(StoredEnergy >= e)
            {
                taken = e;
            }

            StoredEnergy -= taken;
            energySent += taken;
            return taken;
        }
    }
}
