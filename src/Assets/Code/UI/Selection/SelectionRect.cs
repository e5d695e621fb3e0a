/*
 * Sizes and places a rectangle over the grid cells between two corner cells at height y.
 * SetPosition stores the corners in the serialized fields and recomputes the transform and size.
 * OnValidate feeds the inspector values back through the same path.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.Selection
{
    [ExecuteInEditMode]
    public class SelectionRect : MonoBehaviour
    {
        [Header("Settings")] [SerializeField] private int startX;
        [SerializeField] private int startZ;
        [SerializeField] private int endX;
        [SerializeField] private int endZ;
        [SerializeField] private int y;

        [Header("Config")] [SerializeField] private RectTransform rectSize;
        [SerializeField] private CanvasScaler thicknessScaler;

        public void OnValidate()
        {
            SetPosition(new Coordinate(startX, y, startZ), new Coordinate(endX, y, endZ));
        }

        public void SetPosition(Coordinate start, Coordinate end)
        {
            startX = start.X;
            startZ = start.Z;
            endX = end.X;
            endZ = end.Z;
            // The height comes from start only, and end.Y is ignored.
            y = start.Y;

            ComputePosition();
        }

        private void ComputePosition()
        {
            var startCoordinate = new Coordinate(startX, y, startZ);
            var endCoordinate = new Coordinate(endX, y, endZ);

            var min = Coordinate.Min(startCoordinate, endCoordinate);
            var max = Coordinate.Max(startCoordinate, endCoordinate);
            var size = max - min;
            // Adding one per axis counts both corner cells, so corners at X 2 and X 0 give a width
            // of 3.
            size = size + Coordinate.One;

            // Zeroing Y keeps the centre at height y instead of raising it by half a unit.
            size.Y = 0;

            transform.position = min.ToVector3() + size.ToVector3()/2;
            rectSize.sizeDelta = new Vector2(size.X, size.Z);
        }
    }
}
