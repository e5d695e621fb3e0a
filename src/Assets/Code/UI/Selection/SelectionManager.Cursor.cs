using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.UI.Selection
{
    public partial class SelectionManager
    {
        // Where the cursor points while the selection is being scaled: across the selection's floor,
        // or, in the second pass of a wall, up and down the column above the selection's end.
        private bool ComputeWorldCursor(out Coordinate hit)
        {
            var ray = Controls.Instance.CurrentCamera.ScreenPointToRay(Input.mousePosition);
            var start = selectionRange.Start;

            if (selectionStyle == SelectionStyle.Wall && selectionPass == SelectionPass.Second)
            {
                // vertical plane through the end block, facing the camera
                var end = selectionRange.End;
                // The plane normal is the ray's horizontal direction, so the plane stands vertical
                // and faces the camera. When looking almost straight up or down, facing is near
                // zero and the ray is rejected.
                var normal = new Vector3(ray.direction.x, 0f, ray.direction.z);
                var facing = Vector3.Dot(ray.direction, normal);
                // t is the ray distance to the plane through the end block's centre. A value of 0
                // or less means the plane is behind the camera.
                var t = facing > 0.0001f ? Vector3.Dot(end.ToVector3() + HelperMethods.HalfVector3 - ray.origin, normal) / facing : -1f;
                if (t <= 0f)
                {
                    hit = end;
                    return false;
                }

                var y = Mathf.FloorToInt((ray.origin + ray.direction * t).y);
                // y is clamped at 0 so the column never reaches below the bottom of the world.
                hit = new Coordinate(end.X, Mathf.Max(0, y), end.Z);
                return true;
            }

            // horizontal plane through the middle of the first block
            var d = ray.direction.y != 0f ? (start.Y + 0.5f - ray.origin.y) / ray.direction.y : -1f;
            if (d <= 0f)
            {
                hit = start;
                return false;
            }

            var p = ray.origin + ray.direction * d;
            // Y is kept at start.Y, so scaling in this pass never changes the layer.
            hit = new Coordinate(Mathf.FloorToInt(p.x), start.Y, Mathf.FloorToInt(p.z));
            return true;
        }
    }
}
