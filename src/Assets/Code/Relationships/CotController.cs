/*
 * Runs a cot that holds a baby until it becomes a child kin. `DepositBabby` picks one parent at
 * random for the surname, spawns a random baby model under `BabbyHolder`, blocks removal of the
 * cot, and replays the spawn to other clients through a buffered RPC. Only the owner's `Update`
 * advances `elapsed`. At 3840 seconds it destroys the model locally and remotely, spawns a
 * networked kin carrying the stored names, gender, ethnicity and parents, and restores the remove
 * action. After a load, `OnDeserialize` rebuilds the model from `babyID`. `AllCots` lists every
 * live cot.
 */
using System.Collections.Generic;
using Assets.Code.Attributes;
using Assets.Code.Attributes.Kin;
using Assets.Code.Commands.Actions;
using Assets.Code.Commands.Skills;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using BeardedManStudios.Network;
using Code.Attributes.Kin;
using UnityEngine;

namespace Code.Relationships
{
    public class CotController : NetworkedMonoBehavior
    {
        [SerializeField]
        private bool hasBaby = false;

        [SerializeField]
        [NetSync]
        private float elapsed;
        /// <summary>
        /// The baby model is not serialized; after a load it is rebuilt from `babyID`.
        /// </summary>
        private GameObject baby;

        [SerializeField]
        private string babyID;

        [SerializeField]
        private GameObject parent1;
        
        [SerializeField]
        private GameObject parent2;
        [SerializeField]
        private KinInfo geneticParent;
        [SerializeField]
        private string babyFirstName;
        [SerializeField]
        private string babyLastName;
        [SerializeField]
        private Gender babyGender;

        /// <summary>
        /// Every live cot: added in `Awake` and removed in `OnDestroy`.
        /// </summary>
        public static readonly HashSet<CotController> AllCots = new HashSet<CotController>();

        public bool HasBabby => this.hasBaby;

        /// <summary>
        /// Scales `elapsed` over the 3840-second term onto 24 months. For example, 1920 seconds
        /// gives 0.5 × 24 = 12 months.
        /// </summary>
        public int BabbyAgeMonths
        {
            get
            {
                var progress = this.elapsed / (480 * 8);
                return (int)(progress * 24);
            }
        }

        public string BabbyName => this.babyFirstName + " " +  this.babyLastName;

        [OnLateDeserialized]
        public void OnDeserialize(System.Runtime.Serialization.StreamingContext context)
        {
            // Restores only the model and the removal block; the names and parents come back
            // through their own serialized fields.
            if (this.hasBaby)
            {
                if (!string.IsNullOrEmpty(babyID))
                {
                    var prefab = Engine.ObjectTracker.GetPrefabFromIdentifier(babyID);
                    baby = Instantiate(prefab);
                    baby.transform.SetParent(this.transform.FindChildRecursive("BabbyHolder", true), false);
                    var removeAction = this.GetComponent<ContextActions>();
                    removeAction.RemoveAction(this.GetComponent<RemoveObjectAction>(),
                        "Cot cannot be removed while a baby is present!");
                }
            }
        }

        private void Awake()
        {
            CotController.AllCots.Add(this);
            this.NetworkTimeDelay = 10;
        }

        protected override void OnDestroy()
        {
            CotController.AllCots.Remove(this);
            base.OnDestroy();
        }

        private void Update()
        {
            // A cot this client does not own disables itself on its first frame, so only the owner
            // advances `elapsed` and spawns the child.
            if (!this.IsOwner)
            {
                this.enabled = false;
                return;
            }

            if (!this.HasBabby)
            {
                return;
            }

            this.elapsed += Time.deltaTime;
            if (this.IsBabbyFormed)
            {
                this.elapsed = 0;
                Destroy(this.baby);
                this.RPC("DestroyBabyRpc", NetworkReceivers.OthersBuffered);
                this.SpawnChild();
                this.hasBaby = false;
            }
        }

        [BRPC]
        private void DestroyBabyRpc()
        {
            if (this.baby != null)
            {
                Destroy(this.baby);
            }
        }

        private bool IsBabbyFormed => this.elapsed >= (480 * 8);

        public GameObject Parent1 => parent1;

        public GameObject Parent2 => parent2;

        public void DepositBabby(GameObject parent1, GameObject parent2)
        {
            this.parent1 = parent1;
            this.parent2 = parent2;
            // The genetic parent is chosen with a 50/50 draw and must be set before `SpawnBabby`,
            // which reads its `LastName`.
            this.geneticParent = (HelperMethods.Random.NextDouble() < 0.5 ? parent1 : parent2).GetComponent<KinInfo>();
            this.SpawnBabby();
            this.hasBaby = true;
        }

