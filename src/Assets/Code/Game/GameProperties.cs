/*
 * Holds tunable bee movement, population and pathfinding values as a scene component. It can also
 * clear every bee by telling each Beehive in the scene to despawn its bees.
 */
using Assets.Code.Animals;
using Assets.Code.Entities;
using UnityEngine;

namespace Assets.Code.Game
{
    public class GameProperties : MonoBehaviour
    {
        public float BeeTurnSpeed = 2.0f;
        public float BeeHuntRange = 5f;
        public float BeeAccelerationRate = 2.5f;
        public float BeeMinSpeed = 2f;
        public float BeeMaxSpeed = 7f;
        public int GlobalBeeLimit = 50;
        public int GlobalApiaryBeeLimit = 50;
        public int PathfindingIterationsPerTick = 20;

        public void DestroyAllBees()
        {
            // Searches the loaded scene, so the cost grows with the scene's object count.
            var beehives = FindObjectsOfType<Beehive>();

            foreach (var beehive in beehives)
            {
                beehive.DespawnBees();
            }
        }
    }
}
