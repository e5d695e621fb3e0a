/*
 * Runs a per-object crafting queue of ItemRequest entries held by the owner, while non-owners
 * forward every queue edit to the server by RPC and keep only a synced array of item names. Update
 * ticks the front item about once a second through ManageQueue when the object is powered or has
 * no EnergyConsumer, and cancels the front item when power is lost. A craft timer advances while
 * the front item is crafting. Every queue change goes through QueueModified, which pushes the name
 * snapshot to other peers and raises the update events on all of them. Machine begin, operating
 * and end action names are passed to an attached ActionsTaken component.
 */
using Assets.Code.Attributes;
using Assets.Code.Commands.Actions;
using System;
using System.Linq;
using UnityEngine;
using Assets.Code.Energy;
using Newtonsoft.Json;
using Assets.Code.Forge;
using BeardedManStudios.Network;
using Assets.Code.Library;

namespace Assets.Code.Objects
{
    /// <summary>
    /// Manages crafting behavior on a specific game object.
    /// </summary>
    class CraftingManager : SimpleNetworkedMonoBehavior
    {
        /// <summary>
        /// Raised with the front item's name, or an empty string when the queue is empty, and with
        /// a finished item's name when one completes.
        /// </summary>
        public event Action<string> OnQueueUpdated;
        /// <summary>
        /// Static, so it fires for every manager's queue change and carries no item.
        /// </summary>
        public static event Action OnQueuesUpdated;

        public string CustomCraftAction = string.Empty;

        #region Actions

        public string MachineBeginOperationAction;
        public string MachineOperatingAction;
        public string MachineEndOperationAction;
        public bool SendCraftCommand;
        public float OperationSeconds;
        /// <summary>
        /// True while the front item reports Crafting; only then does craftTimer advance.
        /// </summary>
        private bool crafting;

        private ActionsTaken actionsTaken;
        #endregion Actions

        [SerializeField]
        private ActionType operateAction = ActionType.Operate;

        [JsonIgnore]
        public ActionType OperateAction { get { return this.operateAction; } }

        /// <summary>
        /// Owner-side queue where index 0 is the item being crafted; the enqueue methods on
        /// non-owners forward to the server instead of filling it.
        /// </summary>
        [JsonProperty]
        private System.Collections.Generic.List<ItemRequest> craftingQueue = new System.Collections.Generic.List<ItemRequest>();

        /// <summary>
        /// Name snapshot of craftingQueue, rebuilt on the owner and replaced on other peers by
        /// SyncQueue; Queue and GetItemsQueuedCount read this rather than the list.
        /// </summary>
        [JsonProperty]
        private string[] queuedItems;

        public System.Collections.Generic.IEnumerable<string> Queue { get { return this.queuedItems ?? new string[0]; } }

        private void QueueModified()
        {
            this.queuedItems = this.craftingQueue.Select(i => i.ItemName).ToArray();

            // Other peers get the full snapshot, then the update event fires on all peers with the
            // front item's name.
            this.RPC("SyncQueue", NetworkReceivers.Others, this.queuedItems.ConvertToByteArray());

            this.RPC("RaiseQueueUpdated", NetworkReceivers.All, 
                this.CurrentItem == null ? string.Empty : this.CurrentItem.ItemName);
        }

        [BRPC]
        private void SyncQueue(byte[] data)
        {
            this.queuedItems = data.ConvertFromByteArray<string[]>();
        }

        private void Awake()
        {
            this.actionsTaken = this.GetComponent<ActionsTaken>();
            this.energyConsumer = this.GetComponent<EnergyConsumer>();
        }

        protected override void NetworkStart()
        {
            base.NetworkStart();

            // Non-owners start without a snapshot, so they ask the server for one and enable the
            // child collider.
            if (!this.IsOwner)
            {
                this.RPC("RequestData", NetworkReceivers.Server);

                this.GetComponentInChildren<Collider>().enabled = true;
            }
        }

        [BRPC]
        private void RequestData()
        {
            this.queuedItems = this.craftingQueue.Select(i => i.ItemName).ToArray();
            // Replies only to the peer that asked, not to everyone.
            this.AuthoritativeRPC("SyncQueue", OwningNetWorker, CurrentRPCSender, false, this.queuedItems.ConvertToByteArray());
        }

        /// <summary>
        /// Adds the action to the action manager queue if handled
        /// </summary>
        private void SendAction(string action)
        {
            if (this.actionsTaken != null)
            {
                // crafting actions are only client-local
                this.actionsTaken.AddAction(action, false);
            }
        }

        /// <summary>
        /// Handles queue for crafting item
        /// </summary>
        private void Update()
        {
            // if nothing is going on with the crafting manager, reset the action type
            if (this.craftingQueue.Count == 0)
            {
                // Runs every frame while the queue is empty, so the end action is sent repeatedly.
                this.SetEnd(); 
            }

            this.elapsed += Time.deltaTime;

            if (this.crafting)
            {
                this.craftTimer += Time.deltaTime;
            }

            // elapsed counts seconds, so queue work runs roughly once per second rather than every
            // frame.
            if (this.elapsed > 1)
            {
                this.elapsed = 0;

                if (this.energyConsumer == null || this.energyConsumer.IsPowered)
                {
                    this.ManageQueue();
                }
                else if (this.energyConsumer != null && !this.energyConsumer.IsPowered && this.CurrentItem != null && this.CurrentItem.Status == ItemStatus.Crafting)
                {
                    // Losing power stops an item mid-craft: its request is cancelled and the item
                    // is reset.
                    this.CurrentItem.CancelRequest();
                    this.CurrentItem.Reset();
                }
            }
        }

