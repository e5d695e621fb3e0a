/*
 * Unity component whose inspector-set fields give a tool's identifier, read from its assigned
 * Block, and the Skill entries it requires.
 */
using Assets.Code.Commands.Skills;
using UnityEngine;

namespace Assets.Code.Commands.Tools
{
    class Tool : MonoBehaviour
    {
        [SerializeField]
        public string toolName;
        [SerializeField]
        Block itemID;

        [SerializeField]
        Skill[] skillRequirements;

        public ushort ToolID
        {
            get { return itemID.ID; }
        }

        public Skill[] SkillRequirements
        {
            get
            {
                // Returns the stored array itself, so changing its elements changes this tool's
                // requirements.
                return skillRequirements;
            }
        }
    }
}
