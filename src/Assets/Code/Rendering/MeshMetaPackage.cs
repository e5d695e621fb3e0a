/*
 * Plain data holder pairing an update kind, coordinate range and material with a list of
 * GameObjects.
 */
using Assets.Code.Entities;
using Assets.Code.Utility;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Rendering
{
    public class MeshMetaPackage
    {
        public UpdateInfo MeshType;
        public CoordinateRange Range;

        public Material Material;

        public List<GameObject> MeshGOs;
    }
}
