using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Assets.Code.Processors;
using Assets.Code.Utility;

namespace Host
{
    /// <summary>
    /// The building tools: the Builder with its block, object and destroy shapes (ghost previews), the Selector with
    /// its mine shape, the icons of the building and designs taskbars, and those taskbars' controls in the scene.
    /// </summary>
    public static class BuildAssets
    {
        static GameObject builder, inventoryIcon, designIcon, recipeIcon;

        /// <summary>Made in Prefabs.MakeAll, before the prefabs are wired and registered.</summary>
        public static void MakeAll()
        {
            var ghost = Prefabs.Prefab("ShapeGhost");
            ghost.AddComponent<MeshFilter>();
            ghost.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            var shapes = new[]
            {
                "BlockShape Block", "ColumnShape Column", "StripShape Strip", "WallShape Wall", "SlabShape Slab", "WallLoopShape WallLoop",
                "ObjectSingleShape ObjectSingle", "ObjectSingleInsetShape ObjectSingleInset", "ObjectAutoColumnShape ObjectAutoColumn",
                "ObjectPerimeterShape ObjectPerimeter", "DestroySingleShape ObjectSingle", "DestroySlabShape Slab", "DestroyWallShape Wall", "MineShape Mine",
            }.Select(s => s.Split(' ')).Select(s => Shape(s[0], s[1], ghost)).ToArray();
            builder = Prefabs.Prefab("Builder", "Builder");
            Wiring.Set(Make.Get(builder, "Builder"), "buildShapePrefabs", shapes.Take(10).ToArray());
            Wiring.Set(Make.Get(builder, "Builder"), "destroyShapePrefabs", shapes.Skip(10).Take(3).ToArray());
            Wiring.Set(Make.Get(Prefabs.Prefab("Selector", "Selector"), "Selector"), "buildShapePrefabs", shapes.Skip(13).ToArray());

            inventoryIcon = Icon("BuildingInventoryIcon");
            Make.Child(inventoryIcon, "Image").AddComponent<Image>();
            Make.Text(inventoryIcon, "Quantity");
            designIcon = Icon("DesignIcon");
            Make.Child(designIcon, "Image").AddComponent<RawImage>();
            recipeIcon = Prefabs.Prefab("RecipeIcon");
            recipeIcon.AddComponent<RectTransform>();
            Make.Child(recipeIcon, "Image").AddComponent<Image>();
            Make.Text(recipeIcon, "Quantity");
            Make.Button(recipeIcon, "Craft");
        }

        static GameObject Shape(string type, string shape, GameObject ghost)
        {
            var go = Prefabs.Prefab("Shapes/" + type, type);
            var c = Make.Get(go, type);
            Wiring.Set(c, "shape", System.Enum.Parse(Make.T("BuildShape"), shape));
            Wiring.Set(c, "shapePrefab", ghost);
            if (type == "StripShape") Wiring.Set(c, "wallHeight", 1); // a strip is a wall one block high
            return go;
        }

        static GameObject Icon(string path)
        {
            var go = Prefabs.Prefab(path);
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            return go;
        }

