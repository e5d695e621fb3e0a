/*
 * Makes an idle animal graze now and then: on a randomized timer it looks straight down from its
 * mouth for a grass block and queues an eat action that targets it. While that action runs, the
 * component disables itself. The action's finish handler records an Idle action and re-enables the
 * component, which keeps Update from creating another eat command in the meantime.
 */
using Assets.Code.Attributes;
using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Library;
using Assets.Code.Utility;
using System;
using UnityEngine;

namespace Assets.Code.Behaviour
{
    //Animals will try to eat grass
    public class RandomEat : MonoBehaviour
    {
        private ActionsTaken actionsTakenComponent;
        private CommandQueue commandQueue;

        //prefab for command target
        private GameObject genericTargetPrefab;

        //Command target
        private GameObject commandHolder;
        private float randomTime;

        //Mouth object
        private Transform mouthTransform;

        void Awake()
        {

            commandQueue = GetComponent<CommandQueue>();
            actionsTakenComponent = GetComponent<ActionsTaken>();

            genericTargetPrefab = Resources.Load<GameObject>("Command Target");


            //Give this animal some variation
            randomTime = (float)HelperMethods.Random.NextDouble() * 2f;

            // Per-animal extra delay between 5 and 17 seconds; with the 1-second base in Update,
            // checks happen every 6 to 18 seconds.
            randomTime = 5f + ((float)HelperMethods.Random.NextDouble() * 12f);

            // The downward ray in Update starts at this child's position.
            mouthTransform = gameObject.FindChild("Mouth", true);
        }
        private float elapsed = 0f;
        private int rnd = 0;
        // Update is called once per frame
        void Update()
        {

            // While the dev console freezes animals, the timer does not advance, so the wait
            // resumes where it stopped.
            if (Engine.DevConsole != null && Engine.DevConsole.FrozenAnimals)
            {
                return;
            }

            elapsed += Time.deltaTime;


            if (elapsed >= 1f + randomTime)
            {

                elapsed = 0f;

                // Next(0, 2) yields 0 or 1, giving an even chance to try eating at each check.
                rnd = HelperMethods.Random.Next(0, 2);

                if (rnd == 1)
                {
                    //Grab grass block underneath us

                    if (actionsTakenComponent.CurrentAction == string.Empty || actionsTakenComponent.CurrentAction == "Idle")
                    {
                        // Walks up to 5 cells straight down from the mouth; the first cell whose
                        // block definition is in the Grass category is chosen.
                        var blocks = Picking.GetCellsOnRay(new Ray(mouthTransform.position, Vector3.down), 5);

                        foreach (var block in blocks)
                        {

                            var rawBlock = Engine.TerrainEntity[block];
                            var blockDef = Engine.BlockManager[rawBlock.ID];
                            if (blockDef.Category == "Grass")
                            {
                                CreateEatCommand(block);
                                break;
                            }

                        }

                    }


                }


            }

        }

        private void CreateEatCommand(Coordinate coord)
        {

            //Create command target
            if (commandHolder == null)
            {
                // The target object is created once, parented to the animal, and reused for every
                // later eat command.
                commandHolder = Instantiate(genericTargetPrefab);
                commandHolder.name = "Eat Grass";
                commandHolder.transform.SetParent(this.transform);
            }

            commandHolder.transform.position = coord.ToVector3();

            var action = commandHolder.GetOrAddComponent<AnimalEatAction>();

            action.Reset();
            action.GrassBlockCoordinate = coord;
            action.GrassToDirt = true;

            // Disabling stops Update until the finish handler below re-enables it.
            this.enabled = false;

            var command = new Command(action, commandHolder);
            commandQueue.AddWork(command);

            action.ActionFinishedEvent += (a) =>
            {
                actionsTakenComponent.AddAction("Idle", false);
                this.enabled = true;
            };

        }
    }
}
