// Stand-in for RuntimeMeshBatcherController (Runtime Mesh Batcher asset; not available here). Holds the layer of the objects to batch.
using UnityEngine;

public class RuntimeMeshBatcherController : MonoBehaviour
{
    public static RuntimeMeshBatcherController instance;

    public int rmbLayer;

    private void Awake()
    {
        instance = this;
    }
}
