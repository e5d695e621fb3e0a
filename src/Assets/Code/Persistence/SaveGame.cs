/*
 * Writes the current game into a folder as a JSON header (info.dat), a PNG thumbnail, and one JSON
 * file per entry in saveItems, each holding a tree of game objects and their components.
 * SaveToDisk only records a request; the work runs on a later LateUpdate through DoSave. DoSave
 * calls SaveHeader first, because it sets savePath, which SaveToJson and the thumbnail coroutine
 * both read. Each item is then written in ascending Order. SerializeGameObject recurses through
 * the hierarchy, writing object data through SerializeGameObjectData and component fields through
 * SerializeComponent, which sets the shared errorsOccured flag when a field fails.
 */
using Assets.Code.Commands.Actions;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.UI;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using GameManager = Assets.Code.Game.GameManager;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using UnityEngine;

namespace Assets.Code.Persistence
{
    internal class SaveGame : MonoBehaviour
    {
        /// <summary>
        /// Each entry supplies the root object to serialize, a Name that becomes the file name
        /// sg_&lt;Name&gt;.dat, and an Order that sets both the write order and the order of the
        /// header's Items list.
        /// </summary>
        public SaveItem[] saveItems;
        /// <summary>
        /// Its targetTexture must be assigned, because SaveThumbnail reads the texture's size and
        /// pixels; the camera is active only while a capture is in progress.
        /// </summary>
        public Camera screenshotCamera;

        /// <summary>
        /// Set by SaveHeader on each save and read afterwards by SaveToJson and SaveThumbnail, so
        /// it is null until the first save.
        /// </summary>
        private string savePath;
        /// <summary>
        /// Cleared at the start of each DoSave and set by SerializeComponent when a field cannot be
        /// written; it only chooses which log message DoSave prints.
        /// </summary>
        private bool errorsOccured;
        private bool saveNextUpdate;
        private string saveName;

        public string SavePath
        {
            get { return savePath; }
        }

        /// <summary>
        /// The flag is cleared before DoSave runs, so a save that throws is not retried on every
        /// following frame.
        /// </summary>
        private void LateUpdate()
        {
            if (saveNextUpdate)
            {
                saveNextUpdate = false;
                DoSave(saveName);
            }
        }

        /// <summary>
        /// Several calls before the next LateUpdate produce a single save under the last name
        /// passed.
        /// </summary>
        public void SaveToDisk(string saveName)
        {
            saveNextUpdate = true;
            this.saveName = saveName;
        }

        private void DoSave(string saveName)
        {
            errorsOccured = false;

            // Runs before anything is serialized, so the object state written below is the state
            // after deselection.
            Controls.Instance.DeselectHighlights();
            GameManager.SaveGameName = saveName;

            SaveHeader(saveName);

            // Uses the same ordering as the header's Items array, so the file list in info.dat
            // matches the order in which the files are written.
            foreach (var saveItem in saveItems.OrderBy(si => si.Order))
            {
                SaveToJson(saveItem);
            }

            if (errorsOccured)
            {
                DebugWindow.Log("Saved with errors");
            }
            else
            {
                DebugWindow.Log("Saved succesfully");
            }
        }

        /// <summary>
        /// Started from SaveHeader. The part before the yield runs inside StartCoroutine, and the
        /// rest runs at the end of the frame, after DoSave has written all JSON files. savePath is
        /// read at that later point.
        /// </summary>
        private IEnumerator SaveThumbnail()
        {
            screenshotCamera.gameObject.SetActive(true);

            screenshotCamera.Render();

            yield return new WaitForEndOfFrame();

            // ReadPixels copies from the active RenderTexture, so the camera's target must be made
            // active first; it is reset to null afterwards.
            RenderTexture.active = screenshotCamera.targetTexture;
            var png = new Texture2D(screenshotCamera.targetTexture.width, screenshotCamera.targetTexture.height, TextureFormat.ARGB32, false);
            png.ReadPixels(new Rect(0, 0, screenshotCamera.targetTexture.width, screenshotCamera.targetTexture.height), 0, 0, false);

            var bytes = png.EncodeToPNG();

            System.IO.File.WriteAllBytes(savePath + "/thumbnail.png", bytes);

            RenderTexture.active = null;
            screenshotCamera.gameObject.SetActive(false);
        }

