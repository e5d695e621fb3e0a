// Stand-in for MeshBatcherGridType (Runtime Mesh Batcher asset; not available here).
public enum MeshBatcherGridType
{
    Grid2D
}
