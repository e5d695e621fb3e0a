/*
 * Sets up a tutorial scene on start: a generator seeded from the serialized seed scatters this
 * object's child transforms around a level, grassy spot near the world origin, and the objectives
 * panel gets one checklist entry per serialized objective. A coroutine then polls the partner
 * TutorialSequence once per frame and ticks each objective it lists. Once all are ticked, it
 * removes the entries and switches the main canvas to its exit panel. StartTutorial must run
 * first, since it assigns the sequence that polling reads.
 */
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.UI;
using Assets.Code.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Assets.Code.Tutorial {
    public class TutorialDescriptor : MonoBehaviour {
        [Header("Settings")]
        [SerializeField]
        private WorldSize worldSize;
        [SerializeField]
        private bool timeOfDayFrozen;
        [SerializeField]
        private int seed = -932308;
        [SerializeField]
        [Tooltip("The gameObject that is the UI partner to this tutorial")]
        private GameObject tutorialSequence;
        private TutorialSequence sequence;
        [SerializeField]
        private TutorialObjective[] objectives;
        /// <summary>
        /// Filled by InitObjectivesPanel; Dictionary.Add throws if the objectives array holds the
        /// same objective twice.
        /// </summary>
        private Dictionary<TutorialObjective, Toggle> toggles = new Dictionary<TutorialObjective, Toggle>();

        [Header("Prefab Settings")]
        [SerializeField]
        private GameObject objectiveCheckPrefab;
        [SerializeField]
        private AudioSource audioSource;
        [SerializeField]
        private GameObject objectivesPanel;
        private System.Random random;

        public void StartTutorial() {
            // Seeding from the fixed seed repeats the same child offsets on every run over the
            // same terrain; DisperseObjects needs the generator, so it is created first.
            random = new System.Random(seed);
            DisperseObjects();
            InitObjectivesPanel();
            tutorialSequence.SetActive(true);
            sequence = tutorialSequence.GetComponent<TutorialSequence>();
        }

        public void ApplySettings() {
            GameManager.WorldSize = worldSize;
            GameObject.FindObjectOfType<GameManager>().Seed = seed;
        }

        void Start() {
            StartTutorial();
            StartCoroutine(UpdateToggles());
        }

        private void InitObjectivesPanel() {
            objectivesPanel.SetActive(true);
            Transform mainPanel = objectivesPanel.transform.FindChildRecursive("Main", true);
            mainPanel.gameObject.DestroyChildren();

            foreach (var objective in objectives) {
                GameObject checkGO = Instantiate(objectiveCheckPrefab);
                checkGO.transform.SetParent(mainPanel, false);
                checkGO.transform.FindChildRecursive("Label", true).GetComponent<Text>().text = ObjectiveDefinitions.GetObjective(objective).Description;
                toggles.Add(objective, checkGO.GetComponentInChildren<Toggle>());
            }
        }

        IEnumerator UpdateToggles() {
            yield return null;

            foreach (var pair in toggles) {
                pair.Value.isOn = sequence.Objectives.Contains(pair.Key);
            }

            // While any box is unticked, a new run of this coroutine is started and the current
            // one ends, so the check repeats once per frame until every box is ticked.
            if (toggles.Any(t => !t.Value.isOn)) {
                StartCoroutine(UpdateToggles());
            } else {
                foreach (var toggle in toggles.Where(t => t.Value.isOn)) {
                    Destroy(toggle.Value.transform.parent.gameObject);
                }

                TutorialComplete();
            }
        }

        private void TutorialComplete() {
            GameManager manager = FindObjectOfType<GameManager>();

            // Passes 0 to the pause setter, then shows ExitPanel and hides the task bar, mode text
            // and speed controls.
            manager.SetGameSpeedPaused(0);
            manager.MainCanvas.transform.FindChildRecursive("ExitPanel", true).gameObject.SetActive(true);
            manager.MainCanvas.transform.FindChildRecursive("TaskBar", true).gameObject.SetActive(false);
            manager.MainCanvas.transform.FindChildRecursive("ModeText", true).gameObject.SetActive(false);
            manager.MainCanvas.transform.FindChildRecursive("SpeedControls", true).gameObject.SetActive(false);
        }

        private void DisperseObjects() {
            int tutorialArea = 8;
            // Searches from radius 4 up to 63 for a centre whose 9 by 9 surrounding columns
            // (squareArea 8 gives offsets -4 to 4) stay within 4 blocks of its height.
            Coordinate spawnArea = FindSpawnArea(4, 64, tutorialArea, 4);

            foreach (Transform child in transform) {
                int t2 = tutorialArea / 2;
                // With tutorialArea 8, t2 is 4 and random.Next(8) gives 0 to 7, so each child
                // lands at an X and Z offset from -4 to 3 around the spawn centre.
                var randomSpawn = spawnArea + new Coordinate(-t2 + random.Next(tutorialArea), 200, -t2 + random.Next(tutorialArea));
                // Only X and Z matter here: the out value replaces randomSpawn with that column's
                // top terrain block, and one step up sets the child just above it.
                HelperMethods.FindTopTerrainBlock(randomSpawn.X, randomSpawn.Z, out randomSpawn);
                randomSpawn += Coordinate.Up;

                child.position = randomSpawn.ToVector3();
            }
        }

        /// <summary>
        /// Grows a square search radius around the origin until a column passes every check, trying
        /// each square's columns nearest first and always skipping the origin column. A candidate
        /// needs a top block at Y 16 or higher, of category Grass, Dirt, DirtyGrass or Default, and
        /// every column in its squareArea square within maxHeightDeviation of it.
        /// </summary>
        private Coordinate FindSpawnArea(int startingSearchRadius, int maxSearchRadius, int squareArea, int maxHeightDeviation) {
            int searchRadius = startingSearchRadius;
            Coordinate midPointPos = Coordinate.Zero;
            bool foundSomething = false;
            do {
                bool meetsConditions = true;

                Coordinate min = new Coordinate(-searchRadius, 0, -searchRadius);
                Coordinate max = new Coordinate(searchRadius, 0, searchRadius);

                foreach (var p in new CubicIterator(min, max).OrderBy(c => c.LengthSquared())) {
                    if (p.X == 0 && p.Z == 0) continue;

                    meetsConditions = true;
                    HelperMethods.FindTopTerrainBlock(p.X, p.Z, out midPointPos);
                    if (midPointPos.Y < 16) {
                        continue;
                    } else if (!Engine.BlockManager[Engine.TerrainEntity[midPointPos].ID].Category.In("Grass", "Dirt", "DirtyGrass", "Default")) {
                        continue;
                    }

                    for (int x = -squareArea / 2; x <= squareArea / 2; x++) {
                        for (int z = -squareArea / 2; z <= squareArea / 2; z++) {
                            if (p.X + x == 0 && p.Z + z == 0) continue;

                            Coordinate surrPos;
                            HelperMethods.FindTopTerrainBlock(p.X + x, p.Z + z, out surrPos);
                            if (Mathf.Abs(surrPos.Y - midPointPos.Y) > maxHeightDeviation) {
                                meetsConditions = false;
                                break;
                            }
                        }

                        if (!meetsConditions) {
                            break;
                        }
                    }

                    if (meetsConditions) {
                        foundSomething = true;
                        break;
                    }
                }

                if (meetsConditions && foundSomething) break;

                searchRadius++;
            }
            while (searchRadius < maxSearchRadius);

            // With no candidate found, falls back to the top block of column 0,0.
            if (!foundSomething) {
                Debug.Log("Could not find Pos, Defaulting to 0,0,0");
                HelperMethods.FindTopTerrainBlock(0, 0, out midPointPos);
            }

            return midPointPos + Coordinate.Up;
        }
    }
}
