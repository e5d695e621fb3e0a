/*
 * Adds a taskbar icon for one block, found by its number or by its name, with the GameObject's
 * name used when no name is given. Create resolves the block ID and stores it in the block field.
 * It then returns early if an IconBehaviour under the "TaskBar" object already holds an equal
 * block. Otherwise it creates the prefab under TaskBar and builds its IconBehaviour from the block
 * definition.
 */
using System;
using System.Linq;
using Assets.Code.UI;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI
{

    class TaskBarIconCreator : MonoBehaviour
    {
        [SerializeField]
        GameObject taskBarIconPrefab;

        [SerializeField] protected GameObject childPrefab;

        [SerializeField] private AudioClip errorClip;

        [SerializeField] private Text quantityText;

        [SerializeField] private Block block;
        

        public void CreateIcon()
        {
            Create(string.Empty);
        }

        public void CreateIcon(string itemName)
        {
            Create(itemName);
        }

        protected virtual void Create(string itemName = "")
        {
            if (string.IsNullOrEmpty(itemName))
            {
                itemName = gameObject.name;
            }

            ushort itemUshort;

            // A number such as "12" is used directly as the ID, and any other text is looked up by
            // name.
            if (!ushort.TryParse(itemName, out itemUshort))
            {
                itemUshort = Engine.BlockManager.GetDefinition(itemName, false).BlockID;
            }

            block = new Block(itemUshort);
            

            var children = GameObject.Find("TaskBar").transform.GetComponentsInChildren<IconBehaviour>();
            // This check stops the same block from getting a second icon.
            if (children.Any(n => n.block == block))
            {
                return;
            }

            var bd = Engine.BlockManager[itemUshort];
            var icon = Instantiate(taskBarIconPrefab);
            icon.transform.SetParent(GameObject.Find("TaskBar").transform);
            icon.transform.localScale = Vector3.one;
            // After the icon is parented, local z is reset to 0 so it sits flat on the taskbar.
            icon.transform.localPosition = new Vector3(icon.transform.localPosition.x, icon.transform.localPosition.y, 0);
            // The GUID suffix keeps each icon's name distinct even when two icons share a friendly
            // name.
            icon.name = bd.FriendlyName + " " + Guid.NewGuid();

            var iconBehaviour = icon.AddComponent<IconBehaviour>();
            iconBehaviour.CreateFromBlockDefinition(bd);
            
            // This runs after the definition has been applied to the icon.
            iconBehaviour.SetupIcon();
        }
    }
}