        /// <summary>The building and designs taskbars' controls (MainScene.Build), and the buttons that open them.</summary>
        public static void Wire(GameObject ui, GameObject taskBar, GameObject chatPanel)
        {
            var building = ui.transform.Find("BuildingTaskbar").gameObject;
            var bt = Make.Get(building, "BuildingTaskbar");
            foreach (var b in new[] { "walls", "floors", "roofs", "objects", "quitButton", "destroyButton" })
                Wiring.Set(bt, b, Make.Button(building, b));
            var blockIcons = Make.Child(building, "BlockIcons");
            var objectIcons = Make.Child(building, "ObjectIcons");
            Wiring.Set(bt, "blockIconsPanel", blockIcons);
            Wiring.Set(bt, "objectIconsPanel", objectIcons);
            foreach (var b in new[] { "blockShape", "columnShape", "stripShape", "wallShape", "slabShape", "wallLoopShape" })
                Wiring.Set(bt, b, Make.Button(blockIcons, b));
            foreach (var b in new[] { "objectSingleShape", "objectSingleInsetShape", "objectAutoColumnShape", "objectPerimeterShape" })
                Wiring.Set(bt, b, Make.Button(objectIcons, b));
            Wiring.Set(bt, "inventoryParent", Make.Child(building, "Inventory").transform);
            Wiring.Set(bt, "search", Make.Input(building, "Search"));
            Wiring.Set(bt, "taskBar", taskBar);
            Wiring.Set(bt, "chatWindow", chatPanel);
            Wiring.Set(bt, "builderPrefab", builder);
            Wiring.Set(bt, "inventoryIconPrefab", inventoryIcon);

            var designs = ui.transform.Find("DesignTaskbar").gameObject;
            var dt = Make.Get(designs, "DesignTaskbar");
            Wiring.Set(dt, "inventoryParent", Make.Child(designs, "Designs").transform);
            Wiring.Set(dt, "search", Make.Input(designs, "Search"));
            Wiring.Set(dt, "quitButton", Make.Button(designs, "quitButton"));
            var details = Make.Hidden(designs, "DesignDetail");
            Wiring.Set(dt, "_designDetailPanel", details);
            Wiring.Set(dt, "_detailHeadingText", Make.Text(details, "Heading"));
            Wiring.Set(dt, "_detailInfoText", Make.Text(details, "Info"));
            var recipe = Make.Hidden(designs, "Recipe");
            Wiring.Set(dt, "_recipePanel", recipe);
            Wiring.Set(dt, "_recipeIconParent", Make.Child(recipe, "Icons").transform);
            Wiring.Set(dt, "taskBar", taskBar);
            Wiring.Set(dt, "chatWindow", chatPanel);
            Wiring.Set(dt, "inventoryIconPrefab", designIcon);
            Wiring.Set(dt, "_recipeIconPrefab", recipeIcon);

            foreach (var open in new[] { building, designs })
                Make.Button(taskBar, open.name == "BuildingTaskbar" ? "Build" : "Blueprints", () => { taskBar.SetActive(false); open.SetActive(true); });
            // The main icons' Designs opens the designs taskbar too.
            taskBar.transform.Find("MasterIconPanel").Find("Designs").GetComponent<Button>().onClick.AddListener(() => { taskBar.SetActive(false); designs.SetActive(true); });
            Wiring.Set(bt, "firstUseDialog", UiPrefabs.FirstUse(ui, "BuildFirstUse", "Build: pick walls, floors, roofs or objects, then a shape; click to place from the inventory. Esc ends."));
            Wiring.Set(dt, "firstUseDialog", UiPrefabs.FirstUse(ui, "DesignsFirstUse", "Designs: pick a saved design to see its recipe, and place it in the world for the Kin to build."));
        }

        /// <summary>
        /// The objects' networking and joining (MainScene.Build): the object prefabs that carry networked parts are made through
        /// the network (so a placed one has the networked id that moving it uses), as is a designation (Controls makes the
        /// Selection so, and a load makes a saved one again so), and the fence group joins its neighbours.
        /// </summary>
        public static void WireObjects(GameObject engine, GameObject network)
        {
            Wiring.Set(Make.Get(network, "NetworkingManager"), "NetworkInstantiates",
                Prefabs.Objects.Where(o => o.GetComponentsInChildren<BeardedManStudios.Network.SimpleNetworkedMonoBehavior>(true).Length > 0).Concat(new[] { Prefabs.Selection }).ToList());
            var fences = new[] { "FenceWhiteRight", "FenceWhiteFront", "FenceWhitePost" }.Select(n => Prefabs.Objects.First(o => o.name == n)).ToArray();
            var processor = Make.Get(engine, "ConnectedBlocksProcessor");
            var directions = new[] { Direction.Left, Direction.Right, Direction.Front, Direction.Back };
            Wiring.Set(processor, "ObjectGroup", "FenceWhite");
            Wiring.Set(processor, "validDirections", directions);
            Wiring.Set(processor, "ConnectableObjects", fences);
            // A fence runs along x (the placed model) or along z; where fences meet at a corner or crossing stands a post.
            var lookup = new ConnectionDefinitions();
            for (int mask = 1; mask < 16; mask++)
            {
                var connections = new BlockConnections(directions.Where((d, i) => (mask & (1 << i)) != 0).ToArray());
                lookup[connections] = connections == new BlockConnections(Direction.Left, Direction.Right) ? fences[0]
                    : connections == new BlockConnections(Direction.Front, Direction.Back) ? fences[1] : fences[2];
            }
            Wiring.Set(processor, "connectionLookup", lookup);
        }
    }
}
