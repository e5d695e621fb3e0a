using System;
using System.Linq;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The Kin's assets: the animation clips of their actions, their speech bubble and tombstone, the babies a cot
    /// holds, the illnesses of the DiseaseRegister and the lines of the SpeechDatabase, for each category the game says.
    /// </summary>
    public static class KinAssets
    {
        public static GameObject[] Babies = new GameObject[0];
        public static ScriptableObject Diseases;
        public static GameObject MineParticles;

        /// <summary>Each category the game says (SpeechManager.Say callers) with its lines; &lt;ifn&gt; and &lt;worktype&gt; are the tags its callers replace.</summary>
        static readonly string[][] Speech =
        {
            new[] { "GrowUp", "I'm all grown up now!", "No more children's chores for me." },
            new[] { "Harvesting", "A fine crop of <ifn>.", "More <ifn> for the stores!" },
            new[] { "KillAnimal", "Meat for the table.", "Sorry, little one." },
            new[] { "StarvationInvalidWork", "I'm too hungry for <worktype>.", "Food first, then <worktype>." },
            new[] { "StarvationOver", "Finally, something to eat!", "My belly is full again." },
            new[] { "StarvationSoon", "I'm so hungry...", "We need food, soon." },
            new[] { "VeryOld", "These old bones are tired.", "I've seen many winters." },
            new[] { "FatigueLow", "I need my bed.", "So sleepy..." },
            new[] { "FatigueLowNoBed", "I need a bed to sleep in.", "Won't somebody build me a bed?" },
            new[] { "SleepingInBed", "Goodnight!", "Time for bed." },
            new[] { "WakeupInBed", "What a good sleep!", "Rested and ready." },
            new[] { "WakeupNoBed", "My back aches from the ground.", "I wish I had a bed." },
            new[] { "Planting", "Grow well, little seed.", "Into the ground you go." },
            new[] { "Tilling", "The soil is ready.", "Hard work, this." },
            new[] { "Crafting", "One <ifn>, done!", "Made a fine <ifn>." },
        };

        /// <summary>Made in Prefabs.MakeAll once the Kin prefab exists, before the prefabs are wired.</summary>
        public static void MakeAll(GameObject kin)
        {
            kin.layer = LayerMask.NameToLayer("Kin");
            var actions = Make.Get(kin, "ActionsTaken");
            Wiring.Set(actions, "AnimationClips", Enum.GetNames(Make.T("ActionType")).Concat(new[] { "Idle", "Walking", "Bored", "SleepSimple", "Retrieve", "EatGround" })
                .Distinct().Select(n => new AnimationClip { name = n }).ToArray());

            // The food a Kin holds while eating (EatAction): a model for each food, and the hand it goes in.
            Make.Child(kin, "FoodHolder");
            foreach (var food in Prefabs.Blocks.GetBlocksOfCategory("Food"))
                Make.Child(Prefabs.Prefab(food.Name), "RotationPoint").AddComponent<BoxCollider>();

            var bubble = Prefabs.Prefab("SpeechBubble");
            Make.Text(Make.Child(bubble, "Bubble", "LookAtController"), "Text");
            Wiring.Set(Make.Get(kin, "SpeechManager"), "speechBubblePrefab", bubble);

            // The dust of a mined block (the ParticleRegister's "Mine"), gone after its burst.
            MineParticles = Prefabs.Prefab("Particles/Mine", "DestroyAfterTime");
            MineParticles.AddComponent<ParticleSystem>();

            var tombstone = Prefabs.Prefab("Tombstone");
            tombstone.AddComponent<BeardedManStudios.Network.SimpleNetworkedMonoBehavior>();
            Wiring.Set(Make.Get(kin, "Health"), "TombstonePrefabs", new[] { tombstone });

            Babies = new[] { "Male", "Female" }.SelectMany(g => new[] { "White", "Other" }.Select(e =>
            {
                var baby = Prefabs.Prefab("Baby" + g + e, "Identifier", "BabyDefinition", "DontSerialize"); // a loaded cot makes its baby again
                var def = Make.Get(baby, "BabyDefinition");
                Wiring.Set(def, "gender", Enum.Parse(Make.T("Gender"), g));
                Wiring.Set(def, "ethnicity", Enum.Parse(Make.T("Ethnicity"), e));
                Wiring.Set(Make.Get(baby, "Identifier"), "IsPrefab", true);
                Wiring.Set(Make.Get(baby, "Identifier"), "PrefabID", baby.name);
                return baby;
            })).ToArray();

            // A cold passes on its own; radiation sickness kills when it is not cured in time.
            var cold = Illness("CommonCold", "Common Cold", 600f, 0f, 0.5f, 0.25f, false);
            var radiation = Illness("Radiation", "Radiation Sickness", 300f, -0.25f, 1f, 0.5f, true);
            Diseases = (ScriptableObject)typeof(ScriptableObject).GetMethod("CreateInstance", Type.EmptyTypes).MakeGenericMethod(Make.T("DiseaseRegister")).Invoke(null, null);
            var defs = Array.CreateInstance(Make.T("DiseaseDefinition"), 2);
            defs.SetValue(cold, 0);
            defs.SetValue(radiation, 1);
            Wiring.Set(Diseases, "_diseases", defs);
        }

        static Component Illness(string name, string friendly, float lifeTime, float movement, float fatigue, float hunger, bool kill)
        {
            var def = Make.Get(Prefabs.Prefab("Diseases/" + name, "DiseaseDefinition"), "DiseaseDefinition");
            Wiring.Set(def, "_name", name);
            Wiring.Set(def, "_friendlyName", friendly);
            Wiring.Set(def, "_lifeTime", lifeTime);
            Wiring.Set(def, "_movementModifier", movement);
            Wiring.Set(def, "_fatigueModifier", fatigue);
            Wiring.Set(def, "_hungerModifier", hunger);
            Wiring.Set(def, "_killIfNotCured", kill);
            return def;
        }

        /// <summary>
        /// After the prefabs are filled: the Kin's state (bed, partner, parents, what it is doing or facing) starts
        /// empty, its animator is its own and it turns on its own RotationPoint, as in the saved prefab.
        /// </summary>
        public static void Unfill(GameObject kin)
        {
            foreach (var field in new[] { "KinInfo.bed", "KinInfo.partner", "KinInfo.parent1", "KinInfo.parent2", "Health.sleepAction", "Health.bedTarget",
                "Health.eatAction", "Health.eatTarget", "CharacterSteering.target", "ActionsTaken.animator", "LookAtController.target" })
                Wiring.Set(Make.Get(kin, field.Split('.')[0]), field.Split('.')[1], null);
            Wiring.Set(Make.Get(kin, "CharacterSteering"), "rotationPoint", kin.transform.Find("RotationPoint").gameObject);
        }

        /// <summary>Wires the scene's Engine (speech lines, diseases) and GameManager (babies) in MainScene.Build.</summary>
        public static void Wire(GameObject engine, Component gameManager)
        {
            var bank = Make.T("SpeechBank");
            var banks = Array.CreateInstance(bank, Speech.Length);
            for (int i = 0; i < Speech.Length; i++)
            {
                var b = Activator.CreateInstance(bank);
                Wiring.Set(b, "category", Speech[i][0]);
                Wiring.Set(b, "speech", Speech[i].Skip(1).ToArray());
                banks.SetValue(b, i);
            }
            Wiring.Set(Make.Get(engine, "SpeechDatabase"), "speechBanks", banks);
            // The sounds of actions (an animal's "<type>Talk") and their particles (a mined block's "Mine"); blank clips.
            Wiring.Set(Make.Get(engine, "ActionSoundRegister"), "registeredActions", NatureAssets.Animals.Concat(new[] { NatureAssets.Predator })
                .Select(a => a.GetComponent<Assets.Code.Attributes.AnimalInfo>().AnimalType).Distinct()
                .Select(type => new Assets.Code.Audio.ActionSoundBank { actionOccuring = type + "Talk", clips = new[] { new AudioClip() } }).ToArray());
            Wiring.Set(Make.Get(engine, "ParticleRegister"), "registeredParticles", new[] { new Assets.Code.Attributes.ParticleDefinition { actionOccuring = "Mine", prefab = MineParticles } });
            Wiring.Set(Make.Get(engine, "Engine"), "_diseaseRegister", Diseases);
            Wiring.Set(gameManager, "BabyPrefabs", Babies);
        }
    }
}
