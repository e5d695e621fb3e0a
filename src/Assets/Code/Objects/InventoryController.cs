/*
 * Keeps a collect action on the object's context menu while its Burden holds items. Each Burden
 * property change with items present calls CreateCollect, which adds a new CollectAction component
 * unless one is still running. When that action finishes, it is removed from the menu with a
 * message, destroyed, and the field is cleared so the next change can create another one.
 */
using Assets.Code.Commands.Actions;
using Assets.Code.Game;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Objects
{
    public class InventoryController : MonoBehaviour
    {
        [SerializeField]
        CollectAction collectAction;
        [SerializeField]
        ContextActions contextActions;
        [SerializeField]
        private Assets.Code.Attributes.Burden burden;

        [SerializeField, JsonIgnore]
        CollectionType collectionType;

        public CollectionType CollectionType { get { return collectionType; } }

        // Use this for initialization
        void Start()
        {
            // A collect action assigned in the Inspector is hooked up here as well, so its finish
            // is handled the same way as ones created later.
            burden.PropertyNotification.OnPropertyChanged += PropertyNotification_OnPropertyChanged;
            if (collectAction != null)
            {
                collectAction.ActionFinishedEvent += CollectAction_ActionFinishedEvent;
            }   
        }

        private void PropertyNotification_OnPropertyChanged(string pn)
        {
            if (burden.Items > 0)
            {
                CreateCollect();
            }            
        }

        internal void CreateCollect()
        {    
            if (collectAction != null)
            {
                // An unfinished action is left in place so repeated property changes do not stack
                // duplicates. A finished one is destroyed before it is replaced.
                if (!collectAction.Finished)
                {
                    return;
                }
                Destroy(collectAction);
            }
            collectAction = gameObject.AddComponent<CollectAction>();
            collectAction.ActionFinishedEvent += CollectAction_ActionFinishedEvent;
            contextActions.AddAction(collectAction);
        }

        void CollectAction_ActionFinishedEvent(Commands.Actions.BaseAction action)
        {
            // The removal message includes the collectionType value.
            contextActions.RemoveAction(collectAction, "There are no " + collectionType + " to collect!");
            Destroy(action);
            collectAction = null;
        }
       
    }
}
