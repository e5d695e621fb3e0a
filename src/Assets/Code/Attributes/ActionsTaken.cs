/*
 * Tracks a character's current action as a string and drives its Animator from it. AddAction
 * records the new action, raises ActionTakenEvent, sends the action to other peers when this
 * instance owns the object, and plays or crossfades the clip whose name matches. Awake must run
 * first, because it builds the name-to-hash table from AnimationClips and caches the steering
 * component and the Kin/Animal flags. The last applied hash, play mode and speed are kept so that
 * a second Animator registered through MirrorAnimation can replay the same state. A "Die" action
 * disables the component, and any later action is then ignored.
 */
using System;
using System.Collections.Generic;
using Assets.Code.Pathfinding;
using Newtonsoft.Json;
using UnityEngine;


namespace Assets.Code.Attributes
{
    public class ActionsTaken : BeardedManStudios.Network.SimpleNetworkedMonoBehavior
    {
        [SerializeField]
        private string currentAction;

        public string CurrentAction
        {
            get { return currentAction; }
            private set
            {
                currentAction = value;
            }
        }

        #region Animation

        [JsonIgnore]
        public Animator animator;
        public string animNamePrefix = "";

        [JsonIgnore]
        public AnimationClip[] AnimationClips;

        private CharacterSteering steering;

        private bool isKin;
        private bool isAnimal;
        [SerializeField]
        private string last;


        [SerializeField]
        private float timeSinceLastAction;
        /// <summary>
        /// Keys are clip names, and AddAction looks up animNamePrefix plus the action. For example,
        /// prefix "Cow" with action "Walking" looks for a clip named "CowWalking".
        /// </summary>
        private Dictionary<string, int> hashLookup = new Dictionary<string, int>();
        #endregion

        public event Action<string> ActionTakenEvent;

        /// <summary>
        /// Snapshot of the last applied animation, read by SetMirrorAnimation so a mirror Animator
        /// can repeat it.
        /// </summary>
        int currentHash;
        bool currentStop;
        bool currentCrossfade;
        float currentSpeed;

        private void Awake()
        {
            steering = GetComponent<CharacterSteering>();
            isKin = GetComponent<KinInfo>() != null;
            isAnimal = GetComponent<AnimalInfo>() != null;

            if (animator == null)
            {
                animator = GetComponent<Animator>();
                
            }

            // AnimationClips must be assigned; two clips with the same name make Dictionary.Add
            // throw here.
            foreach (var animClip in AnimationClips)
            {
                hashLookup.Add(animClip.name, Animator.StringToHash(animClip.name));
            }            
        }

        public void AddAction(string newAction, bool force = false)
        {
            if (newAction == string.Empty)
            {
                return;
            }

            // Once "Die" has disabled the component, actions are dropped here, including those
            // that arrive through the SendAction RPC.
            if(!enabled && currentAction == "Die")
            {
                return;
            }
            // The event fires for every non-empty action, even one that repeats the current
            // action.
            OnActionTaken(newAction);
            // A change from "Bored" to "Idle" counts as no change, so the bored clip keeps
            // playing; force skips both checks.
            if ((CurrentAction != newAction && !(CurrentAction == "Bored" && newAction == "Idle")) || force)
            {
                if (IsOwner)
                {                  
                    // Receivers handle this in SyncActionTaken, which only sets the field and
                    // raises the event and does not play any animation.
                    RPC("SyncActionTaken", BeardedManStudios.Network.NetworkReceivers.Others, newAction);                 
                }

                timeSinceLastAction = 0;
                CurrentAction = newAction;

                int hash;
                // When no clip matches, the action is still recorded, but the animator, the
                // snapshot and last are left unchanged.
                if (animator != null && hashLookup.TryGetValue(animNamePrefix + CurrentAction, out hash))
                {
                    if (last == "Bored4" || last == "Awake" || last == "EatGround")//no crossfade out of our bored animation
                    {
                        // The state machine is stopped and advanced one second, and then the new
                        // state starts from time 0 with no blend.
                        animator.StopPlayback();
                        animator.Update(1f);
                        animator.Play(hash, 0, 0f);
                        currentHash = hash;
                        currentStop = true;
                    }
                    else
                    {
                        currentCrossfade = true;
                        currentStop = false;
                        currentHash = hash;
                        animator.CrossFade(hash, 0.1f, 0, 0);
                    }

                    if (isKin || isAnimal)
                    {
                        // Walking speed is a ratio of the base speed. For example, MovingSpeed 0.5
                        // and OriginalSpeed 4 give 2, clamped to 0..4, and 2/4 = 0.5. Every other
                        // action uses 1. A Walking action needs a CharacterSteering on the object.
                        float speed = (CurrentAction == "Walking") ? Mathf.Clamp(steering.MovingSpeed * 4.0f, 0.0f, steering.OriginalSpeed) / steering.OriginalSpeed : 1.0f;
                        animator.SetFloat("Speed", speed);
                        currentSpeed = speed;
                    }

                    SetMirrorAnimation();

                    // Stores the full prefixed clip name, which is what the no-crossfade check
                    // above compares against.
                    last = animNamePrefix + CurrentAction;

                }
            }
            // Runs even when the action was unchanged or had no clip, so "Die" always disables the
            // component.
            if(newAction == "Die")
            {
                enabled = false;
            }
          
            
        }

        private void OnActionTaken(string newAction)
        {
            if (ActionTakenEvent != null)
            {
                ActionTakenEvent(newAction);
            }
        }

        [BeardedManStudios.Network.SimpleNetworkedMonoBehavior.BRPC]
        void SyncActionTaken(string an)
        {
            // Sets the field directly instead of going through AddAction, so no animation plays
            // and the timer is not reset.
            currentAction = an;
            if (ActionTakenEvent != null)
            {
                ActionTakenEvent(an);
            }
        }

        [BeardedManStudios.Network.SimpleNetworkedMonoBehavior.BRPC]
        void ReplicateAnimation(bool crossfade, int hash)
        {
            if (!crossfade)
            {
                animator.StopPlayback();
                animator.Update(1f);
                animator.Play(hash, 0, 0f);
            }
            else
            {
                animator.CrossFade(hash, 0.1f, 0, 0);
            }
        }

        [BeardedManStudios.Network.SimpleNetworkedMonoBehavior.BRPC]
        void SendAction(string actionName)
        {
            AddAction(actionName);
        }

        /// <summary>
        /// Replays the snapshot without the one-second Update step. Speed is copied only for Kin,
        /// not for animals.
        /// </summary>
        public void SetMirrorAnimation()
        {
            if (mirrorAnimator != null)
            {
                if (currentStop)
                {
                    mirrorAnimator.StopPlayback();
                    mirrorAnimator.Play(currentHash, 0, 0f);
                }
                else if (currentCrossfade)
                {
                    mirrorAnimator.CrossFade(currentHash, 0.1f, 0, 0);
                }

                if (isKin)
                {
                    mirrorAnimator.SetFloat("Speed", currentSpeed);
                }
            }
        }

        private Animator mirrorAnimator;

        /// <summary>
        /// The mirror does not sync right away; call SetMirrorAnimation to apply the current state.
        /// It keeps following until StopMirror.
        /// </summary>
        public void MirrorAnimation(Animator mirrorAnimator)
        {
            this.mirrorAnimator = mirrorAnimator;
        }

        public void StopMirror()
        {
            mirrorAnimator = null;
        }
    }
}
