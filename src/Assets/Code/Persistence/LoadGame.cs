namespace Assets.Code.Persistence
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using BeardedManStudios.Network;
    using UnityEngine;
    using static Assets.Code.Utility.Engine;
    using Assets.Code.Game;
    using Assets.Code.UI;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using Assets.Code.Entities;
    using Assets.Code.Library;
    using Assets.Code.Attributes;
    using Assets.Code.Objects;
    using GameManager = Assets.Code.Game.GameManager;

    public class LoadGame : MonoBehaviour
    {
        /// <summary>
        /// The location of the save game directory.
        /// </summary>
        private string savePath;

        /// <summary>
        /// Reference to the chunk manager.
        /// </summary>
        private ChunkManager chunkManager;

        private List<Action> lateDeserializers = new List<Action>();

        private List<GameObject> gameObjectsToEnable = new List<GameObject>();

        private List<GameObject> gameObjectsToDisable = new List<GameObject>();

        private SaveGame saveGame;

        // indicates if errors occured
        bool errorsOccured;

        // indicates if idents were initialized
        bool identsInitialized;

        // total ammount of data to deserialize
        long totalBytes;

        // ammount of bytes in current file
        long currentFile;

        // ammount deserialized in previous files
        long completedBytes;

        /// <summary>
        /// Gets the save directory.
        /// </summary>
        public string SavePath
        {
            get { return savePath; }
        }

        /// <summary>
        /// All identifiers that were recreated.
        /// </summary>
        private Dictionary<string, Identifier> identifiers;

        /// <summary>
        /// Initialize loading components.
        /// </summary>
        /// <param name="saveGameName"></param>
        public void Init(string saveGameName)
        {
            // clear late deserializers
            lateDeserializers.Clear();

            // set save path
            savePath = GameSettings.CurrentSaveRoot + "/" + saveGameName;

            // save game
            saveGame = FindObjectOfType<SaveGame>();

            // chunk manager
            chunkManager = FindObjectOfType<ChunkManager>();

            // refresh burden for deserialzed data
            FindObjectsOfType<Burden>().ForEach(b => b.Refresh());
        }

        /// <summary>
        /// Loads the save files from disk.
        /// </summary>
        /// <returns>Coroutine</returns>
        public IEnumerator Load()
        {
            gameObjectsToDisable.Clear();
            gameObjectsToEnable.Clear();

            // reset errors
            errorsOccured = false;

            // initialize identifiers
            InitIdents();

            // read all save information
            string[] files = ReadInfoFile();

            Debug.Log("DeserializeFiles->Start");
            // deserialize the files
            yield return StartCoroutine(DeserializeFiles(files));

            Debug.Log("DeserializeFiles->Complete");
            // update world size
            GameManager.Instance.NetworkedGameInfo.SetWorldSize((int)chunkManager.WorldSize);

            // update controls
            Controls.Instance.PostDeserialize();

            // report errors if any
            if (errorsOccured)
            {
                DebugWindow.Log("Errors occured during loading game");
            }
            else
            {
                DebugWindow.Log("Game loaded successfully");
            }

            gameObjectsToEnable.ForEach(g => g.SetActive(true));
            gameObjectsToDisable.ForEach(g => g.SetActive(false));

            Debug.Log("LateDeserialize->Start");
            lateDeserializers.ForEach(l => l());
            Debug.Log("LateDeserialize->End");

            gameObjectsToEnable.ForEach(RendererManager.Instance.Track);
            gameObjectsToDisable.ForEach(RendererManager.Instance.Track);
        }

        /// <summary>
        /// Read the info .dat file
        /// </summary>
        /// <returns></returns>
        private string[] ReadInfoFile()
        {
            string[] files = new string[] { };

            if (File.Exists(savePath + "/info.dat"))
            {
                // read file into json format
                JObject json = JObject.Parse(File.ReadAllText(savePath + "/info.dat"));

                // set game seed
                Assets.Code.Utility.Engine.GameManager.Seed = json.Value<int>("Seed");

                if (json["SeedText"] != null)
                {
                    Assets.Code.Utility.Engine.GameManager.SeedText = json.Value<string>("SeedText");
                }

                // sync seed to players
                GameManager.Instance.NetworkedGameInfo.SetSeed(Assets.Code.Utility.Engine.GameManager.Seed);

                // set time of day
                if (json["TimeOfDay"] != null)
                {
                    try
                    {
                        FindObjectOfType<TOD_Sky>().Cycle.DateTime = json.Value<DateTime>("TimeOfDay");
                    }
                    catch
                    {
                        // old format
                        FindObjectOfType<TOD_Sky>().Cycle.Hour = json.Value<float>("TimeOfDay");
                    }
                }

                // set balance
                if (json["Balance"] != null)
                {
                    GameSettings.BalancePCT = json.Value<float>("Balance");
                }

                // set allow portal spawn
                if (json["AllowPortalSpawn"] != null)
                {
                    GameManager.Instance.AllowPortalSpawn = json.Value<bool>("AllowPortalSpawn");
                }

                // restore files to load
                files = JsonConvert.DeserializeObject<string[]>(json["Items"].ToString());

                // strip day/night if required for 0.6.7 save
                // hack but easier to solve this way
                files = files.Where(f => f != "sg_DayNight.dat").ToArray();
            }

            return files;
        }

        /// <summary>
        /// Initializes identifiers that currently exist in the world.
        /// </summary>
        private void InitIdents()
        {
            if (!identsInitialized) {
                identsInitialized = true;
                IEnumerable<Identifier> idents = new Identifier[] { };

                foreach (var item in saveGame.saveItems) {
                    idents = idents.Concat(item.rootObject.GetComponentsInChildren<Identifier>(true));
                }

                var counts = idents
                    .GroupBy(i => i.ID)
                    .Select(i => new { Key = i.Key, Count = i.Count() });

                foreach (var c in counts) {
                    if (c.Count > 1) {
                        Debug.Log($"Dupe Ident -> {c.Key}");
                        foreach (var i in idents.Where(i => i.ID == c.Key)) {
                            Debug.Log($"GameObjects -> {i.gameObject.name}");
                        }
                    }
                }

                identifiers = idents.GroupBy(i => i.ID).ToDictionary(g => g.Key, g => g.First());
            }
        }

        /// <summary>
        /// Is triggered everytinme progress was done restoring.
        /// </summary>
        public event Action<float> ProgressUpdatedEvent;

        /// <summary>
        /// Triggered after ProgressUpdatedEvent with meaningfull user message.
        /// </summary>
        public event Action<string> ProgressUpdatedMessage;

        /// <summary>
        /// Deserialize files on disk
        /// </summary>
        private IEnumerator DeserializeFiles(ICollection<string> files)
        {
            DeserializationPass pass = DeserializationPass.GameObject;

            totalBytes = files.Sum(f => new FileInfo(savePath + "/" + f).Length) * 2; // double it because we are using two passes

            // loop, 2 passes
            for (int x = 0; x <= 1; x++)
            {
                // load each file
                foreach (var file in files)
                {
                    // set file size in bytes
                    currentFile = new FileInfo(savePath + "/" + file).Length;

                    // load file
                    yield return StartCoroutine(Deserialize(file, pass));

                    // if pass was data and file was 'InfiniteTerrain' then load in chunks
                    // to see world
                    if (pass == DeserializationPass.Data && file == "sg_Infinite Terrain.dat")
                    {
                        chunkManager.Configure();
                        yield return StartCoroutine(ChunkLoader());
                    }

                    // update running tally
                    completedBytes += currentFile;

                    // update prog
                    if (ProgressUpdatedEvent != null)
                    {
                        ProgressUpdatedEvent(completedBytes / (float)totalBytes);
                    }

                    // wait a frame
                    yield return null;
                }

                // set next pass
                pass = DeserializationPass.Data;
            }
        }

        /// <summary>
        /// Load in chunks lazily.
        /// </summary>
        /// <returns></returns>
        private IEnumerator ChunkLoader()
        {
            var loader = chunkManager.ProcessChunks(exitWhenReady: true);

            do
            {
                ProgressMessage($"Restoring Chunk [{chunkManager.ChunksWithTerrain + chunkManager.ChunksWithMeshes}/{chunkManager.Chunks.Length * 2}]");
                yield return null;
            }
            while (loader.MoveNext());
        }

        /// <summary>
        /// Loads a json file from disk into the world.
        /// </summary>
        /// <param name="file">Path to file</param>
        /// <param name="pass">The deserialization pass.</param>
        private IEnumerator Deserialize(string file, DeserializationPass pass)
        {
            // full path
            string fullPath = savePath + "/" + file;

            // read file into Json format
            JObject json = JObject.Parse(File.ReadAllText(fullPath));

            // gets game objects serialized
            JToken[] jsonGameObjects = ((JArray)json["Objects"]).ToArray();

            // count of completed game objects
            var count = 0;

            // for each game object serialized, deserialize it...
            foreach (var jsonGO in jsonGameObjects)
            {
                // serialize the object
                StartCoroutine(DeserializeGameObject(jsonGO, pass, null, GetNiceName(file), g => count++));
            }

            // wait for all game objects to complete
            while (count < jsonGameObjects.Length)
            {
                yield return null;
            }
        }

        /// <summary>
        /// Gets a human readable name for the file,
        /// must strip path first.
        /// </summary>
        /// <returns></returns>
        private string GetNiceName(string file)
        {
            switch (file)
            {
                case "sg_GlobalInventory.dat":
                    return "Inventory";

                case "sg_InfiniteTerrain.dat":
                    return "Terrain Data";

                case "sg_ObjectTracker.dat":
                    return "Objects";

                case "sg_Selections.dat":
                    return "Selections";

                case "sg_Zones.dat":
                    return "Zones";

                default:
                    return "Core Objects";
            }
        }

        /// <summary>
        /// Raises the progress event with a meaningful message.
        /// </summary>
        /// <param name="text"></param>
        private void ProgressMessage(string text)
        {
            if (ProgressUpdatedMessage != null)
            {
                ProgressUpdatedMessage(text);
            }
        }

        /// <summary>
        /// Deserialize a game object serialized as Json into the world.
        /// </summary>
        /// <param name="jsonGO">Serialized object</param>
        /// <param name="parent">Parent object</param>
        /// <param name="result">An action that occurs when the object has been completed deserialized</param>
        /// <param name="file">File currently being deserialized from.</param>
        private IEnumerator DeserializeGameObject(JToken jsonGO, DeserializationPass pass, GameObject parent, string file, Action<GameObject> result)
        {
            GameObject go = null;

            // find game object from UUID
            JToken identToken = jsonGO["Identifier"];
            string gameObjectName = jsonGO.Value<string>("name");

            if (identToken != null)
            {
                yield return StartCoroutine(GetGameObjectFromIdentifier(identToken, pass == DeserializationPass.GameObject, gameObjectName, parent, g => go = g));


                if (go != null)
                {
                    // parent if necessary
                    if (parent != null)
                    {
                        go.transform.SetParent(parent.transform);
                    }

                    // break unity components out of pass!
                    if (pass == DeserializationPass.GameObject)
                    {
                        CreateMissingComponents((JArray)jsonGO["Components"], go);
                    }
                    else
                    {
                        // set basic information
                        DeserializeGameObjectData(jsonGO, go);

                        // deserialize components
                        DeserializeComponents((JArray)jsonGO["Components"], go);
                    }
                }
                else
                {
                    result?.Invoke(null);
                    yield break;
                }
            }
            else
            {
                Transform t = parent.transform.Find(gameObjectName);

                if (t == null)
                {
                    result?.Invoke(null);
                    yield break;
                }
                else
                {
                    go = t.gameObject;

                    // set basic information
                    DeserializeGameObjectData(jsonGO, go);
                }
            }

            if (go != null)
            {
                // serialize children
                int count = 0;
                var children = (JArray)jsonGO["Children"];
                if (children != null)
                {
                    foreach (var jChild in children)
                    {
                        // top level call guard...
                        if (parent == null)
                        {
                            DoUpdateMessage(pass, file, count, children.Count);

                            if (ProgressUpdatedEvent != null)
                            {
                                ProgressUpdatedEvent((completedBytes + currentFile * (count / (float)children.Count)) / totalBytes);
                            }

                            // fire call in background. this allows us to load game objects n at a time
                            StartCoroutine(DeserializeGameObject(jChild, pass, go, null, r => count++));
                        }
                        else
                        {
                            yield return StartCoroutine(DeserializeGameObject(jChild, pass, go, null, null));
                        }
                    }

                    // wait for background processes to finish except
                    // if top level call.
                    if (parent == null)
                    {
                        do {
                            DoUpdateMessage(pass, file, count, children.Count);

                            if (ProgressUpdatedEvent != null) {
                                ProgressUpdatedEvent((completedBytes + currentFile * (count / (float)children.Count)) / totalBytes);
                            }

                            yield return null;
                        } while (count < children.Count);
                    }
                }

                // invoke complete call back if we have one...
                result?.Invoke(go);
            }
        }

        /// <summary>
        /// Tries to update a meaningful message.
        /// </summary>
        private void DoUpdateMessage(DeserializationPass pass, string file, int count, int children)
        {
            if (count == 0 && children == 0)
            {
                ProgressMessage($"{(pass == DeserializationPass.Data ? "Restoring" : "Preparing")} {file}");
            }
            else
            {
                ProgressMessage($"{(pass == DeserializationPass.Data ? "Restoring" : "Preparing")} {file} [{count}/{children}]");
            }
        }

        /// <summary>
        /// Creates any components that don't exist during decomposition.
        /// </summary>
        /// <param name="components"></param>
        /// <param name="go"></param>
        private void CreateMissingComponents(JArray components, GameObject go)
        {
            foreach (var jComponent in components)
            {
                var typeName = jComponent.Value<string>("name");
                var t = Type.GetType(typeName, false);

                if (t == null) continue; // we are dealing with abstracts base classes here

                var existing = go.GetComponent(t);
                if (existing == null)
                {
                    go.AddComponent(t);
                }
            }
        }

        /// <summary>
        /// The identifiers recreated.
        /// </summary>
        public Dictionary<string, Identifier> Identifiers => identifiers;

        /// <summary>
        /// Calls back with an object if we can identify it.
        /// </summary>
        /// <param name="jToken">The JSON token.</param>
        /// <param name="createFromPrefabIfRequired">If the game object does not exist try and instance it from a prefab?</param>
        /// <param name="name">Name of game object</param>
        /// <param name="parent">Parent of object</param>
        /// <param name="result">Action for when complete</param>
        private IEnumerator GetGameObjectFromIdentifier(JToken jToken, bool createFromPrefabIfRequired, string name, GameObject parent, Action<GameObject> result)
        {
            string ID = (string)jToken["ID"];
            string prefabID = (string)jToken["PrefabID"];
            GameObject go = null;
            bool isSubPrefab = jToken.Value<bool>("IsSubPrefab");
            bool isChild = jToken.Value<bool>("IsChildID");

            // prefer prefab
            if (createFromPrefabIfRequired && !string.IsNullOrEmpty(prefabID))
            {
                var prefab = Assets.Code.Utility.Engine.ObjectTracker.GetPrefabFromIdentifier(prefabID);

                if (prefab == null) {
                    Debug.Log($"Could not find prefab for identifier -> ID: { prefabID}");
                }
                else if (isSubPrefab || isChild) {
                    var child = parent.FindChild(name, true);

                    if (child == null) {
                        Debug.Log($"Could not find child for subPrefab identifier -> ID: { prefabID} name: {name}");
                    }
                    else {
                        go = child.gameObject;
                        var ident = go.GetComponent<Identifier>();
                        ident.ID = ID;
                        if (!identifiers.ContainsKey(ID)) {
                            identifiers.Add(ID, ident);
                        }
                    }
                }
                else if (NetworkingManager.Instance.NetworkInstantiates.Contains(prefab)) {
                    yield return StartCoroutine(InstantiatePrefab(prefab, ID, g => go = g));
                }
                else {
                    go = Instantiate(prefab);

                    // Set IDs...
                    var ident = go.GetComponent<Identifier>();
                    ident.ID = ID;
                    ident.IsPrefab = false;
                    if (!identifiers.ContainsKey(ID)) {
                        identifiers.Add(ID, ident);
                    }
                }
            }
            else if (isSubPrefab || isChild) {// these will have to exist already in the scene
                var t = parent.FindChild(name, true);

                if (t == null) {
                    Debug.Log($"Could not find child for subPrefab identifier -> ID: {prefabID} name: {name}");
                    errorsOccured = true;
                    result?.Invoke(null);
                    yield break;
                }

                go = t.gameObject;
                var ident = go.GetComponent<Identifier>();
                ident.ID = ID;
                if (!identifiers.ContainsKey(ID)) {
                    identifiers.Add(ID, ident);
                }
            }
            else {
                // find by ID
                Identifier ident = null;
                if (identifiers.TryGetValue(ID, out ident))
                {
                    if (ident == null || ident.gameObject == null)
                    {
                        throw new Exception();
                    }

                    go = ident.gameObject;
                }
                else {
                    Debug.Log($"Could not find identifier -> ID: {ID}");
                    errorsOccured = true;
                }
            }

            result?.Invoke(go);
        }

        /// <summary>
        /// Instantiate a prefab over the network
        /// </summary>
        /// <param name="prefab">Prefab</param>
        /// <param name="id">ID to assign</param>
        /// <param name="result">Result found here</param>
        private IEnumerator InstantiatePrefab(GameObject prefab, string id, Action<GameObject> result)
        {
            bool ready = false;
            GameObject go = null;

            Networking.Instantiate(prefab, NetworkReceivers.AllBuffered, s => {
                go = s.gameObject;

                // set IDs...
                var ident = go.GetComponent<Identifier>();
                ident.ID = id;
                ident.IsPrefab = false;

                if (!identifiers.ContainsKey(id)) {
                    identifiers.Add(id, ident);
                }

                ready = true;
            });

            while (!ready) {
                yield return null;
            }

            result(go);
        }

        /// <summary>
        /// Assigns activation events after
        /// deserializing the core object data.
        /// </summary>
        /// <param name="jsonGO">The JSON object.</param>
        /// <param name="go">Go.</param>
        private void DeserializeGameObjectData(JToken jsonGO, GameObject go)
        {
            bool active = false;

            // only assign if the game object is not on the 'DontSerialize' object
            var dontSerialze = go.GetComponent<DontSerialize>();
            if (dontSerialze == null) {
                go.name = jsonGO.Value<string>("name");
                go.tag = jsonGO.Value<string>("tag");
                go.layer = jsonGO.Value<int>("layer");

                // transform.local position/rotation/scale
                if (go.GetComponent<RectTransform>() == null) // ui component
                {
                    go.transform.localPosition =
                        JsonConvert.DeserializeObject<Vector3>(
                            jsonGO["localPosition"].ToString(), new Vector3Converter());
                    go.transform.localRotation =
                        JsonConvert.DeserializeObject<Quaternion>(
                            jsonGO["localRotation"].ToString(), new Vector3Converter());
                    go.transform.localScale =
                        JsonConvert.DeserializeObject<Vector3>(
                            jsonGO["localScale"].ToString(), new Vector3Converter());
                }

                // get active state
                active = jsonGO.Value<bool>("activeSelf");
            }
            else {
                // game object is marked to not serialzie, set same state and position
                // then ignore.
                active = go.activeSelf;
            }

            // these gameObjects need activating at end of level load
            if (active) {
                gameObjectsToEnable.Add(go);
            }
            else {
                gameObjectsToDisable.Add(go);
            }
        }

        /// <summary>
        /// Deserializes an objects components.
        /// </summary>
        /// <param name="components">Array of components</param> 
        /// <param name="go">Game object</param> 
        private void DeserializeComponents(JArray components, GameObject go)
        {
            foreach (var jComponent in components) {
                // get type name
                var typeName = jComponent.Value<string>("name");

                // get the system type from the name
                var t = Type.GetType(typeName, false);

                // the Json may not have saved out a type for interfaces or abstract classes or other random crap :S
                if (t == null) {
                    Debug.Log(string.Format("Could not get type -> {0}", typeName));
                    continue; // might be a generic or interface ignore...
                }

                // get the component
                var component = go.GetComponent(t);

                // activated
                if (jComponent["enabled"] != null) {
                    MonoBehaviour b = component as MonoBehaviour;
                    if (b != null) {
                        b.enabled = jComponent.Value<bool>("enabled");
                    }
                }

                // must read into json object for serializing properties
                var jObject = (JObject)jComponent;

                // go through each property in json object
                foreach (var property in jObject.Properties()) {
                    // ignore name
                    if (property.Name == "name" || property.Name == "enabled") continue;
                    var s = t;

                    // get field
                    FieldInfo field = s.GetFieldFromHierarchy(property.Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                    // field isn't found? - possible it was deleted or it's now static...whatever.
                    if (field == null || field.DeclaringType == typeof(SimpleNetworkedMonoBehavior) || field.DeclaringType == typeof(NetworkedMonoBehavior)) continue;

                    // field is marked as do not serialize - this should NEVER happen really.
                    var ignore = System.Attribute.GetCustomAttribute(field, typeof(JsonIgnoreAttribute));
                    if (ignore != null) continue;

                    // try and deserialize property
                    try {
                        // ignore null or empty values
                        if (property.Value.IsNullOrEmpty()) continue;

                        // de-serialize object name
                        var o = property.Value.ToObject(field.FieldType, JsonHelpers.jsonSerializer);

                        // restore
                        field.SetValue(component, o);
                    }
                    catch (Exception ex) {
                        UnityEngine.Debug.Log(ex.ToString() + " - " + ex.Message + "\nError deserializing field -> " + property.Name + " on component " + (t == null ? "UnknownType" : t.FullName) + " value -> " + property.Value.ToString());
                    }
                }

                // find any de-serialized methods and invoke
                MethodInfo[] methods = component.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // go through all methods that have a deserialized attribute
                foreach (var m in methods) {
                    var attr = System.Attribute.GetCustomAttribute(m, typeof(OnDeserializedAttribute));

                    // invoke method
                    if (attr != null) {
                        m.Invoke(component, new object[] { default(StreamingContext) });
                    }

                    // late version
                    var lateAttr = System.Attribute.GetCustomAttribute(m, typeof(OnLateDeserializedAttribute));

                    if (lateAttr != null) {
                        MethodInfo methodInfo = m;

                        var a = new Action(() => methodInfo.Invoke(component, new object[] { default(StreamingContext) }));

                        lateDeserializers.Add(a);
                    } 
                }
            }
        }
    }

    /// <summary>
    /// A call back occurs after ALL components and objects have been loaded.
    /// Useful for hooking into events in scripts that subscribe to items created
    /// after a script has executed but that script also restores events.
    /// </summary>
    public class OnLateDeserializedAttribute : System.Attribute { }
}
