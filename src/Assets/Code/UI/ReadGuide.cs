/*
 * Unlocks the tutorial-completed Steam achievement the first time the guide's scrollbar value
 * reaches 0; the unlocked flag keeps it from being sent again.
 */
using Assets.Code.SteamIntegration;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI
{
    public class ReadGuide : MonoBehaviour
    {
        [SerializeField]
        private Scrollbar scrollbar;

        private bool unlocked;

        private void Update()
        {
            if (scrollbar.value == 0 && unlocked == false)
            {
                unlocked = true;
                SteamHelper.Instance.UnlockAchievement(SteamStatsAndAchievements.Achievement.ACH_TUTORIAL_COMPLETED);
            }
        }
    }
}
