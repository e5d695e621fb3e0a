/*
 * Debug overlay that shows an on-screen icon for each command in the work allocator, toggled with
 * F6. VisualizeWork listens to the allocator's add and remove events to create and destroy one
 * WorkIcon per command. Each frame it applies the current visibility and moves every icon to the
 * screen position of its command's target. Start sets the prefab and parent that all icons share,
 * before the handlers that create icons are attached.
 */
using Assets.Code.Commands;
using Assets.Code.Library;
using Assets.Code.Utility;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.Debugging
{
    public class VisualizeWork : MonoBehaviour
    {
        [SerializeField]
        private GameObject iconPrefab;

        private bool visible = false;

        /// <summary>
        /// One icon per command; adding the same command twice would throw.
        /// </summary>
        Dictionary<Command, WorkIcon> icons = new Dictionary<Command, WorkIcon>();

        void Start()
        {
            WorkIcon.prefab = iconPrefab;

            // Get the parent which the icons will be parented to
            WorkIcon.parent = Engine.Canvas.FindChild("DebugItems", true);


            // Only commands added after Start get icons.
            Engine.WorkAllocator.Commands.OnItemAdded += CommandAddedHandler;
            Engine.WorkAllocator.Commands.OnItemRemoved += CommandRemovedHandler;
        }

        private void CommandAddedHandler(Command command)
        {
            CreateIcon(command);
        }

        private void CreateIcon(Command command)
        {
            WorkIcon icon = new WorkIcon(command);
            icons.Add(command, icon);

            if (visible)
            {
                icon.Show();
            }
            else
            {
                icon.Hide();
            }
        }

        private void CommandRemovedHandler(Command command)
        {
            // Expects an icon made by the add handler; an unknown command throws on lookup.
            icons[command].Destroy();
            icons.Remove(command);
        }

        void Update()
        {
            // F6 flips visibility, which is reapplied to every icon each frame before it is
            // repositioned.
            if (Input.GetKeyDown(KeyCode.F6))
            {
                visible = !visible;
            }

            foreach (WorkIcon icon in icons.Values)
            {
                if (visible)
                {
                    icon.Show();
                }
                else
                {
                    icon.Hide();
                }

                icon.Update();
            }
        }
    }


    class WorkIcon
    {
        /// <summary>
        /// Shared by all icons and set by VisualizeWork.Start.
        /// </summary>
        internal static Transform parent;
        internal static GameObject prefab;

        Collider targetCollider;
        /// <summary>
        /// Chosen once at construction: the icon follows the collider's bounds centre if the target
        /// had a collider, otherwise its transform.
        /// </summary>
        bool useCollider;
        Command command;

        RectTransform rect;
        GameObject iconGO;

        internal WorkIcon(Command command)
        {
            this.command = command;

            // Instantiate!
            iconGO = GameObject.Instantiate(prefab);

            Image image = iconGO.FindChild("Image", true).GetComponent<Image>();
            // The sprite is loaded from Resources under the name of the action type.
            image.sprite = Resources.Load<Sprite>(command.Action.ActionType.ToString());

            // Parent
            iconGO.transform.SetParent(parent, false);

            // Cache stuff
            rect = iconGO.GetComponent<RectTransform>();

            // See if we can be smart about the positioning
            targetCollider = command.TargetObject.GetComponentInChildren<Collider>();


            Vector3 targetPos;
            if (targetCollider != null)
            {
                useCollider = true;
                targetPos = targetCollider.bounds.center;
            }
            else
            {
                targetPos = command.TargetObject.transform.position;
            }

            // Places the icon at the screen point of the target, offset by half a block.
            rect.position = Camera.main.WorldToScreenPoint(targetPos + HelperMethods.HalfVector3);
        }

        internal void Update()
        {
            // Skips hidden icons and destroyed targets, leaving the icon where it last was.
            if (iconGO == null || iconGO.activeSelf == false || command.TargetObject == null) return;

            Vector3 targetPos;
            if (useCollider)
            {
                targetPos = targetCollider.bounds.center;
            }
            else
            {
                targetPos = command.TargetObject.transform.position;
            }

            rect.position = Camera.main.WorldToScreenPoint(targetPos + HelperMethods.HalfVector3);
        }

        internal void Destroy()
        {
            GameObject.Destroy(iconGO);
        }

        internal void Show()
        {
            iconGO.SetActive(true);
        }

        internal void Hide()
        {
            iconGO.SetActive(false);
        }
    }
}