        [BRPC]
        public void ReorderItem(int fromIndex, int toIndex)
        {
            // On a non-owner the edit is forwarded to the server and nothing changes locally;
            // EnqueueItem and both DequeueItem overloads follow the same pattern.
            if (!this.IsOwner)
            {
                this.RPC("ReorderItem", NetworkReceivers.Server, fromIndex, toIndex);
                return;
            }

            // Out-of-range indices are ignored without any message.
            if (fromIndex < 0 || fromIndex >= this.craftingQueue.Count || toIndex < 0 || toIndex >= this.craftingQueue.Count)
            {
                return;
            }

            // Moving the front item stops crafting and resets its progress, since it may no longer
            // be current.
            if (fromIndex == 0)
            {
                this.crafting = false;
                this.craftTimer = 0;
                this.CurrentItem.Reset();
            }

            this.craftingQueue.Move(fromIndex, toIndex);
            this.QueueModified();
        }

        [BRPC]
        public void EnqueueItem(string objectName)
        {
            if (!this.IsOwner)
            {
                this.RPC("EnqueueItem", NetworkReceivers.Server, objectName);
                return;
            }

            var item = new ItemRequest(this, objectName);

            // Invalid requests are dropped without any message.
            if (item.Valid)
            {
                this.craftingQueue.Add(item);
                this.QueueModified();
            }
        }

        [BRPC]
        public void DequeueItem(string objectName)
        {
            if (!IsOwner)
            {
                this.RPC("DequeueItem", NetworkReceivers.Server, objectName);
                return;
            }
            
            // Matching items are ordered so the current item sorts first (false before true); with
            // a queue of Plank (current), Nail, Plank, dequeuing Plank removes the one in
            // progress.
            var item = System.Linq.Enumerable.FirstOrDefault(
                this.craftingQueue.Where(c => c.ItemName == objectName).OrderBy(c => c != this.CurrentItem));

            if (item != null)
            {
                // Removing the front item stops the craft timer, and the next item becomes current
                // on the following tick.
                if (this.CurrentItem == item)
                {
                    this.crafting = false;
                    this.craftTimer = 0;
                }

                item.CancelRequest();
                this.craftingQueue.Remove(item);
                this.QueueModified();
            }
        }

        [BRPC]
        public void DequeueItem(int index)
        {
            if (!this.IsOwner)
            {
                this.RPC("DequeueItem", NetworkReceivers.Server, index);
                return;
            }

            if (index < 0 || index >= this.craftingQueue.Count)
            {
                return;
            }

            // Index 0 is the current item, so its timer is stopped too.
            if (index == 0)
            {
                this.crafting = false;
                this.craftTimer = 0;
            }

            this.craftingQueue[index].CancelRequest();
            this.craftingQueue.RemoveAt(index);
            this.QueueModified();
        }

        private ItemRequest CurrentItem { get { return this.craftingQueue.Count > 0 ? this.craftingQueue[0] : null; } }

        [JsonProperty]
        private float craftTimer;

        public float CraftTimer { get { return this.craftTimer; } }

        private void ManageQueue()
        {
            if (this.craftingQueue.Count == 0)
            {
                return;
            }

            // ItemRequest.Update advances the front item, and only its resulting status is read
            // here.
            this.CurrentItem.Update();

            if (this.CurrentItem.Status == ItemStatus.Crafting)
            {
                this.crafting = true;
            }

            if (this.CurrentItem.Status == ItemStatus.Crafted)
            {
                this.craftTimer = 0;
                this.crafting = false;

                // The finished item's name is broadcast only if this instance has a local
                // subscriber; QueueModified then raises the event again with the new front item.
                if (this.OnQueueUpdated != null)
                {
                    this.RPC("RaiseQueueUpdated", NetworkReceivers.All, this.CurrentItem.ItemName);
                }

                this.craftingQueue.Remove(this.CurrentItem);
                this.QueueModified();

                // Setting elapsed above 1 makes the next Update process the following item at once
                // instead of waiting a second.
                this.elapsed = 10;

                if (this.craftingQueue.Count == 0)
                {
                    // Needs an ObjectDetails component for the friendly name.
                    ChatController.Instance.DisplayMessage(MessageImportance.Informational,
                        this.GetComponent<ObjectDetails>().FriendlyName + " work is now completed");
                }
            }
        }

        [BRPC]
        private void RaiseQueueUpdated(string itemName)
        {
            if (this.OnQueueUpdated != null)
            {
                this.OnQueueUpdated(itemName);
            }

            if (OnQueuesUpdated != null)
            {
                OnQueuesUpdated();
            }
        }

        private float elapsed;

        private EnergyConsumer energyConsumer;

        /// <summary>
        /// Gets how many of the game item name are queued.
        /// </summary>
        internal int GetItemsQueuedCount(string gameItemName)
        {
            // Reads the synced name snapshot, so the count works on owners and non-owners alike;
            // for example, the names Plank, Nail, Plank give 2 for Plank.
            if (this.queuedItems == null || this.queuedItems.Length == 0)
            {
                return 0;
            }

            return queuedItems.Count(i => i == gameItemName);
        }

        /// <summary>
        /// These three methods forward the configured machine action names through SendAction,
        /// which does nothing without an ActionsTaken component.
        /// </summary>
        internal void SetBegin()
        {
            this.SendAction(this.MachineBeginOperationAction);
        }

        internal void SetOperating()
        {
            this.SendAction(this.MachineOperatingAction);
        }

        internal void SetEnd()
        {
            this.SendAction(this.MachineEndOperationAction);
        }
    }
}