        private void SpawnBabby()
        {
            // The gender and the model both come from the chosen prefab's `BabyDefinition`; the
            // first name is drawn to match that gender.
            var prefab = GetABabby();
            this.baby = Instantiate(prefab);
            this.baby.transform.SetParent(this.transform.FindChildRecursive("BabbyHolder", true), false);
            var removeAction = this.GetComponent<ContextActions>();
            removeAction.RemoveAction(this.GetComponent<RemoveObjectAction>(), "Cot cannot be removed while a baby is present!");

            var def = baby.GetComponent<BabyDefinition>();
            this.babyGender = def.Gender;
            this.babyFirstName = KinInfo.GetRandomFirstName(this.babyGender);
            this.babyLastName = this.geneticParent.LastName;
            this.babyID = baby.GetComponent<Identifier>().PrefabID;
            
            // Only the owner broadcasts, sending the prefab ID and the names so that others build
            // the same model.
            if (this.IsOwner)
            {
                this.RPC("SpawnBabbyRpc", NetworkReceivers.OthersBuffered, this.babyID, this.babyFirstName, this.babyLastName);
            }
        }

        [BRPC]
        void SpawnBabbyRpc(string kinID, string firstName, string lastName)
        {
            var prefab = Engine.ObjectTracker.GetPrefabFromIdentifier(kinID);
            this.baby = Instantiate(prefab);
            this.baby.transform.SetParent(this.transform.FindChildRecursive("BabbyHolder", true), false);
            var removeAction = this.GetComponent<ContextActions>();
            removeAction.RemoveAction(this.GetComponent<RemoveObjectAction>(), "Cot cannot be removed while a baby is present!");
            this.babyFirstName = firstName;
            this.babyLastName = lastName;
        }

        /// <summary>
        /// Draws gender and ethnicity as enum value 0 or 1, each with even odds. It returns the
        /// first `BabyPrefabs` entry matching both, or null when none does.
        /// </summary>
        private GameObject GetABabby()
        {
            var gender = (Gender)(HelperMethods.Random.NextDouble() < 0.5 ? 1 : 0);
            var ethnicity = (Ethnicity)(HelperMethods.Random.NextDouble() < 0.5 ? 1 : 0);
            GameObject result = null;
            foreach (var m in Assets.Code.Game.GameManager.Instance.BabyPrefabs)
            {
                var def = m.GetComponent<BabyDefinition>();
                if (def.Gender == gender && def.Ethnicity == ethnicity)
                {
                    result = m;
                    break;
                }
            }

            return result;
        }

        private void SpawnChild()
        {
            var kin = Resources.Load<GameObject>("Kin");
            // The gender and ethnicity come from the baby prefab, looked up again by `babyID`, so
            // the child matches the model shown in the cot.
            var babyDef = Engine.ObjectTracker.GetPrefabFromIdentifier(this.babyID).GetComponent<BabyDefinition>();
            Networking.Instantiate(kin, NetworkReceivers.AllBuffered, (BeardedManStudios.Network.SimpleNetworkedMonoBehavior s) =>
            {
                // The callback configures the kin after the networked instantiation: it names the
                // kin, links it to both parents and siblings, announces it, and assigns skills.
                var gameObj = s.gameObject;
                var maker = gameObj.GetComponent<KinMaker>();
                maker.GenerateRandomKin(AgeID.Child, babyDef.Gender, babyDef.Ethnicity);
                Engine.ObjectTracker.TrackObject(gameObj);
                gameObj.transform.position = transform.position;
                gameObj.GetComponent<Assets.Code.Behaviour.SignalMove>().Signal(5);
                var info = gameObj.GetComponent<KinInfo>();
                info.SetFirstName(this.babyFirstName);
                info.SetLastname(this.babyLastName);
                info.SetParents(this.parent1, this.parent2);
                info.UpdateSiblings(true);
                ChatController.Instance.DisplayMessage(MessageImportance.Informational, info.FullName + " is now old enough to enter the work force! Assign them some work!");
                gameObj.GetComponent<AssignedSkills>().AssignRandomSkillsMinimum();
            });


            // Restores the remove action that was withdrawn while the baby was present.
            var removeAction = this.GetComponent<ContextActions>();
            removeAction.AddAction(this.GetComponent<RemoveObjectAction>());

        }
    }
}
