/*
 * Pairs a plant's GameObject with a block Coordinate; the constructor sets both public fields,
 * which callers can still change later.
 */
using Assets.Code.BlockData;
using UnityEngine;

namespace Assets.Code.Plants
{
   public class Planter
   {
       public GameObject Plant;
       public Coordinate Location;

       public Planter(GameObject plant, Coordinate location)
       {
           Plant = plant;
           Location = location;
       }
   }
}
