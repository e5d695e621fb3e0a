/*
 * Builds the context-menu buttons for one action type across a group of selected objects. It asks
 * each object's ContextActions which actions are already queued, counts the replies and, once
 * every object has answered, spawns an add button, a "Cancel" button or both. Clicking a button
 * sends AddWork or RemoveWork for that action to every object and then raises OnClick. Destroy
 * removes all the buttons it spawned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Objects;
using Assets.Code.UI.Crafting;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.UI;
using Assets.Code.Game;

namespace Assets.Code.UI.ContextMenu
{
    class ContextButton
    {
        private ActionType actionType;
        /// <summary>
        /// Only objects carrying ContextActions, so the expected reply count matches the number of
        /// handlers subscribed.
        /// </summary>
        private GameObject[] affectedObjects;

        private GameObject buttonPrefab;
        private Transform parent;

        /// <summary>
        /// Every spawned button is kept here so that Destroy can remove them all.
        /// </summary>
        private List<GameObject> buttons = new List<GameObject>();

        /// <summary>
        /// Raised after a click has been forwarded to all the objects.
        /// </summary>
        internal event Action<ContextButton> OnClick;

        #region UPDATED SERVER AUTHORITATIVE STUFF

        /// <summary>
        /// normalButton: some object lacks the action in its queue. cancelButton: some object
        /// already has it. Both can be true at once.
        /// </summary>
        private bool normalButton;
        private bool cancelButton;

        public ContextButton(ActionType actionType, GameObject buttonPrefab, GameObject[] affectedObjects, Transform parent)
        {
            this.actionType = actionType;
            // Objects without ContextActions are dropped here, before any reply counting starts.
            this.affectedObjects = affectedObjects.Where(a => a.GetComponent<ContextActions>() != null).ToArray();

            this.buttonPrefab = buttonPrefab;
            this.parent = parent;

            this.CreateServerButton();
        }

        private void CreateServerButton()
        {
            this.normalButton = false;
            this.cancelButton = false;

            // Shared by every reply handler through the closure, so it counts replies across all
            // objects.
            int count = 0;
            foreach (GameObject gameObject in this.affectedObjects)
            {
                ContextActions context = gameObject.GetComponent<ContextActions>();

                // Subscription comes before the request, so a reply raised during GetActionsQueued
                // is still counted.
                context.OnActionsQueued += queuedActions =>
                {
                    // Count out replies
                    count++;

                    // Determine what buttons we need to create
                    if (queuedActions.Any(q => q == this.actionType))
                    {
                        // For example, with three objects where two already queue the action, both
                        // flags end up true and both buttons are created.
                        this.cancelButton = true;
                    }
                    else
                    {
                        this.normalButton = true;
                    }

                    // when we have all our replies, create the buttons.
                    this.CreateButtons(count);
                };

                // Ask if this action exists
                context.GetActionsQueued();
            }
        }

        /// <summary>
        /// Spawns the buttons once the number of replies equals the number of objects. With no
        /// objects there are no replies, so nothing is ever spawned.
        /// </summary>
        private void CreateButtons(int count)
        {
            // Wait until all replies are in to make a final decision
            if (count != this.affectedObjects.Length) return; 

            if (this.normalButton)
            {
                this.SpawnButton();
            }
            if (this.cancelButton)
            {
                this.SpawnButton(true);
            }
        }

        private void SpawnButton(bool cancelVersion = false)
        {
            GameObject button = (GameObject)UnityEngine.Object.Instantiate(this.buttonPrefab);
            button.transform.SetParent(this.parent);
            button.GetComponent<TooltipTrigger>().ToolTipText = string.Empty;
            button.GetComponentInChildren<Text>().text = (cancelVersion ? "Cancel " : string.Empty) + actionType.GetFriendlyName();

            // The accent child is hidden when the prefab has one.
            Transform accent = button.transform.FindChild("Accent");
            if (accent != null) accent.gameObject.SetActive(false);

            Button buttonComp = button.GetComponentInChildren<Button>();
            // Listeners carried over from the prefab are cleared, so the button triggers only the
            // handler added below.
            buttonComp.onClick.RemoveAllListeners();
            buttonComp.interactable = true;
            if (cancelVersion)
            {
                // Call our local method, as well as sending the server request.
                buttonComp.onClick.AddListener(this.OnClickServerCancel);
            }
            else
            {
                buttonComp.onClick.AddListener(this.OnClickServerAdd);
            }

            this.buttons.Add(button);
        }

        /// <summary>
        /// Asks every remaining object to queue the action. Objects destroyed since then are
        /// skipped, as are objects that no longer carry ContextActions.
        /// </summary>
        private void OnClickServerAdd()
        {
            foreach (GameObject gameObject in this.affectedObjects)
            {                
                if (gameObject != null)
                {                    
                    ContextActions context = gameObject.GetComponent<ContextActions>();
                    if (context != null)
                    {
                        context.AddWork(this.actionType);
                    }
                }
            }

            if (this.OnClick != null) this.OnClick(this);
        }

        /// <summary>
        /// Asks every remaining object to remove the action from its queue, with the same skipping
        /// as the add handler.
        /// </summary>
        private void OnClickServerCancel()
        {
            foreach (GameObject gameObject in this.affectedObjects)
            {
                if (gameObject != null)
                {
                    ContextActions context = gameObject.GetComponent<ContextActions>();
                    if (context != null)
                    {
                        context.RemoveWork(this.actionType);
                    }
                }
            }

            if (this.OnClick != null) this.OnClick(this);
        }

        #endregion

        #region OLD CLIENT-HAS-AUTHORITY STUFF

        private void CreateButton()
        {
            bool normal = false;
            bool cancel = false;

            foreach (GameObject o in this.affectedObjects)
            {
                var action = o.GetComponents<BaseAction>().FirstOrDefault(a => a.ActionType == actionType);
                if (action == null) continue;

                bool exists = Engine.WorkAllocator.Commands.Any(c => c.Action == action);

                // We need to create two buttons if one of the objects has the action, and another doesn't
                if ((!normal && !exists) || (!cancel && exists))
                {
                    // Record that we've seen this state on an object
                    if (exists)
                    {
                        cancel = true;
                    }
                    else
                    {
                        normal = true;
                    }

                    GameObject button = (GameObject)UnityEngine.Object.Instantiate(this.buttonPrefab);
                    button.transform.SetParent(this.parent);
                    button.GetComponent<TooltipTrigger>().ToolTipText = string.Empty;
                    button.GetComponentInChildren<Text>().text = (exists ? "Cancel " : string.Empty) + actionType.GetFriendlyName();

                    Transform accent = button.transform.FindChild("Accent");
                    if (accent != null) accent.gameObject.SetActive(false);

                    Button buttonComp = button.GetComponentInChildren<Button>();
                    buttonComp.onClick.RemoveAllListeners();
                    buttonComp.interactable = true;

                    if (exists)
                    {
                        buttonComp.onClick.AddListener(this.OnClickCancel);
                    }
                    else
                    {
                        buttonComp.onClick.AddListener(this.OnClickAdd);
                    }

                    this.buttons.Add(button);
                }

                // If we've seen both create and cancel, we can break here
                if (normal && cancel) break;
            }
        }

        private void OnClickAdd()
        {
            foreach (GameObject o in this.affectedObjects)
            {
                var action = o.GetComponents<BaseAction>().FirstOrDefault(a => a.ActionType == actionType);
                if (action == null) continue;

                // Check nothing exists
                if (this.GetWork(action) == null)
                {
                    Command c = new Command(action, o);
                    Engine.WorkAllocator.AddCommand(c);

                    action.ActionFinishedEvent += this.OnActionFinished;
                }
            }

            if (this.OnClick != null) this.OnClick(this);
        }

        private void OnClickCancel()
        {
            foreach (GameObject o in this.affectedObjects)
            {
                var action = o.GetComponents<BaseAction>().SingleOrDefault(a => a.ActionType == actionType);
                if (action == null) continue;

                Command c = this.GetWork(action);
                if (c != null)
                {
                    Engine.WorkAllocator.RemoveCommand(c, false, true);
                }
            }

            if (this.OnClick != null) this.OnClick(this);
        }

        #endregion

        private Command GetWork(BaseAction action)
        {
            return Engine.WorkAllocator.Commands.FirstOrDefault(c => c.Action == action);
        }

        private void OnActionFinished(BaseAction action)
        {
            UnityEngine.Object.Destroy(action);
        }

        /// <summary>
        /// Removes every button this instance spawned.
        /// </summary>
        public void Destroy()
        {
            this.buttons.ForEach(UnityEngine.Object.Destroy);
        }
    }
}
