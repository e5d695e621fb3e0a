using System.Collections.Generic;
using System.Linq;
using Assets.Code.Animals;
using Assets.Code.Behaviour;
using Assets.Code.Commands;
using Assets.Code.Forge;
using Assets.Code.Plants;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using Assets.Code.Library;
using Newtonsoft.Json;
using UnityEngine;


namespace Assets.Code.Attributes
{
    /// <summary>
    /// This class stores and manages information about animals
    /// </summary>
    public class AnimalInfo : BeardedManStudios.Network.SimpleNetworkedMonoBehavior
    {
        /// <summary>
        /// Holds all animal types
        /// </summary>
        public static readonly string[] AnimalTypes = new string[] { "Cow", "Chicken", "Sheep", "Duck", "Caribou" };

        /// <summary>
        /// Holds all existing animals
        /// </summary>
        public static List<KeyValuePair<string, AnimalInfo>> AllAnimals = new List<KeyValuePair<string, AnimalInfo>>();

        [SerializeField]
        private string animalName; //animal specific name

        [SerializeField]
        private string animalType; //animal's type eg cow

        [SerializeField]
        private string friendlyName; //animal's display name

        public string AnimalType
        {
            get { return animalType; }
        }

        [SerializeField]
        private float sightRadius = 16f; //animal's vision

        public float SightRadius
        {
            get { return sightRadius; }
        }

        [SerializeField]
        private Yield meatYield; //how much meat this animal produces

        public Yield MeatYield
        {
            get
            {
                return meatYield;
            }
        }

        [SerializeField]
        private bool adult; //is it an adult?

        public bool Adult
        {
            get { return adult; }
        }

        [SerializeField]
        private Gender gender;

        public Gender Gender
        {
            get { return gender; }
        }

        /// <summary>
        /// Name that is displayed in the game
        /// </summary>
        public string FriendlyName
        {
            get { return friendlyName; }
        }

        /// <summary>
        /// Animal specific name
        /// </summary>
        public string AnimalName
        {
            get { return animalName; }
        }

        [SerializeField]
        private float animalMaturityTime = 1800f;//time before animal grows up

        [SerializeField]
        private string assignedZone; //farmed animals choose specific zones to roam

        public string AssignedZone
        { 
            get { return assignedZone; }
            set { assignedZone = value; }
        }

        [SerializeField]
        private float ageTimer; //age of the animal

        [SerializeField]
        private GameObject femaleAdultPrefab, maleAdultPrefab; //prefabs of adult animals

        /// <summary>
        /// The bounds are not persisted, but scale is, so a loaded animal keeps its size.
        /// </summary>
        [SerializeField, JsonIgnore]
        private bool randomizeScale; //should this animal have a random scale?

        /// <summary>
        /// Lowest bound for random scale
        /// </summary>
        [SerializeField, JsonIgnore]
        private float minScale = 0.1f;

        [SerializeField]
        private float scale; //animal's scale

        /// <summary>
        /// Highest bound for random scale
        /// </summary>
        [SerializeField, JsonIgnore]
        private float maxScale = 0.15f;

        /// <summary>
        /// Left at its default for untracked types, so OnDestroy removes nothing for them.
        /// </summary>
        KeyValuePair<string, AnimalInfo> entry;

        private void Start()
        {
            //if animals are meant to be tracked
            if (AnimalTypes.Contains(animalType))
            {
                //Add WorkPlace object, enough to be managed by the UtilityAI
                gameObject.AddComponent<WorkPlace>().AddStandardLocations();

                //track animal
                entry = new KeyValuePair<string, AnimalInfo>(animalType, this);
                AllAnimals.Add(entry);

                //if the animal is a hatchling but gender and state wasn't set properly
                if (!adult && gender == Gender.None)
                    gender = HelperMethods.Random.Next(0, 2) == 1 ? Gender.Male : Gender.Female; //randomly choose the animal's gender
            }

            //if scale should be randomized
            if (randomizeScale)
            {
                // Zero means no scale has been chosen yet. A nonzero value, such as one from a
                // save, is kept. The defaults give 0.1 to 0.15.
                if (scale == 0)
                    //generate a random float between the two bounds
                    scale = HelperMethods.Random.NextFloat(minScale, maxScale);

                transform.localScale = Vector3.one * scale;
            }
        }

        /// <summary>
        /// When the animal is destroyed, it is no longer tracked
        /// </summary>
        protected override void OnDestroy()
        {
           AllAnimals.Remove(entry);
        }

        /// <summary>
        /// When the animal is spawned over the network
        /// </summary>
        protected override void NetworkStart()
        {
            // Only the owner runs the behaviours below, so state-changing work such as breeding,
            // egg laying and milking happens once across the network.
            base.NetworkStart();

            //if we're in a network, and we are not the owner of this object
            if (!IsOwner)
            {
                //disable some of the components it has, to prevent weird bugs such as automatically
                //spawning other animals, making noises and so on

                HelperMethods.DisableComponent<AnimalBreedingController>(gameObject);
                HelperMethods.DisableComponent<EggLayer>(gameObject);
                HelperMethods.DisableComponent<RandomMovement>(gameObject);
                HelperMethods.DisableComponent<CommandQueue>(gameObject);
                HelperMethods.DisableComponent<RandomEat>(gameObject);
                HelperMethods.DisableComponent<Milk>(gameObject);
            }
        }

        /// <summary>
        /// Assigns a zone by name
        /// </summary>
        /// <param name="zoneName"></param>
        public void AssignZone(string zoneName)
        {
            assignedZone = zoneName;
        }

        /// <summary>
        /// Growth runs only on the owner and only while young. Otherwise the component disables
        /// itself. With the default maturity, that is 1800 seconds of enabled time.
        /// </summary>
        private void Update()
        {
            //if this fella is not yours to take care of
            if (!IsOwner)
            {
                enabled = false; 
                return; //do not run this bit of code
            }

            //if he's an adult
            if (adult)
            {
                enabled = false; //do not run this component anymore
                return;
            }

            ageTimer += Time.deltaTime; //grow age timer

            //if it's time to grow up
            if (ageTimer >= animalMaturityTime)
            {
                // Set before spawning so the next frame disables this component, and only one
                // adult spawn is requested while the callback is pending.
                adult = true;

                //determine what prefab to spawn
                GameObject prefabToSpawn = gender == Gender.Male ? maleAdultPrefab : femaleAdultPrefab;

                // Captured now because the spawn callback runs later and only needs the position
                // at maturity.
                var pos = transform.position;
                BeardedManStudios.Network.Networking.Instantiate(prefabToSpawn, BeardedManStudios.Network.NetworkReceivers.AllBuffered, OnSpawned);

                // The young animal is destroyed only after the adult exists, so the animal never
                // briefly vanishes.
                void OnSpawned(BeardedManStudios.Network.SimpleNetworkedMonoBehavior networkCallback)
                {
                    var adultAnimal = networkCallback.gameObject;
                    adultAnimal.transform.position = pos;

                    //track this animal
                    ObjectTracker.TrackObject(adultAnimal);

                    //destroy over network
                    ForgeHelper.NetworkDestroy(gameObject);
                }
            }
        }
    }
}
