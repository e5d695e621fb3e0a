/*
 * Shows networked speech bubbles over a unit. Say picks a line from the SpeechDatabase, can swap
 * in one tag, and hands it to EnqueueSpeech, which stores the line, enables the component, and on
 * the owner sends it to the other clients by RPC. Update then waits speechDelaySeconds, spawns a
 * bubble that faces the current camera and follows camera changes, and after
 * speechDisplayTimeSeconds destroys the bubble and disables itself. A dead unit ignores new speech
 * and stops updating.
 */
using System;
using Assets.Code.Attributes;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.Speech
{
    public class SpeechManager : BeardedManStudios.Network.SimpleNetworkedMonoBehavior
    {
        [Header("Configuration")] [SerializeField] private GameObject speechBubblePrefab;

        private const float speechDelaySeconds = 2.0f;
        private const float speechDisplayTimeSeconds = 5.0f;

        private string nextSpeech;
        private float elapsed;

        private SpeechState state;
        private Health health;

        private void Start()
        {
            // Stays disabled until speech is queued, so Update does no work while the unit is
            // idle.
            enabled = false;
            health = GetComponent<Health>();
        }

        private GameObject currentCam;
        private GameObject currentSpeechBubble;

        private void Update()
        {
            // Checked first, so a unit that dies mid-cycle stops updating, and EnqueueSpeech will
            // not enable it again.
            if (health.Status == HealthState.Dead)
            {
                enabled = false;
                return;
            }
            switch (state)
            {
                case SpeechState.None:
                    // For example, with a 2 second delay and 0.5 second frames, the bubble appears
                    // on the fourth frame.
                    elapsed += Time.deltaTime;
                    if (elapsed >= speechDelaySeconds)
                    {
                        elapsed = 0.0f;
                        state = SpeechState.Displaying;
                        DisplaySpeech();
                    }
                    break;
                case SpeechState.Displaying:

                    // Retargets the bubble's LookAtController whenever Controls reports a
                    // different camera.
                    if (currentCam != Controls.Instance.CurrentCamera.gameObject)
                    {
                        currentCam = Controls.Instance.CurrentCamera.gameObject;
                        currentSpeechBubble.GetComponentInChildren<LookAtController>().target = currentCam;
                    }

                    elapsed += Time.deltaTime;
                    if (elapsed >= speechDisplayTimeSeconds)
                    {
                        state = SpeechState.None;
                        CloseCurrent();
                        elapsed = 0.0f;
                        // Ends the cycle with elapsed and state reset, so the next EnqueueSpeech
                        // or DebugSay starts again from the delay.
                        enabled = false;
                    }
                    break;
            }
        }

        private void CloseCurrent()
        {
            // Skips a bubble that is already destroyed or inactive.
            if (currentSpeechBubble == null || !currentSpeechBubble.activeSelf)
            {
                return;
            }

            Destroy(currentSpeechBubble);
        }

        private void DisplaySpeech()
        {
            currentSpeechBubble = (GameObject) Instantiate(speechBubblePrefab, Vector3.zero, Quaternion.identity);
            // Parented without keeping its world position and placed at zero, so the bubble sits
            // at this object's origin.
            currentSpeechBubble.transform.SetParent(transform, false);
            currentSpeechBubble.transform.localPosition = Vector3.zero;

            currentSpeechBubble.GetComponentInChildren<Text>().text = nextSpeech;

            currentCam = Controls.Instance.CurrentCamera.gameObject;
            currentSpeechBubble.GetComponentInChildren<LookAtController>().target = currentCam;
        }

        [BRPC]
        private void EnqueueSpeech(string text)
        {
            if (health.Status == HealthState.Dead)
            {
                return;
            }
            // Only the latest text is kept, so a call made before the bubble spawns replaces the
            // pending line.
            nextSpeech = text;
            enabled = true;

            // Only the owner relays the line, so receivers that run this same method do not send
            // it back out.
            if (IsOwner)
            {
                RPC("EnqueueSpeech", BeardedManStudios.Network.NetworkReceivers.Others, text);
            }
        }

        public void Say(string category)
        {
            var speech = Engine.SpeechDatabase.GetSpeech(category);
            // A line with both angle brackets holds a tag placeholder and must go through the
            // SpeechTag overload.
            if (speech.Contains("<") && speech.Contains(">"))
            {
                throw new InvalidOperationException("Speech requires SpeechTag\n" + speech);
            }
            EnqueueSpeech(speech);
        }

        public void Say(string category, SpeechTag speechTag)
        {
            var speech = Engine.SpeechDatabase.GetSpeech(category);
            // Replaces every occurrence of the placeholder. For example, tag "name" with value
            // "the miner" turns "Hi <name>" into "Hi the miner".
            var tagReplaced = speech.Replace(string.Format("<{0}>", speechTag.Tag), speechTag.Value);
            EnqueueSpeech(tagReplaced);
        }

        public void DebugSay(string text)
        {
            // Local only, with no RPC and no check for death.
            nextSpeech = text;
            enabled = true;
        }
    }

    /// <summary>
    /// Pairs a placeholder name with the text that replaces it in a speech line.
    /// </summary>
    public class SpeechTag
    {
        private string tag;
        private string value;

        public SpeechTag(string tag, string value)
        {
            this.tag = tag;
            this.value = value;
        }

        public string Tag
        {
            get { return tag; }
        }

        public string Value
        {
            get { return value; }
        }
    }
}
