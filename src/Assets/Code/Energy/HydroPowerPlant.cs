/*
 * Every 10 seconds, sets the sibling EnergyProducer's GenerationRate to 1 if any terrain cell at
 * offsets between -One and One from this position is named Ocean, and to 0 otherwise. It also
 * shows waterWarning whenever the rate is 0.
 */
using Assets.Code.Library;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Energy
{
    class HydroPowerPlant : MonoBehaviour
    {
        [SerializeField] private GameObject waterWarning;

        private EnergyProducer producer;
        private float _elapsed;

        void Awake()
        {
            producer = GetComponent<EnergyProducer>();
        }

        void Update()
        {
            _elapsed += Time.deltaTime;
            // Until the first check after 10 seconds, GenerationRate keeps its starting value.
            if (_elapsed >= 10)
            {
                _elapsed = 0;

                producer.GenerationRate = IsNearWater();
                waterWarning.SetActive(producer.GenerationRate == 0);
            }
        }

        private float IsNearWater()
        {
            // Offsets from -One to One around the plant's own coordinate; the first Ocean cell
            // found ends the search.
            var radius = new CubicIterator(-Coordinate.One, Coordinate.One);
            foreach (var pos in radius)
            {
                if (Engine.TerrainEntity[pos + transform.position.ToCoordinate()].GetDefinition().Name == "Ocean")
                    return 1;
            }

            return 0;
        }
    }
}