        /// <summary>
        /// The header's Name keeps the name exactly as given, while the folder uses the stripped
        /// form; for example "a/b" is saved in folder "ab" with Name "a/b".
        /// </summary>
        private void SaveHeader(string saveName)
        {
            string nameWithSpaces = saveName;
            saveName = StripIllegalChars(saveName);

            savePath = GameSettings.SaveGameRoot + "/" + saveName;
            Directory.CreateDirectory(savePath);
            // Started before the header is written; the coroutine activates and renders the camera
            // straight away, then writes the PNG once the frame ends.
            StartCoroutine(SaveThumbnail());

            StringBuilder sb = new StringBuilder();
            using (TextWriter tw = new StringWriter(sb))
            {
                using (JsonWriter jsonWriter = new JsonTextWriter(tw))
                {
                    jsonWriter.Formatting = Formatting.Indented;

                    jsonWriter.WriteStartObject();

                    jsonWriter.WritePropertyName("Name");
                    jsonWriter.WriteValue(nameWithSpaces);

                    // Fixed version numbers are written into every header alongside the world
                    // settings that follow.
                    jsonWriter.WritePropertyName("MajorVersion");
                    jsonWriter.WriteValue(8);

                    jsonWriter.WritePropertyName("MinorVersion");
                    jsonWriter.WriteValue(0);

                    jsonWriter.WritePropertyName("BuildVersion");
                    jsonWriter.WriteValue(0);

                    jsonWriter.WritePropertyName("TerrainMethod");
                    jsonWriter.WriteValue(GameManager.Instance.TerrainMethod.ToString());

                    jsonWriter.WritePropertyName("Seed");
                    jsonWriter.WriteValue(GameManager.Instance.Seed);

                    jsonWriter.WritePropertyName("SeedText");
                    jsonWriter.WriteValue(GameManager.Instance.SeedText);

                    jsonWriter.WritePropertyName("TimeOfDay");
                    jsonWriter.WriteValue(Engine.TimeOfDay);

                    jsonWriter.WritePropertyName("Balance");
                    jsonWriter.WriteValue(GameSettings.BalancePCT);

                    jsonWriter.WritePropertyName("AllowPortalSpawn");
                    jsonWriter.WriteValue(GameManager.Instance.AllowPortalSpawn);

                    // Lists each item file name produced by GetSaveName, in Order, so a reader can
                    // find every item file from the header alone.
                    jsonWriter.WritePropertyName("Items");
                    jsonWriter.WriteStartArray();

                    foreach (var saveItem in saveItems.OrderBy(si => si.Order))
                    {
                        jsonWriter.WriteValue(GetSaveName(saveItem));
                    }

                    jsonWriter.WriteEndArray();

                    jsonWriter.WriteEndObject();
                }

                // The header is written only after the JSON writer has been disposed, which
                // flushes the closing brackets into sb.
                string headerPath = savePath + "/info.dat";

                using (var sw = new StreamWriter(headerPath))
                {
                    sw.Write(sb);
                }
            }
        }

        /// <summary>
        /// Removes every character that Path.GetInvalidFileNameChars reports for the current
        /// platform, one Replace per character; for example "a/b" becomes "ab".
        /// </summary>
        internal static string StripIllegalChars(string saveName)
        {
            Array.ForEach(Path.GetInvalidFileNameChars(), c => saveName = saveName.Replace(c.ToString(), string.Empty));
            return saveName;
        }

        /// <summary>
        /// Shared by the header list and SaveToJson, so both name the same file; for example Name
        /// "World" gives "sg_World.dat".
        /// </summary>
        static string GetSaveName(SaveItem saveItem)
        {
            return "sg_" + saveItem.Name + ".dat";
        }

        /// <summary>
        /// Produces {"Objects":[...]} holding at most one root entry, because SerializeGameObject
        /// writes either one object or nothing; the array is empty when the root's subtree has no
        /// Identifier.
        /// </summary>
        private void SaveToJson(SaveItem saveItem)
        {
            string aggregateFilePath = savePath + "/" + GetSaveName(saveItem);

            StringBuilder sb = new StringBuilder();
            // Not wrapped in its own using; disposing the JsonTextWriter closes it by default, and
            // sb stays readable afterwards.
            var tw = new StringWriter(sb);
            using (JsonWriter jsonWriter = new JsonTextWriter(tw))
            {
                jsonWriter.Formatting = Formatting.Indented;

                jsonWriter.WriteStartObject();
                jsonWriter.WritePropertyName("Objects");
                jsonWriter.WriteStartArray();

                SerializeGameObject(saveItem.rootObject, JsonHelpers.jsonSerializer, jsonWriter);

                jsonWriter.WriteEndArray();
                jsonWriter.WriteEndObject();
            }

            using (var file = new StreamWriter(aggregateFilePath))
            {
                file.Write(sb);
            }
        }

