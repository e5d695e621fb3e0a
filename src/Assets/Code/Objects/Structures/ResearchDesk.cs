/*
 * Keeps a research action queued on a worker while research remains, and otherwise warns the
 * player when research sits idle with no category chosen. Update checks once per interval: it
 * keeps waiting on a running action, removes a finished or dropped one, then either queues new
 * research through the first kin able to do it or advances a warning timer. _researchAction holds
 * the current action component on this desk, and the warning timer is reset whenever research is
 * started or a warning is shown. On the first start on this machine a one-time dialog is shown.
 */
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Forge;
using Assets.Code.Persistence.Versioning;
using Assets.Code.Utility;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Objects
{
    public class ResearchDesk : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key; once it is set, the first-use dialog never appears again on this
        /// machine.
        /// </summary>
        private const string RESEARCH_FIRST_TIME = "ResearchFirstTime";

        [SerializeField]
        private ResearchAction _researchAction;

        [JsonIgnore]
        [SerializeField]
        private Transform _sittingPosition;

        [JsonIgnore]
        [SerializeField]
        private GameObject _firstUseDialogPrefab;

        [SerializeField]
        private float _elapsed;

        [SerializeField]
        private float _warningElapsed;

        [JsonIgnore]
        [SerializeField]
        private float _checkResearchTime = 30;

        [JsonIgnore]
        [SerializeField]
        private float _displayWarningTime = 300; //5 minutes

        public Transform SittingPosition
        {
            get { return _sittingPosition;  }
        }

        private void Start()
        {
            if(!PlayerPrefs.HasKey(RESEARCH_FIRST_TIME))
            {
                var newDialog =  Instantiate(_firstUseDialogPrefab);
                // worldPositionStays is false so the dialog keeps its UI layout under the
                // UserInterface child; SetAsLastSibling draws it above its siblings.
                newDialog.transform.SetParent(Engine.Canvas.transform.FindChild("UserInterface"),false);
                newDialog.transform.SetAsLastSibling();

                PlayerPrefs.SetInt(RESEARCH_FIRST_TIME, 1);
            }
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            if (_elapsed >= _checkResearchTime)
            {
                // The warning timer grows in whole check intervals: with 30 and 300 the warning
                // can appear on the tenth idle check.
                _warningElapsed += _elapsed;
                _elapsed = 0;
                // While the current action runs and the work allocator still holds it, the method
                // returns early, so no new research is started.
                if (_researchAction != null)
                {
                    if (_researchAction.Finished)
                    {
                        // Destroy is deferred, but afterwards Unity's null check treats the field
                        // as empty, so a later check does not see it again.
                        Destroy(_researchAction);
                    }
                    else if (Engine.WorkAllocator.HasAction(_researchAction) == false)
                    {
                        Destroy(_researchAction);
                    }
                    else
                    {
                        return;
                    }
                }

                // Starting research resets the warning timer; the warning is shown only when
                // research is complete and no category is active.
                if (ResearchTree.Instance.IsResearchComplete() == false)
                {
                    TryResearch();
                    _warningElapsed = 0; //Reset the counter so that when the category is active again, these warnings don't happen quickly
                }
                else if (_warningElapsed >= _displayWarningTime)
                {
                    if (ResearchTree.Instance.ActiveCategory == Research.Tech.BaseTank.ResourceCategories.None)
                    {
                        if (ResearchTree.Instance.IsAllResearchComplete() == false)//If the playe actually has finished all of that docks of techs already, there is no chance nor any need to flag this warning
                        {
                            _warningElapsed = 0;
                            ChatController.Instance.DisplayMessage(MessageImportance.Warning, "No Research Category has been selected");
                        }
                    }
                }
            }
        }

        private void TryResearch()
        {
            // Only the first workable kin gets the command; if none can work, nothing is queued
            // and the next check tries again.
            foreach (var k in KinInfo.AllKin)
            {
                var kin = k.GetComponent<KinInfo>();
                if (kin.IsWorkable(KinInfo.WorkType.Research))
                {
                    CreateResearchCommand(k);
                    return;
                }
            }
        }

        private void CreateResearchCommand(GameObject kin)
        {
            // The action component lives on the desk itself and is kept in _researchAction so
            // later checks can watch it.
            var researchAction = gameObject.AddComponent<ResearchAction>();
            Command cmd = new Command(researchAction, gameObject);
            var queue = kin.GetComponent<CommandQueue>();
            queue.AddWork(cmd);
            _researchAction = researchAction;
        }
    }
}
