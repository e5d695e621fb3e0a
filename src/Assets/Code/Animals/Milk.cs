/*
 * Refills an animal's milk over time and offers a milking context action once it is full. Update
 * adds milkGenerateRate per second until currentMilk reaches maxMilk, then sets full and calls
 * ManageAction, which attaches a MilkAction component and registers it with ContextActions. When
 * that action finishes it is removed from the context menu and destroyed; HarvestMilk empties the
 * store so refilling starts again.
 */
using System.Runtime.Serialization;
using Assets.Code.Commands.Actions;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using BeardedManStudios.Network;
using UnityEngine;

namespace Assets.Code.Animals {
    internal class Milk : NetworkedMonoBehavior {
        /// <summary>
        /// Fraction from 0 to 1; at the default maxMilk of 100, a currentMilk of 25 gives 0.25.
        /// </summary>
        public float MilkPct => currentMilk / maxMilk;
        public bool  HasMilk => full;

        [SerializeField] private bool                   full;
        [SerializeField] private MilkAction             milkAction;
        [SerializeField] private float                  maxMilk    = 100.0f;
        [NetSync]
        [SerializeField] private float                  currentMilk = 100.0f;
        [SerializeField] private float                  milkGenerateRate = 0.25f;
        private                  ContextActions         contextActions;

        private void Awake() {
            // Position, rotation and scale are not synced for this component, leaving the milk
            // level as the networked value, with NetworkTimeDelay set to 5.
            serializePosition = SerializeVector3Properties.None;
            serializeRotation = SerializeVector3Properties.None;
            serializeScale    = SerializeVector3Properties.None;

            NetworkTimeDelay = 5f;
        }

        private void Start() {
            this.contextActions = GetComponent<ContextActions>();
            ManageAction();
        }

        [OnLateDeserialized]
        public void OnLateDeserialize( StreamingContext context ) {
            ManageAction();
        }

        private void ManageAction() {
            // Only a full animal is offered a milking action.
            if ( !this.full ) {
                return;
            }

            // An existing action is destroyed and replaced by a fresh component, so the finish
            // handler below is attached to a new instance.
            if ( this.milkAction != null ) {
                Destroy( this.milkAction );
                this.milkAction                =  gameObject.AddComponent< MilkAction >();
            }
            else {
                this.milkAction                =  gameObject.GetOrAddComponent< MilkAction >();
            }
            this.milkAction.ActionFinishedEvent += a => {
                                                       contextActions.RemoveAction( a, "Not ready for milking" );
                                                       Destroy( this.milkAction );
                                                   };

            this.contextActions.AddAction( this.milkAction );
        }

        // Update is called once per frame
        private void Update() {
            if ( !this.full ) {
                // At the default rate of 0.25 per second an empty animal takes 400 seconds to
                // fill.
                this.currentMilk += this.milkGenerateRate * Time.deltaTime;

                if ( this.currentMilk >= this.maxMilk ) {
                    this.full        = true;
                    this.currentMilk = this.maxMilk;
                    ManageAction();
                }
            }
            else {
                // After the finished action is destroyed the field compares equal to null, so an
                // animal that is still full gets a new action on the next frame.
                if ( this.milkAction == null ) {
                    ManageAction();
                }
            }
        }

        /// <summary>
        /// Resets to empty and not full; the following Update frames start refilling from zero.
        /// </summary>
        public void HarvestMilk() {
            this.currentMilk = 0.0f;
            this.full        = false;
        }
    }
}
