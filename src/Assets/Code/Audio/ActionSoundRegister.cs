/*
 * Builds a lookup from action name to its set of sound clips during Awake, using entries assigned
 * in the inspector; other components read ActionBanks to pick clips for a named action.
 */
using UnityEngine;
using System.Collections.Generic;


namespace Assets.Code.Audio
{
    public class ActionSoundRegister : MonoBehaviour
    {
        [SerializeField]
        private ActionSoundBank[] registeredActions;

        private Dictionary<string, ActionSoundBank> actionBanks = new Dictionary<string, ActionSoundBank>();


        public Dictionary<string, ActionSoundBank> ActionBanks
        {
            get
            {
                return actionBanks;
            }
        }



        void Awake()
        {

            foreach (var action in registeredActions)
            {

                // Dictionary.Add throws on a repeated or null action name.
                actionBanks.Add(action.actionOccuring, action);

            }

        }

    }

    [System.Serializable]
    public class ActionSoundBank
    {

        public string actionOccuring;
        public AudioClip[] clips;

    }
}
