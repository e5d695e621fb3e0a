/*
 * Each emitter releases wisps at its own position during the night hours of a TOD_Sky found in the
 * scene, waiting a random 5 to 120 seconds between releases. It destroys all of its wisps when the
 * day window starts or when the emitter itself is destroyed. A static counter shared by all
 * emitters stops releases once 10 wisps exist. The sky reference and both wisp prefabs are looked
 * up once and kept in statics.
 */
using UnityEngine;
using Random = UnityEngine.Random;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Utility;
using System.Collections.Generic;

namespace Assets.Code.Animals
{
    public class WispEmitter : MonoBehaviour
    {
        private static GameObject purpleWispPrefab = null;
        private static GameObject greenWispPrefab = null;

        private const int GLOBAL_WISP_LIMIT = 10;
        /// <summary>
        /// Live wisp count across all emitters; SpawnWisp raises it and DespawnWisps lowers it by
        /// the emitter's own list size.
        /// </summary>
        private static int s_wispCount = 0;

        private const float WISP_MIN_SPEED = 5.0f;
        private const float WISP_MAX_SPEED = 15.0f;
        private const float WISP_PULSE_RATE = 2.0f;
        private const float WISP_ACCELERATION_RATE = 2.5f;

        private const float WISP_RELEASE_MIN_TIME = 5.0f;
        private const float WISP_RELEASE_MAX_TIME = 120.0f;

        private const float END_HOUR = 5.0f;
        private const float START_HOUR = 20.0f;

        /// <summary>
        /// If no TOD_Sky is found, Update does nothing and no wisps are ever released.
        /// </summary>
        private static TOD_Sky timeOfDay = null;
        private GameObject wispPrefab;

        private float wispReleaseTarget;
        private float elapsed;

        private List<GameObject> wisps = new List<GameObject>();


        void Awake()
        {
            if (timeOfDay == null)
            {
                timeOfDay = FindObjectOfType<TOD_Sky>();
            }

            if (purpleWispPrefab == null)
            {
                purpleWispPrefab = Resources.Load<GameObject>("WispPurple");
                greenWispPrefab = Resources.Load<GameObject>("WispGreen");
            }

            // Each emitter picks one of the two wisp colours once and keeps it for its lifetime.
            wispPrefab = HelperMethods.Random.Next(0, 2) == 1 ? purpleWispPrefab : greenWispPrefab;
            // Drawn once, so each emitter keeps the same release interval for its whole lifetime.
            wispReleaseTarget = HelperMethods.Random.NextFloat(WISP_RELEASE_MIN_TIME, WISP_RELEASE_MAX_TIME);
        }

        void Update()
        {
            if (timeOfDay != null)
            {
                // Hours from 5 to 20 inclusive count as day; at hour 22 or 3, for example, wisps
                // may be released.
                if (timeOfDay.Cycle.Hour >= END_HOUR && timeOfDay.Cycle.Hour <= START_HOUR)
                {
                    DespawnWisps();
                }
                else
                {
                    // While the global cap is reached, this emitter's timer stops advancing as
                    // well.
                    if (s_wispCount >= GLOBAL_WISP_LIMIT)
                    {
                        return;
                    }

                    elapsed += Time.deltaTime;

                    if (elapsed >= wispReleaseTarget)
                    {
                        elapsed = 0.0f;
                        SpawnWisp();
                    }
                }
            }
        }

        private void SpawnWisp()
        {
            GameObject wisp = (GameObject)Instantiate(wispPrefab);
            wisp.transform.position = transform.position;

            WispSteering steer = wisp.GetComponent<WispSteering>();

            // Each parameter is scaled by its own random factor between 0.75 and 1.25; for
            // example, the maximum speed of 15 becomes 11.25 to 18.75.
            float acc = WISP_ACCELERATION_RATE * HelperMethods.Random.NextFloat(0.75f, 1.25f);
            float min = WISP_MIN_SPEED * HelperMethods.Random.NextFloat(0.75f, 1.25f);
            float max = WISP_MAX_SPEED * HelperMethods.Random.NextFloat(0.75f, 1.25f);
            float pulse = WISP_PULSE_RATE * HelperMethods.Random.NextFloat(0.75f, 1.25f);

            steer.Setup(acc, min, max, pulse);
            ++s_wispCount;
            wisps.Add(wisp);
            RendererManager.Instance.Track(wisp);
        }

        private void DespawnWisps()
        {
            if (wisps.Count > 0)
            {
                // Only this emitter's wisps are subtracted from the shared count, so other
                // emitters' wisps still count toward the cap.
                s_wispCount -= wisps.Count;
                wisps.ForEach(RendererManager.Instance.UnTrack);
                wisps.ForEach(Destroy);
                wisps.Clear();
            }
        }

        /// <summary>
        /// Destroying the emitter also removes its wisps and their share of the global count.
        /// </summary>
        void OnDestroy()
        {
            DespawnWisps();
        }
    }
}
