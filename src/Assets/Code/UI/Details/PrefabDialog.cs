/*
 * Save collects the tracker's block changes with a non-zero id and each tracked object that has
 * ObjectDetails, and writes them with the name as indented JSON. It then starts a coroutine that
 * renders the thumbnail camera and writes its pixels as a PNG. Clear sets those same blocks to id
 * 0 and empties both trackers.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Assets.Code.BuildingEditor;
using Assets.Code.Entities;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Assets.Code.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.Details
{
    /// <summary>
    /// The prefab editor's design dialog: saves what was built as a design
    /// (design.dat and thumbnail.png under GameSettings.PrefabSaveRoot), and clears the editor for a new design.
    /// </summary>
    public class PrefabDialog : MonoBehaviour
    {
        [SerializeField]
        private InputField nameInput;
        [SerializeField]
        private Camera thumbnailCamera;

        /// <summary>
        /// Removes every block and object built in the editor
        /// </summary>
        public static void Clear()
        {
            var terrain = Engine.TerrainEntity;
            // Changes that already hold id 0 are skipped, since they have the value written here.
            foreach (var change in terrain.BlockTracker.GetChanges().Where(c => c.id != 0))
            {
                terrain[change.location] = new Block(0);
                // Each location is refreshed on its own, with the same start and end coordinate.
                terrain.FinishedModifying(change.location, change.location, UpdateInfo.Delta);
            }

            // Cleared after the loop, because the loop reads its changes.
            terrain.BlockTracker.Clear();
            Engine.ObjectTracker.ClearObjects();
        }

        public void Save()
        {
            // A missing field or blank text falls back to "Design".
            var designName = nameInput != null ? nameInput.text.Trim() : string.Empty;
            if (string.IsNullOrEmpty(designName))
                designName = "Design";

            // Splitting on invalid filename characters and joining the pieces drops them, so "a/b"
            // becomes "ab". CreateDirectory does nothing if the folder exists, so saving under the
            // same name overwrites that design.
            var folder = GameSettings.PrefabSaveRoot + "/" + string.Concat(designName.Split(Path.GetInvalidFileNameChars()));
            Directory.CreateDirectory(folder);

            var blocks = Engine.TerrainEntity.BlockTracker.GetChanges().Where(c => c.id != 0).ToArray();
            // Each object is stored by the BlockID of its ObjectName definition, its rounded
            // position, and its yaw rounded to a whole degree, so 89.6 becomes 90.
            var objects = Engine.ObjectTracker.TrackedObjects
                .Where(g => g != null && g.GetComponent<ObjectDetails>() != null)
                .Select(g => new PrefabObject
                {
                    ID = Engine.BlockManager.GetDefinition(g.GetComponent<ObjectDetails>().ObjectName).BlockID,
                    Position = g.transform.position.VectorMidPointRound().ToCoordinate(),
                    Rotation = (int)System.Math.Round(g.FindRotationPoint().rotation.eulerAngles.y)
                })
                .ToArray();

            var design = new JObject
            {
                ["Name"] = designName,
                ["Blocks"] = JArray.FromObject(blocks, JsonHelpers.jsonSerializer),
                ["Objects"] = JArray.FromObject(objects, JsonHelpers.jsonSerializer)
            };
            File.WriteAllText(folder + "/design.dat", design.ToString(Formatting.Indented));
            StartCoroutine(SaveThumbnail(folder));
        }

        private IEnumerator SaveThumbnail(string folder)
        {
            Texture2D png;
            if (thumbnailCamera != null && thumbnailCamera.targetTexture != null)
            {
                var target = thumbnailCamera.targetTexture;
                thumbnailCamera.Render();
                // Waits for the end of the frame so that rendering has finished before the pixels
                // are read.
                yield return new WaitForEndOfFrame();

                // ReadPixels copies from RenderTexture.active, so the target is made active for
                // the read and unset afterwards.
                RenderTexture.active = target;
                png = new Texture2D(target.width, target.height, TextureFormat.ARGB32, false);
                png.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0, false);
                RenderTexture.active = null;
            }
            else
            {
                // With no camera or no target texture, a 64 by 64 texture with nothing drawn on it
                // is saved instead.
                png = new Texture2D(64, 64, TextureFormat.ARGB32, false);
            }

            File.WriteAllBytes(folder + "/thumbnail.png", png.EncodeToPNG());
        }
    }
}
