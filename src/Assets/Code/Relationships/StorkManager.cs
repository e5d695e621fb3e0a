/*
 * Once the scene is ready, every CheckIntervalSeconds of game time each eligible couple of Kin
 * gets a ChancePerCouple roll for a baby. Deliver lays the baby in the first free cot and records
 * the couple's two GameObjects as its parents. FindCouples supplies couples that are both alive,
 * listed once, and not already parents of a baby in a cot. DebugStorkNow skips the timer and the
 * roll and delivers to the first of those couples.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Utility;
using UnityEngine;

namespace Code.Relationships
{
    /// <summary>
    /// The stork: now and then brings a baby to a couple of Kin, laying it in a free cot.
    /// </summary>
    public class StorkManager : MonoBehaviour
    {
        public float CheckIntervalSeconds = 480f;
        [Range(0f, 1f)]
        public float ChancePerCouple = 0.25f;

        private float elapsed;

        private void Update()
        {
            if (!GameManager.SceneReady)
                return;

            elapsed += Time.deltaTime;
            // Time accrues only while the scene is ready. Elapsed is reset to zero rather than
            // reduced by the interval, so any overshoot past the interval is dropped.
            if (elapsed < CheckIntervalSeconds)
                return;

            elapsed = 0f;
            foreach (var couple in FindCouples())
            {
                // If a roll succeeds but no cot is free, the rest of the couples are skipped this
                // round, because no later couple could find a cot either.
                if (HelperMethods.Random.NextDouble() < ChancePerCouple && !Deliver(couple))
                    break;
            }
        }

        /// <summary>
        /// Delivers a baby to the first couple that can have one, straight away
        /// </summary>
        public void DebugStorkNow()
        {
            var couple = FindCouples().FirstOrDefault();
            if (couple == null)
            {
                ChatController.Instance.DisplayMessage(MessageImportance.Informational, "The stork found no couple without a baby");
                return;
            }

            if (!Deliver(couple))
                ChatController.Instance.DisplayMessage(MessageImportance.Informational, "The stork found no free cot");
        }

        private static bool Deliver(KinInfo[] couple)
        {
            // Picks the first cot in AllCots order that exists and holds no baby.
            var cot = CotController.AllCots.FirstOrDefault(c => c != null && !c.HasBabby);
            if (cot == null)
                return false;

            cot.DepositBabby(couple[0].gameObject, couple[1].gameObject);
            ChatController.Instance.DisplayMessage(MessageImportance.Relationship,
                "The stork has brought a baby to " + couple[0].FullName + " and " + couple[1].FullName + "!");
            return true;
        }

        // Each living couple once, skipping those already expecting a baby in a cot
        private static KinInfo[][] FindCouples()
        {
            // The instance-ID comparison keeps one of each mirrored pair. For example, with IDs 10
            // and 20 only [10, 20] passes. A Kin whose partner lacks KinInfo is dropped. The cot
            // check compares only the first Kin against either parent slot.
            return KinInfo.AllKinInfo
                .Where(k => k != null && k.Partner != null && !KinInfo.DeadKin.Contains(k.gameObject) && !KinInfo.DeadKin.Contains(k.Partner))
                .Select(k => new[] { k, k.Partner.GetComponent<KinInfo>() })
                .Where(c => c[1] != null && c[0].GetInstanceID() < c[1].GetInstanceID())
                .Where(c => !CotController.AllCots.Any(cot => cot != null && cot.HasBabby &&
                    (cot.Parent1 == c[0].gameObject || cot.Parent2 == c[0].gameObject)))
                .ToArray();
        }
    }
}
