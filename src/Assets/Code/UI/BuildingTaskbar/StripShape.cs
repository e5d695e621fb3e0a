/*
 * Provides WallShape's behaviour unchanged under its own type, adding only an empty constructor.
 */
using Assets.Code.BlockData;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Code.UI.BuildingTaskbar
{
    public class StripShape : WallShape
    {
        public StripShape()
        {
        }
    }
}