        /// <summary>
        /// Writes an object only if it or any descendant, including inactive ones, carries an
        /// Identifier, or if writeAllChildren is set. When an object has both an Identifier and
        /// ObjectDetails, writeAllChildren becomes true for its whole subtree, so descendants
        /// without identifiers are written as well.
        /// </summary>
        private void SerializeGameObject(GameObject go, JsonSerializer jsonSerializer, JsonWriter jsonWriter, bool writeAllChildren = false)
        {
            var identifiers = go.GetComponentsInChildren<Identifier>(true);
            var shouldSerialize = identifiers.Any();

            if (shouldSerialize || writeAllChildren)
            {
                jsonWriter.WriteStartObject();

                SerializeGameObjectData(go, jsonSerializer, jsonWriter);

                // The Identifier and Components properties exist only for objects that carry an
                // Identifier themselves; objects included only for their descendants get just data
                // and Children.
                var identifier = go.GetComponent<Identifier>();
                if (identifier != null)
                {
                    var objectDetails = go.GetComponent<ObjectDetails>();
                    if (objectDetails != null)
                    {
                        writeAllChildren = true;
                    }

                    jsonWriter.WritePropertyName("Identifier");
                    SerializeComponent(identifier, jsonSerializer, jsonWriter);

                    jsonWriter.WritePropertyName("Components");
                    jsonWriter.WriteStartArray();

                    // Without PersistenceItems the Components array is written empty.
                    var persistenceItems = go.GetComponent<PersistenceItems>();

                    if (persistenceItems != null)
                    {
                        var persistenceComponents = persistenceItems.Components;

                        // IncludeAll takes precedence over IncludeActions; Distinct drops a
                        // component that is both listed and found again by the lookup.
                        if (persistenceItems.IncludeAll)
                        {
                            var components = go.GetComponents<Component>();
                            persistenceComponents = persistenceComponents.Concat(components).Distinct().ToArray();
                        }
                        else if (persistenceItems.IncludeActions)
                        {
                            var components = go.GetComponentsOfBaseType<BaseAction>();
                            persistenceComponents = persistenceComponents.Concat(components).Distinct().ToArray();
                        }

                        // The == null test uses Unity's equality, so destroyed components and
                        // empty list slots are skipped along with real nulls.
                        foreach (var component in persistenceComponents)
                        {
                            if (component == null)
                            {
                                continue;
                            }

                            if (component is Identifier)
                            {
                                continue; //Identifier handled seperately
                            }

                            if(component is PersistenceItems)
                            {
                                continue; //Don't want to save persistence items
                            }

                            // The local transform is already written by SerializeGameObjectData.
                            if (component is Transform)
                            {
                                continue; //Position information handled above
                            }

                            SerializeComponent(component, jsonSerializer, jsonWriter);
                        }
                    }
                    jsonWriter.WriteEndArray();
                }

                jsonWriter.WritePropertyName("Children");
                jsonWriter.WriteStartArray();
                foreach (Transform child in go.transform)
                {
                    if (child == null || child.gameObject == null)
                    {
                        continue;
                    }

                    // Children with these names are skipped together with their whole subtree.
                    if (child.gameObject.name == "Mesh Mesh" || child.gameObject.name.StartsWith("Mesh ["))
                    {
                        continue;
                    }

                    var dontSerialize = child.GetComponent<DontSerialize>();
                    if (dontSerialize != null)
                    {
                        continue;
                    }

                    //Don't save models that are set to not persist
                    var objectDetails = child.GetComponent<ObjectDetails>();
                    // A child whose ObjectDetails has Persist off is skipped together with
                    // everything beneath it.
                    if (objectDetails != null && !objectDetails.Persist)
                    {
                        continue;
                    }

                    // If any Identifier in the child's subtree is a child ID, the child is always
                    // recursed into, without the prefab comparison below.
                    if (child.GetComponentsInChildren<Identifier>(true).Any(i => i.IsChildID))
                    {
                        //Persist child IDs
                        SerializeGameObject(child.gameObject, jsonSerializer, jsonWriter, writeAllChildren);
                    }
                    else if (identifier != null)
                    {
                        //Don't save models that are part of the prefab
                        GameObject actualPrefab = Engine.ObjectTracker.GetPrefabFromIdentifier(identifier.PrefabID);

                        // A RotationPoint or Meshes child is dropped only if its local position
                        // and rotation equal those of the prefab's rotation point; Unity's == on
                        // these types allows a small tolerance. It is never dropped when the
                        // prefab is not found or when the current object has one of those names.
                        if (actualPrefab != null && go.name != "RotationPoint" && go.name != "Meshes")
                        {
                            if (child.gameObject.name == "RotationPoint" || child.gameObject.name == "Meshes")
                            {
                                var rotationPoint = actualPrefab.FindRotationPoint();
                                if (rotationPoint != null && rotationPoint.transform.localPosition == child.localPosition && rotationPoint.localRotation == child.localRotation)
                                {
                                    continue;
                                }
                            }
                        }

                        SerializeGameObject(child.gameObject, jsonSerializer, jsonWriter, writeAllChildren);
                    }
                    else
                    {
                        SerializeGameObject(child.gameObject, jsonSerializer, jsonWriter, writeAllChildren);
                    }
                }
                jsonWriter.WriteEndArray();
                jsonWriter.WriteEndObject();

            }
        }



