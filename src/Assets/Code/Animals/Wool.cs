/*
 * Tracks wool regrowth on a sheep, swaps its torso mesh between wool and shaved prefabs, and
 * offers a ShearAction through ContextActions while wool is present. Only the owner runs the
 * growth timer. Other peers disable the component and ask the server for state, and the server
 * answers with ShaveWool if the sheep is shaved. HarvestWool resets the timer and shaves. When
 * Update's timer reaches timeToGrowWool, ReGrowWool restores the wool mesh and re-adds the action.
 * Mesh-changing methods run locally and, on the owner, are forwarded to the other peers.
 */
using BeardedManStudios.Network;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using Assets.Code.Commands.Actions;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using UnityEngine;

namespace Assets.Code.Animals
{
    class Wool: SimpleNetworkedMonoBehavior
    {
        [SerializeField]
        private bool hasWool;
        [JsonIgnore]
        [SerializeField]
        private GameObject shavedTorsoPrefab;
        [JsonIgnore]
        [SerializeField]
        private GameObject woolTorsoPrefab;
        [JsonIgnore]
        [SerializeField]
        private Vector3 shavedOffset;
        [JsonIgnore]
        [SerializeField]
        private Vector3 shavedScale;

        [UnityEngine.SerializeField]
        private ShearAction shearAction;
        private ContextActions contextActions;

        public float timeToGrowWool = 300;
        /// <summary>
        /// This starts equal to timeToGrowWool, so WoolGrowthPct starts at 1. For example, 150 of
        /// 300 seconds gives 0.5.
        /// </summary>
        [SerializeField]
        private float currentGrowTime = 300;

        public float WoolGrowthPct { get { return currentGrowTime / timeToGrowWool; } }

        public bool HasWool { get { return hasWool; } }

        private void Start()
        {
            contextActions = GetComponent<ContextActions>();
            ManageAction();
        }

        [OnLateDeserialized]
        public void OnLateDeserialize(StreamingContext context)
        {
            ManageAction();
        }

        protected override void NetworkStart()
        {
            base.NetworkStart();
            // Disabling the component stops Update, so only the owner advances growth. Other peers
            // follow through RPCs.
            if (!IsOwner)
            {
                enabled = false;
                RPC("RequestData", NetworkReceivers.Server);
            }
        }

        [BRPC]
        private void RequestData()
        {
            // A reply is sent only when the sheep is shaved; nothing is sent while wool is
            // present.
            if (!hasWool)
            {
                // Targets only the peer that asked, via CurrentRPCSender.
                AuthoritativeRPC("ShaveWool", OwningNetWorker, CurrentRPCSender, false);
            }
        }

        private void Update()
        {
            if (!GameManager.SceneReady)
            {
                return;
            }

            if (!hasWool)
            {
                currentGrowTime += Time.deltaTime;
                // The clamp keeps WoolGrowthPct from exceeding 1.
                if (currentGrowTime >= timeToGrowWool)
                {
                    currentGrowTime = timeToGrowWool;
                    hasWool = true;
                    ReGrowWool();
                }
            }
            else
            {
                // this will mostly get called from 'load game' and clearing the ContextActions action on action complete
                if (!shearAction)
                    ManageAction();
            }
        }

        [BRPC]
        private void ReGrowWool()
        {
            var meshes = gameObject.transform.FindChildRecursive("Sheep Torso", true).FindChild("Meshes");
            // The meshes are untracked before their children are destroyed, so RendererManager
            // stops referring to them. The new torso is tracked afterwards.
            RendererManager.Instance.UnTrack(meshes.gameObject);
            meshes.gameObject.DestroyChildren();
            var woolTorso = Instantiate(woolTorsoPrefab);
            woolTorso.transform.SetParent(meshes, false);
            RendererManager.Instance.Track(woolTorso);

            ManageAction();

            // Receivers run this same method but are not owners, so the broadcast is not repeated.
            if (IsOwner)
            {
                RPC("ReGrowWool", NetworkReceivers.Others);
            }
        }

        private void ManageAction()
        {
            if (!hasWool)
                return;

            // An existing action is replaced with a new component, so the new one carries only the
            // single finish handler added below.
            if (shearAction)
            {
                Destroy(shearAction);
                shearAction = gameObject.AddComponent<ShearAction>();
            }
            else
                shearAction = gameObject.GetOrAddComponent<ShearAction>();
            // Once destroyed, shearAction compares as false. Update relies on this to call
            // ManageAction again while hasWool stays true.
            shearAction.ActionFinishedEvent += action =>
            {
                // remove shear action and add again later when wool is regrown
                contextActions.RemoveAction(action, "Wool not grown");
                Destroy(shearAction);
            };
            contextActions.AddAction(shearAction);
        }

        public void HarvestWool()
        {
            // Resetting to 0 restarts growth. With the default 300, wool returns after 300 seconds
            // of the owner's Update.
            hasWool = false;
            currentGrowTime = 0;
            ShaveWool();
        }

        [BRPC]
        private void ShaveWool()
        {
            var meshes = gameObject.transform.FindChildRecursive("Sheep Torso", true).FindChild("Meshes");
            meshes.gameObject.DestroyChildren();
            var shaved = Instantiate(shavedTorsoPrefab);
            shaved.transform.SetParent(meshes, false);
            // These are local to Meshes because SetParent was called with worldPositionStays
            // false.
            shaved.transform.localPosition = shavedOffset;
            shaved.transform.localScale = shavedScale;


            if (IsOwner)
            {
                RPC("ShaveWool", NetworkReceivers.Others);
            }
        }
    }
}
