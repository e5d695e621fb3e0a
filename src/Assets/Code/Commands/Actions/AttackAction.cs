/*
 * Attacks a target in two calls. The first Perform marks the start while the attacker faces the
 * target, and the second finishes and then either destroys the target outright or damages it.
 */
namespace Assets.Code.Commands.Actions
{
    using Forge;
    using Objects;
    using UnityEngine;

    using Assets.Code.Attributes;
    using Assets.Code.Library;
    using Assets.Code.Utility;
    using static Assets.Code.Utility.Engine;

    internal class AttackAction : BaseAction
    {
        /// <summary>
        /// Damage per hit, applied through Hitpoints. Animals ignore it because they are destroyed
        /// on the first hit.
        /// </summary>
        [SerializeField]
        public int AttackDamage = 1;

        #region Public

        public override void Init()
        {
            actionPriority = ActionPriority.Immediate;
            actionType = ActionType.Attack;
            moveToTarget = false;
            faceTarget = true;
            base.Init();
        }

        public override bool Perform(Command commandComponent)
        {
            if (!Started)
            {
                Started = true;
            }
            else
            {
                Finished = true;

                // If the target is gone by the second call, the action just finishes without
                // effect.
                if (commandComponent.TargetObject != null)
                {
                    GameObject prey = commandComponent.TargetObject;
                    AnimalInfo preyInfo = prey.GetComponent<AnimalInfo>();
                    // A target with AnimalInfo is removed over the network in one hit regardless
                    // of AttackDamage. Other targets lose AttackDamage hitpoints, and one without
                    // a Hitpoints component is only logged.
                    if (preyInfo != null)
                    {
                        ForgeHelper.NetworkDestroy(prey);
                    }
                    else
                    {
                        Hitpoints hp = prey.GetComponent<Hitpoints>();

                        if (hp == null)
                        {
                            Debug.LogFormat("Prey [{0}] does not have hitpoints component", prey.name);
                        }
                        else
                        {
                            hp.DoDamage(AttackDamage);
                        }
                    }

                }
            }

            return false;
        }

        public override void UpdatePerformDelay(GameObject perfomer)
        {
            performDelay = GameManager.StandardPerformDelay * 2;
        }

        #endregion
    }
}