        /// <summary>
        /// Writes the component's full type name and an enabled flag, which is always true for
        /// components that are not MonoBehaviours. It then invokes every instance method marked
        /// OnSerializing with a default StreamingContext, before any field is read. Finally it
        /// writes the fields that pass the filters below.
        /// </summary>
        private void SerializeComponent(Component component, JsonSerializer jsonSerializer, JsonWriter jsonWriter)
        {
            jsonWriter.WriteStartObject();

            jsonWriter.WritePropertyName("name");
            jsonSerializer.Serialize(jsonWriter, component.GetType().FullName);

            jsonWriter.WritePropertyName("enabled");
            MonoBehaviour mb = component as MonoBehaviour;
            jsonSerializer.Serialize(jsonWriter, (mb == null || mb.enabled));

            // Methods run before the fields are read, so any values they prepare are the ones that
            // get written.
            var methods = component.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            foreach (var methodInfo in methods)
            {
                var test = Attribute.GetCustomAttribute(methodInfo, typeof(OnSerializingAttribute));
                if(test != null)
                {
                    methodInfo.Invoke(component, new object[] { new StreamingContext() });
                }
            }

            FieldInfo[] fieldInfos = component.GetType().GetAllFields(typeof(Component), false, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            foreach (var fieldInfo in fieldInfos)
            {
                // Fields declared on these two network base classes are always left out, whatever
                // attributes they carry.
                if (fieldInfo.DeclaringType == typeof(BeardedManStudios.Network.SimpleNetworkedMonoBehavior) || fieldInfo.DeclaringType == typeof(BeardedManStudios.Network.NetworkedMonoBehavior))
                {
                    continue;  // ignore all fields declared in Bearded Man Studios network scripts
                }

                var attribute = Attribute.GetCustomAttribute(fieldInfo, typeof(NonSerializedAttribute));
                if (attribute != null)
                {
                    continue;
                }

                var ignoreAttribute = Attribute.GetCustomAttribute(fieldInfo, typeof(JsonIgnoreAttribute));
                if(ignoreAttribute != null)
                {
                    continue;
                }

                var hasSerializableAttribute = Attribute.GetCustomAttribute(fieldInfo, typeof(SerializeField)) != null ||
                   Attribute.GetCustomAttribute(fieldInfo, typeof(JsonPropertyAttribute)) != null;

                // A field is written when it is public, or when it is marked SerializeField or
                // JsonProperty, as long as NonSerialized or JsonIgnore has not already excluded
                // it; unmarked private fields are left out.
                if (fieldInfo.IsPublic || hasSerializableAttribute)
                {
                    jsonWriter.WritePropertyName(fieldInfo.Name);

                    try
                    {
                        jsonSerializer.Serialize(jsonWriter, fieldInfo.GetValue(component));
                    }
                    catch (UnityEngine.UnassignedReferenceException)
                    {
                        jsonSerializer.Serialize(jsonWriter, null);
                    }
                    catch (Exception e)
                    {
                        errorsOccured = true;

                        DebugWindow.Log(e.ToString() + " - " + e.Message +
                                        "\nError writing field in component -> " + component.GetType().FullName +
                                        "\nField -> " + fieldInfo.Name +
                                        "\nValue -> " + fieldInfo.GetValue(component));
                        jsonSerializer.Serialize(jsonWriter, null);
                    }
                }
            }

            jsonWriter.WriteEndObject();
        }

        /// <summary>
        /// Writes into an object the caller has already opened. Objects with a RectTransform omit
        /// the local position, rotation and scale.
        /// </summary>
        private void SerializeGameObjectData(GameObject go, JsonSerializer jsonSerializer, JsonWriter jsonWriter)
        {
            jsonWriter.WritePropertyName("name");
            jsonSerializer.Serialize(jsonWriter, go.name);

            jsonWriter.WritePropertyName("activeSelf");
            jsonSerializer.Serialize(jsonWriter, go.activeSelf);

            jsonWriter.WritePropertyName("tag");
            jsonSerializer.Serialize(jsonWriter, go.tag);

            jsonWriter.WritePropertyName("layer");
            jsonSerializer.Serialize(jsonWriter, go.layer);

            if (go.GetComponent<RectTransform>() == null)
            {
                jsonWriter.WritePropertyName("localPosition");
                jsonSerializer.Serialize(jsonWriter, go.transform.localPosition);

                jsonWriter.WritePropertyName("localRotation");
                jsonSerializer.Serialize(jsonWriter, go.transform.localRotation);

                jsonWriter.WritePropertyName("localScale");
                jsonSerializer.Serialize(jsonWriter, go.transform.localScale);
            }
        }
    }
}
