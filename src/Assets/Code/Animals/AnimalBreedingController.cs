/*
 * Runs a female animal's breeding cycle each frame. Every 10 seconds, while she is an adult and
 * not expecting, she looks for an adult male of her type in the same zone within her sight radius.
 * If one is found and the world's animal count is under the cap, she becomes expecting. After
 * breedingSeconds of expecting she rests for restSeconds and, if still under the cap, a young is
 * spawned over the network at her position and in her zone. Status reports the same stages as
 * text.
 */
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Utility;
using BeardedManStudios.Network;
using UnityEngine;

namespace Assets.Code.Animals
{
    /// <summary>
    /// Lets an adult female animal breed: with an adult male of her kind in sight she expects young,
    /// and after the breeding time a youngster is born beside her (while the world is under its animal cap).
    /// </summary>
    public class AnimalBreedingController : MonoBehaviour
    {
        [SerializeField]
        private GameObject youngPrefab;
        [SerializeField]
        private float breedingSeconds = 1200f;
        [SerializeField]
        private float restSeconds = 600f;
        /// <summary>
        /// Seconds spent expecting so far; reset to 0 at birth, and Status shows it as a
        /// percentage, e.g. 600 of 1200 gives 50%.
        /// </summary>
        [SerializeField]
        private float elapsed;
        [SerializeField]
        private bool expecting;
        /// <summary>
        /// Seconds left of the rest after a birth; while above 0, Update only counts it down.
        /// </summary>
        [SerializeField]
        private float resting;

        private AnimalInfo info;
        private float checkTimer;

        public string Status
        {
            get
            {
                if (!enabled) return "Not breeding";
                if (!Info.Adult) return "Too young to breed";
                if (Info.Gender != Gender.Female) return "Ready to breed";
                if (expecting) return "Expecting young (" + (int)(100 * elapsed / breedingSeconds) + "%)";
                if (resting > 0f) return "Recently gave birth";
                if (AtCap) return "Too many animals in the world";
                return "Looking for a mate";
            }
        }

        private AnimalInfo Info
        {
            get { return info ?? (info = GetComponent<AnimalInfo>()); }
        }

        private static bool AtCap
        {
            // The cap counts every tracked animal, of any type; it is checked both when she
            // becomes expecting and again at the moment of birth.
            get { return AnimalInfo.AllAnimals.Count >= Engine.GameManager.GetAnimalCap(); }
        }

        private void Update()
        {
            if (!Info.Adult || Info.Gender != Gender.Female || youngPrefab == null)
                return;

            if (resting > 0f)
            {
                resting -= Time.deltaTime;
                return;
            }

            if (!expecting)
            {
                checkTimer += Time.deltaTime;
                if (checkTimer >= 10f)
                {
                    checkTimer = 0f;
                    expecting = !AtCap && HasMateInSight();
                }

                return;
            }

            elapsed += Time.deltaTime;
            if (elapsed >= breedingSeconds)
            {
                elapsed = 0f;
                expecting = false;
                // The rest starts even when the cap blocks the birth, so a blocked birth still
                // costs a full cycle.
                resting = restSeconds;
                if (!AtCap)
                    GiveBirth();
            }
        }

        private bool HasMateInSight()
        {
            var range = Info.SightRadius * Info.SightRadius;
            return AnimalInfo.AllAnimals.Any(a =>
                a.Value != null && a.Value != Info &&
                a.Key == Info.AnimalType &&
                a.Value.Adult && a.Value.Gender == Gender.Male &&
                a.Value.AssignedZone == Info.AssignedZone &&
                (a.Value.transform.position - transform.position).sqrMagnitude <= range);
        }

        private void GiveBirth()
        {
            var position = transform.position;
            var zone = Info.AssignedZone;
            Networking.Instantiate(youngPrefab, NetworkReceivers.AllBuffered, (s) =>
            {
                var young = s.gameObject;
                young.transform.position = position;
                var youngInfo = young.GetComponent<AnimalInfo>();
                if (youngInfo != null)
                    youngInfo.AssignedZone = zone;
                Engine.ObjectTracker.TrackObject(young);
            });
        }
    }
}
