/*
 * Pairs an action type with tooltip text for an action taken off an object's menu; Unity
 * serializes both through private fields exposed as read-only properties.
 */
using Assets.Code.Commands.Actions;
using System;
using UnityEngine;

namespace Assets.Code.Objects
{
    [Serializable]
    public class DisabledAction
    {
        public DisabledAction(string tooltip, ActionType actionType)
        {
            this.tooltip = tooltip;
            this.actionType = actionType;
        }

        [SerializeField]
        private ActionType actionType;

        public ActionType ActionType { get { return this.actionType; } }

        [SerializeField]
        private string tooltip;

        public string Tooltip { get { return tooltip; } }
    }
}
