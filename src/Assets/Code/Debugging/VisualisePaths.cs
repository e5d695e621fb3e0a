/*
 * Debug overlay that, while Visualise is on, marks walkable cells around a clicked block. Each
 * left click that hits a block replaces the previous markers with one per standing cell in a box
 * around that block. Each marker is coloured by its path flood-fill group and labelled with its
 * path id.
 */
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Terrain;
using Assets.Code.Utility;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class VisualisePaths : MonoBehaviour
{
    [SerializeField]
    private GameObject pathGroupPrefab;

    /// <summary>
    /// Half-size of the scanned box; Radius 3 and Height 3 scan 7 by 7 by 7, which is 343 cells.
    /// </summary>
    public int Radius = 3;
    public int Height = 3;

    public bool Visualise;

    Coordinate mousePos;

    /// <summary>
    /// Markers are keyed by the cell below them and destroyed together on the next hit.
    /// </summary>
    Dictionary<Coordinate, GameObject> pathObjects = new Dictionary<Coordinate, GameObject>();
    /// <summary>
    /// Colour chosen for each flood-fill group, kept for the life of the component so a group keeps
    /// its colour between clicks.
    /// </summary>
    Dictionary<int, Color> groupColours = new Dictionary<int, Color>();
    private List<Color> colours;

    int currentColour;

    void Start()
    {
        InitColours();
    }

    void InitColours()
    {
        colours = new List<Color>()
      {
          FlatColours.California,
          FlatColours.Cyan,
          FlatColours.DarkEbonyClay,
          FlatColours.EbonyClay,
          FlatColours.Eucalyptus,
          FlatColours.Madison,
          FlatColours.Panel,
          FlatColours.Saffron,
          FlatColours.Thunderbird
      };
    }

    // Update is called once per frame
    void Update()
    {
        if (Visualise && Input.GetMouseButtonDown(0))
        {
            Coordinate pos;
            Coordinate n;
            // Only a click that hits a block replaces the markers; clicking empty space keeps the
            // old ones.
            if (HelperMethods.GetBlockAtCursorCollider(out pos, out n, false))
            {
                RemovePathGroups();
                mousePos = pos;
                UpdatePathGroups();
            }
        }
    }

    void RemovePathGroups()
    {
        foreach (GameObject p in pathObjects.Values)
        {
            Destroy(p);
        }

        pathObjects.Clear();
    }

    void UpdatePathGroups()
    {
        for (int x = -Radius; x <= Radius; x++)
        {
            for (int y = -Height; y <= Height; y++)
            {
                for (int z = -Radius; z <= Radius; z++)
                {
                    Coordinate c = mousePos + new Coordinate(x, y, z);
                    Block b = Engine.TerrainEntity[c];
                    // A marker goes on the cell above c when that cell is standing space over c,
                    // or when c is reserved and the cell above is empty or pathable.
                    Block above = Engine.TerrainEntity[c + Coordinate.Up];

                    // If we have a cube OR we have a workplace
                    if (Engine.BlockManager.OnCube(above, b) || (BlockReserve.Instance.IsReserved(c) && (above.Empty || BlockReserve.Instance.IsPathable(c + Coordinate.Up))))
                    {
                        GameObject clone = Instantiate<GameObject>(pathGroupPrefab);
                        if (clone.transform.parent == null)
                        {
                            clone.transform.SetParent(transform, false);
                        }

                        clone.transform.position = (c + Coordinate.Up).ToVector3();

                        // The group comes from the upper cell's PathID, so cells with different
                        // ids in one group share a colour.
                        ushort pathId = above.PathID;
                        int pathGroup = Engine.PathFloodFillManager.GetMap(pathId);

                        clone.transform.GetChild(0).GetComponent<MeshRenderer>().material.color = GetGroupColour(pathGroup);
                        clone.transform.GetChild(0).GetChild(0).GetComponent<TextMesh>().text = pathId.ToString();

                        pathObjects.Add(c, clone);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hands out the nine colours in turn at half alpha and wraps after the last one, so the tenth
    /// new group reuses the first colour.
    /// </summary>
    Color GetGroupColour(int groupID)
    {
        Color col;
        if (!groupColours.TryGetValue(groupID, out col))
        {
            col = colours[currentColour++];
            col.a = 0.5f;

            if (currentColour >= colours.Count)
            {
                currentColour = 0;
            }

            groupColours.Add(groupID, col);
        }

        return col;
    }
}
