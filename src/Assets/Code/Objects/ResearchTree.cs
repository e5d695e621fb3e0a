/*
 * Tracks research time per category and unlocks craftable objects in batches, where each batch is
 * every still-locked object in the category that shares the lowest ResearchPriority. DoResearch
 * adds elapsed time for the active category. When the total reaches the summed
 * ResearchTimeToUnlock of the current batch, UnlockObjects adds the batch's names to
 * _unlockedResearch and the counter resets. Start builds the ObjectDetails cache from
 * Engine.ObjectManager, and the research queries all read that cache. Before serialization the
 * per-category times are copied into an array, and after deserialization they are copied back into
 * the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Assets.Code.Forge;
using Assets.Code.Persistence;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using UnityEngine;

namespace Assets.Code.Objects
{
    public class ResearchTree : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened instance is the one Instance returns.
        /// </summary>
        private static ResearchTree _instance;
        
        [SerializeField]
        private List<string> _unlockedResearch = new List<string>();

        [SerializeField]
        private ResearchCategory _activeCategory;
        /// <summary>
        /// Holds time spent on the current batch only. It goes back to 0 on each unlock and is
        /// persisted through _serializedResearch, not directly.
        /// </summary>
        private Dictionary<ResearchCategory, float> _elapsedResearch = new Dictionary<ResearchCategory, float>();

        /// <summary>
        /// Filled in Start. The LINQ queries over it fail if they run before Start.
        /// </summary>
        private HashSet<ObjectDetails> _objectDetailsCache;

        [SerializeField]
        private KeyValuePair<ResearchCategory, float>[] _serializedResearch;

        public static ResearchTree Instance
        {
            get { return _instance; }
        }

        public ResearchCategory ActiveCategory
        {
            get { return _activeCategory; }
        }


        public event Action OnResearchPerformed;

        [OnSerializing]
        public void OnBeforeSerialize(StreamingContext context)
        {
            _serializedResearch = _elapsedResearch.ToArray();
        }

        [OnLateDeserialized]
        public void OnLateDeserialize(StreamingContext context)
        {
            // The dictionary is replaced only when a snapshot was present; otherwise the existing
            // contents are kept.
            if (_serializedResearch != null)
            {
                _elapsedResearch = _serializedResearch.ToDictionary(s => s.Key, s => s.Value);
            }
        }

        private void Awake()
        {
            _instance = this;
        }

        private void Start()
        {
            _objectDetailsCache = new HashSet<ObjectDetails>(Engine.ObjectManager.ObjectDatabase.Values.Select(o => o.GetComponent<ObjectDetails>()));
        }

        internal bool IsResearchComplete()
        {
            // None counts as complete; otherwise the result is true once the active category has
            // no locked objects left.
            return _activeCategory == ResearchCategory.None || IsResearchComplete(_activeCategory);
        }

        public void DoResearch(float timeElapsed)
        {
            if (_activeCategory == ResearchCategory.None)
            {
                return;
            }
            var researchCategory = _activeCategory;

            // Returns early when the category has nothing left to unlock. The active category is
            // not cleared here.
            if (GetLockedResearchObject(researchCategory) == null)
            {
                return;
            }

            var elapsed = 0f;
            // On a miss, elapsed stays 0 and an entry is created for the category.
            if (!_elapsedResearch.TryGetValue(researchCategory, out elapsed))
            {
                _elapsedResearch.Add(researchCategory, 0);
            }
            elapsed += timeElapsed;

            // Example: a batch costs 5 (times 2 and 3 at priority 1), 4 is stored and 1.5 arrives,
            // so 5.5 >= 5. Both objects unlock and the counter resets to 0, which drops the 0.5
            // overflow.
            if (IsResearchComplete(researchCategory, elapsed))
            {
                UnlockObjects(researchCategory);
                _elapsedResearch[researchCategory] = 0;
            }
            else
            {
                _elapsedResearch[researchCategory] = elapsed;
            }

            // Raised on every call that passes both early returns, whether or not anything was
            // unlocked.
            if (OnResearchPerformed != null)
            {
                OnResearchPerformed();
            }
        }

        internal bool IsResearchComplete(ResearchCategory researchCategory)
        {
            // The total is 0 when no locked objects remain, and also when the locked batch's times
            // sum to 0.
            return ComputeTotalResearchTime(researchCategory) == 0;
        }

        private void UnlockObjects(ResearchCategory category)
        {
            // Lazy query. GroupBy buffers its groups when First runs, so adding names in the loop
            // below does not change the batch being iterated.
            var locked = _objectDetailsCache
                .Where(o => o.ResearchCategory == category)
                .Where(o => !_unlockedResearch.Contains(o.ObjectName));

            if (!locked.Any())
            {
                Debug.Log("Attempt to unlock null object for research category: " + category);
                return;
            }

            // select the lowest prio
            var lowestPrio = locked
                .GroupBy(o => o.ResearchPriority)
                .OrderBy(o => o.Key).First();
            foreach (var lowest in lowestPrio)
            {
                _unlockedResearch.Add(lowest.ObjectName);
                Debug.Log("Unlocked [" + lowest.ObjectName + "]");

                ChatController.Instance.DisplayMessage(MessageImportance.Informational, "Research completed. " + lowest.FriendlyName + " can now be crafted!");
            }

            // Re-checked after the batch unlocks, so the active category is cleared as soon as its
            // last batch completes.
            if (GetLockedResearchObject(category) == null)
            {
                _activeCategory = ResearchCategory.None;

                Debug.Log("Research [" + category + "] Completed");
                ChatController.Instance.DisplayMessage(MessageImportance.Informational, "Research for " + category + " is now complete!");
            }
        }


        public bool IsResearchComplete(ResearchCategory category, float elapsed)
        {
            // when the amount of elapsed time for the current research category
            //  exceeds the amount remaining, return true
            var hours = ComputeTotalResearchTime(category);
            // When nothing is locked, hours is 0, so any non-negative elapsed counts as complete.
            return elapsed >= hours;
        }

        private float ComputeTotalResearchTime(ResearchCategory category)
        {
            var locked = _objectDetailsCache
                .Where(o => o.ResearchCategory == category)
                .Where(o => !_unlockedResearch.Contains(o.ObjectName));

            if (!locked.Any())
                return 0f;

            // Picks the same batch as UnlockObjects. Example: locked priorities 1, 1, 2 with times
            // 2, 3, 10 give a cost of 5.
            var lowestPrio = locked
                .GroupBy(o => o.ResearchPriority)
                .OrderBy(o => o.Key).First();

            return lowestPrio
                .Sum(o => o.ResearchTimeToUnlock);
        }

        private ObjectDetails GetLockedResearchObject(ResearchCategory category)
        {
            var objectDetailsForCategory = _objectDetailsCache
                .Where(o => o.ResearchCategory == category);

            var nextInCategory = objectDetailsForCategory
                .Where(o => !_unlockedResearch.Contains(o.ObjectName));

            // Returns one lowest-priority locked object, or null; callers use it only as an
            // "anything left" test.
            return nextInCategory.OrderBy(o => o.ResearchPriority)
                .FirstOrDefault();
        }

        public IEnumerable<KeyValuePair<string, float>> GetAllResearchStatus()
        {
            var categories = (ResearchCategory[])Enum.GetValues(typeof(ResearchCategory));
            foreach (var c in categories)
            {
                // None and Water are left out of the report, so IsAllResearchComplete ignores them
                // too.
                if (c == ResearchCategory.None || c == ResearchCategory.Water)
                {
                    continue;
                }

                if (_elapsedResearch.ContainsKey(c))
                {
                    var elapsed = _elapsedResearch[c];
                    var totalResearch = ComputeTotalResearchTime(c);

                    // Fraction of the current batch done: elapsed 2 of 5 gives 0.4. A category
                    // with nothing locked gives 1. A category with no dictionary entry reports 0
                    // even when fully unlocked.
                    var pct = totalResearch == 0 ? 1 : elapsed / totalResearch;
                    pct = Mathf.Clamp01(pct);
                    yield return new KeyValuePair<string, float>(c.ToString(), pct);
                }
                else
                {
                    yield return new KeyValuePair<string, float>(c.ToString(), 0);
                }
            }
        }

        public void SetActiveCategory(string category)
        {
            _activeCategory = GetCategory(category);
        }

        public static ResearchCategory GetCategory(string category)
        {
            // Enum.Parse is case-sensitive and throws ArgumentException for a name that is not
            // defined.
            return (ResearchCategory)Enum.Parse(typeof(ResearchCategory), category);
        }

        public bool IsResearched(string objectName)
        {
            // True when the name was unlocked, or when the object found through the key from
            // Engine.BlockManager.CreateBlock has category None.
            return _unlockedResearch.Contains(objectName) ||
                   Engine.ObjectManager.ObjectDatabase[Engine.BlockManager.CreateBlock(objectName)].GetComponent<ObjectDetails>().ResearchCategory == ResearchCategory.None;
        }

        public bool IsAllResearchComplete()
        {
            // Only categories with an elapsed entry can reach 1, which is why UnlockAllCheat seeds
            // entries.
            return GetAllResearchStatus().All(r => r.Value == 1);
        }

        public void UnlockAllCheat()
        {
            var categories = (ResearchCategory[])Enum.GetValues(typeof(ResearchCategory));
            foreach (var c in categories)
            {
                if (c == ResearchCategory.None)
                {
                    continue;
                }

                if (!_elapsedResearch.ContainsKey(c))
                {
                    // Seeding an entry makes GetAllResearchStatus compute a percentage instead of
                    // reporting 0.
                    _elapsedResearch.Add(c, 1);
                }

                // Each UnlockObjects call unlocks one priority batch, so the loop runs once per
                // remaining batch.
                while (!IsResearchComplete(c))
                {
                    UnlockObjects(c);
                }
                     
            }
        }

        /// <summary>
        /// Returns every locked object at the lowest priority, or null when none are locked.
        /// </summary>
        private ObjectDetails[] GetCurrentResearchItems(ResearchCategory category)
        {
            var objectDetailsForCategory = _objectDetailsCache
                .Where(o => o.ResearchCategory == category);

            var nextInCategory = objectDetailsForCategory
                .Where(o => !_unlockedResearch.Contains(o.ObjectName));

            if (!nextInCategory.Any())
            {
                return null;
            }

            var nextPrio = nextInCategory
                .GroupBy(o => o.ResearchPriority);

            var lowestPrio = nextPrio.OrderBy(o => o.Key).First();

            return nextPrio.Where(g => g.Key == lowestPrio.Key)
                .SelectMany(g => g).ToArray();
        }

        public IEnumerable<KeyValuePair<string, float>> GetResearchReport(ResearchCategory researchCategory)
        {
            // Despite its name, this holds the total time cost of the current batch.
            var researchElapsed = ComputeTotalResearchTime(researchCategory);
            var currentObjects = GetCurrentResearchItems(researchCategory);

            var pct = 0f;
            if (_elapsedResearch.ContainsKey(researchCategory))
            {
                var elapsed = _elapsedResearch[researchCategory];
                pct = elapsed / researchElapsed;
            }

            // Yields one entry per object in the category, in priority order: 1 for unlocked
            // objects, the batch fraction for the current batch, and 0 for later batches. When
            // currentObjects is null, every object in the category is unlocked, so Contains is
            // never reached.
            foreach (var objectDetails in _objectDetailsCache.OrderBy(d => d.ResearchPriority))
            {
                if (objectDetails.ResearchCategory != researchCategory)
                {
                    continue;
                }

                // completed
                if (_unlockedResearch.Contains(objectDetails.ObjectName))
                {
                    yield return new KeyValuePair<string, float>(objectDetails.ObjectName, 1);
                    continue;
                }

                // in progress
                if (currentObjects.Contains(objectDetails))
                {
                    yield return new KeyValuePair<string, float>(objectDetails.ObjectName, pct);
                    continue;
                }

                // not started
                yield return new KeyValuePair<string, float>(objectDetails.ObjectName, 0);
            }
        }
    }
}
