using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Objects
{
    /// <summary>
    /// The tool prefabs (each with a Tool component) kin can carry.
    /// </summary>
    public class ToolRegister : MonoBehaviour
    {
        public List<GameObject> Tools = new List<GameObject>();
    }
}
