/*
 * Keeps an object's list of available context-menu actions and a parallel list of disabled action
 * types with tooltips, and answers requests for them. Queries and work requests are routed by
 * object kind: plants go to PlantMasterController by position, static objects go to
 * StaticObjectManager by Identifier ID, and other objects are handled on the server. Clients reach
 * the server through RPCs whose replies come back as byte arrays. Results arrive through the
 * OnActionsRecieved and OnActionsQueued events, not return values, so callers subscribe before
 * calling GetActions or GetActionsQueued. Awake replaces null arrays with empty ones, which the
 * list-editing methods rely on.
 */
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Forge;
using Assets.Code.Library;
using Assets.Code.Persistence;
using Assets.Code.Plants;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using BeardedManStudios.Network;
using System;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Objects
{
    /// <summary>
    /// Handles context menu items and notifies other components when these items have been selected.
    /// </summary>
    public class ContextActions : SimpleNetworkedMonoBehavior
    {
        [SerializeField]
        private BaseAction[] actions;

        [SerializeField]
        private DisabledAction[] disabledActions;

        /// <summary>
        /// Returns the current array, but every edit replaces the field with a new array, so a
        /// reference taken earlier does not reflect later changes.
        /// </summary>
        public BaseAction[] Actions { get { return this.actions; } }

        public DisabledAction[] DisabledActions { get { return this.disabledActions; } }

        /// <summary>
        /// Adds an action.
        /// </summary>
        public void AddAction(BaseAction action)
        {
            // Adding a type first drops any disabled entry of that type, so it no longer shows as
            // disabled.
            if (this.disabledActions != null && this.disabledActions.Any(a => a.ActionType == action.ActionType))
            {
                this.disabledActions = this.disabledActions.Where(a => a.ActionType != action.ActionType).ToArray();
            }

            // Guarded here as well as in Awake, so adding works even if the field is still null.
            if (this.actions == null)
            {
                this.actions = new BaseAction[] { };
            }

            // Distinct keeps the same action component from being listed twice if it is added
            // again.
            this.actions = this.actions.Concat(new BaseAction[] { action }).Distinct().ToArray();
        }

        /// <summary>
        /// Takes this specific component off the list and records its type as disabled with the
        /// tooltip; unlike DisableAction, it appends the disabled entry without checking for an
        /// existing one.
        /// </summary>
        public void RemoveAction(BaseAction action, string tooltip)
        {
            this.actions = this.actions.Where(a => a != action).ToArray();
            this.disabledActions = this.disabledActions.Concat(new[] { new DisabledAction(tooltip, action.ActionType) }).ToArray();
        }

        public void DisableAction(ActionType actionType, string tooltip)
        { 
            // Removes every action of this type, not just one component.
            this.actions = this.actions.Where(a => a.ActionType != actionType).ToArray();

            // Only the first disable of a type is recorded, so a later call keeps the original
            // tooltip.
            if (this.disabledActions.All(d => d.ActionType != actionType))
            {
                this.disabledActions = this.disabledActions.Concat(new[] { new DisabledAction(tooltip, actionType) }).ToArray();
            }
        }

        public void EnableAction(ActionType actionType)
        {
            foreach (var disabledAction in this.disabledActions)
            {
                if (disabledAction.ActionType == actionType)
                {
                    // The action is taken back from this GameObject's components, so First throws
                    // if no BaseAction of this type is attached; only the first matching component
                    // is re-added.
                    this.actions = this.actions.Concat(new[] { this.GetComponents<BaseAction>().First(a => a.ActionType == actionType) }).ToArray();
                    this.disabledActions = this.disabledActions.Where(d => d.ActionType != actionType).ToArray();
                    break;
                }
            }
        }

        /// <summary>
        /// Replaces null serialized arrays with empty ones so the LINQ calls in the other methods
        /// never get null sources.
        /// </summary>
        private void Awake()
        {
            if (this.actions == null)
            {
                this.actions = new BaseAction[] { };
            }

            if (this.disabledActions == null)
            {
                this.disabledActions = new DisabledAction[] { };
            }
        }

        /// <summary>
        /// Set once in Start and used to route every query and work request; later edits to the
        /// lists do not change them.
        /// </summary>
        private bool isPlant;
        private bool isStatic;

        private void Start()
        {
            // An object counts as a plant when it has a Harvest or Chop action, enabled or
            // disabled; for example, an object whose only Chop entry is disabled still routes to
            // PlantMasterController.
            this.isPlant = this.actions.Any(a => a.ActionType == ActionType.Harvest || a.ActionType == ActionType.Chop) || 
                           this.disabledActions.Any(a => a.ActionType == ActionType.Harvest || a.ActionType == ActionType.Chop);

            var details = this.GetComponent<ObjectDetails>();

            // Without ObjectDetails the object is treated as non-static.
            if (details != null)
            {
                this.isStatic = details.IsStatic;
            }
        }

        /// <summary>
        /// Raised with the available action types first and the disabled types second, whichever
        /// route produced them.
        /// </summary>
        public event Action<ActionType[], ActionType[]> OnActionsRecieved;

        /// <summary>
        /// Gets the actions for this object.
        /// </summary>
        public void GetActions()
        {
            // Plant is checked before static, so an object that is both is routed as a plant.
            if (this.isPlant)
            {
                PlantMasterController.Instance.GetActions(this.transform.position);
            }
            else if (this.isStatic)
            {
                StaticObjectManager.Instance.GetActions(this.GetComponent<Identifier>().ID);
            }
            else if (BeardedManStudios.Network.Networking.PrimarySocket.IsServer)
            {
                if (this.OnActionsRecieved != null)
                {
                    // On the server the local lists are reported directly, with no network round
                    // trip.
                    this.OnActionsRecieved(this.actions.Select(a => a.ActionType).ToArray(), this.disabledActions.Select(a => a.ActionType).ToArray());
                }
            }
            else
            {
                this.RPC("SendActions", NetworkReceivers.Server);
            }
        }

        [BRPC]
        private void SendActions()
        {
            // Action type arrays are serialized to bytes for transport, and the reply is addressed
            // only to the client that made the RPC.
            this.AuthoritativeRPC("RecieveActions", this.OwningNetWorker, this.CurrentRPCSender, false, this.actions.Select(a => a.ActionType).ToArray().ConvertToByteArray(), this.disabledActions.Select(a => a.ActionType).ToArray().ConvertToByteArray());
        }

        [BRPC]
        private void RecieveActions(byte[] availableData, byte[] disabledData)
        {
            if (this.OnActionsRecieved != null)
            {
                this.OnActionsRecieved(availableData.ConvertFromByteArray<ActionType[]>(), disabledData.ConvertFromByteArray<ActionType[]>());
            }
        }

        /// <summary>
        /// Public entry that lets other code deliver action type lists into the same
        /// OnActionsRecieved event.
        /// </summary>
        public void ReceiveActions(ActionType[] available, ActionType[] disabled)
        {
            if (this.OnActionsRecieved != null)
            {
                this.OnActionsRecieved(available, disabled);
            }
        }

        public event Action<ActionType[]> OnActionsQueued;

        /// <summary>
        /// Gets the currently queued actions for this object.
        /// </summary>
        public void GetActionsQueued()
        {
            if (this.isPlant)
            {
                PlantMasterController.Instance.GetActionsQueued(transform.position);
            }
            else if (this.isStatic)
            {
                StaticObjectManager.Instance.GetActionsQueued(this.GetComponent<Identifier>().ID);
            }
            else if (BeardedManStudios.Network.Networking.PrimarySocket.IsServer)
            {
                if (this.OnActionsQueued != null)
                {
                    // Queued means a WorkAllocator command whose action is one of this object's
                    // components; types are de-duplicated, so two queued Chop commands report one
                    // Chop.
                    this.OnActionsQueued(Engine.WorkAllocator.Commands.Where(c => this.actions.Contains(c.Action)).Select(c => c.Action.ActionType).Distinct().ToArray());
                }
            }
            else
            {
                this.RPC("SendQueued", NetworkReceivers.Server);
            }
        }

        [BRPC]
        private void SendQueued()
        {
            // Same query as the server branch of GetActionsQueued, answered back to the requesting
            // client only.
            var data = Engine.WorkAllocator.Commands.Where(c => this.actions.Contains(c.Action)).Select(c => c.Action.ActionType).Distinct().ToArray();
            this.AuthoritativeRPC("RecieveQueued", OwningNetWorker, CurrentRPCSender, false, data.ConvertToByteArray());
        }

        [BRPC]
        public void RecieveQueued(byte[] data)
        {
            if (this.OnActionsQueued != null)
            {
                this.OnActionsQueued(data.ConvertFromByteArray<ActionType[]>());
            }
        }

        /// <summary>
        /// Unlike GetActions there is no direct server branch; non-plant, non-static work always
        /// goes through the RequestServerAddWork RPC.
        /// </summary>
        public void AddWork(ActionType actionType)
        {
            if (this.isPlant)
            {
                PlantMasterController.Instance.AddWork((int)actionType, transform.position);
            }
            else if (this.isStatic)
            {
                StaticObjectManager.Instance.AddWork((int)actionType, this.GetComponent<Identifier>().ID);
            }
            else
            {
                // The enum is sent as an int and cast back on the receiving side.
                this.RPC("RequestServerAddWork", NetworkReceivers.Server, (int)actionType);
            }
        }

        [BRPC]
        private void RequestServerAddWork(int at)
        {
            var actionType = (ActionType)at;

            foreach (var action in this.actions)
            {
                // RemoveObject skips the work queue and removes the object directly through
                // RemoveObjectAction.DoRemove.
                if (actionType == ActionType.RemoveObject && action.ActionType == actionType)
                {
                    // remove object requires special sauce
                    RemoveObjectAction.DoRemove(this.gameObject);
                }
                else if (action.ActionType == actionType && Engine.WorkAllocator.Commands.All(c => c.Action != action))
                {
                    // A command is added only when no existing command uses this action component,
                    // so repeated requests do not queue duplicates; each matching component gets
                    // its own command.
                    var command = new Command(action, this.gameObject);

                    Engine.WorkAllocator.AddCommand(command);
                    // Subscribed per added command so the action component is destroyed once its
                    // work finishes.
                    action.ActionFinishedEvent += this.OnActionFinished;
                }
            }
        }

        public void RemoveWork(ActionType actionType)
        {
            if (this.isPlant)
            {
                PlantMasterController.Instance.RemoveWork((int)actionType, transform.position);
            }
            else if (this.isStatic)
            {
                StaticObjectManager.Instance.RemoveWork((int)actionType, this.GetComponent<Identifier>().ID);
            }
            else
            {
                this.RPC("RequestServerRemoveWork", NetworkReceivers.Server, (int)actionType);
            }
        }

        [BRPC]
        private void RequestServerRemoveWork(int at)
        {
            var actionType = (ActionType)at;

            foreach (var action in this.actions)
            {
                if (action.ActionType == actionType)
                {
                    // Only the first command using this component is removed per request.
                    var command = Engine.WorkAllocator.Commands.FirstOrDefault(c => c.Action == action);

                    if (command != null)
                    {
                        // The second argument is true only for Herd and KillAnimal commands.
                        Engine.WorkAllocator.RemoveCommand(command, command.Action.ActionType == ActionType.Herd || command.Action.ActionType == ActionType.KillAnimal, true);
                    }
                }
            }
        }

        /// <summary>
        /// Destroys the finished action component itself, not the GameObject.
        /// </summary>
        private void OnActionFinished(BaseAction action)
        {
            Destroy(action);
        }
    }
}
