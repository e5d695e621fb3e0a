using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.TerrainGeneration;
using BeardedManStudios.Network;

namespace Assets.Code.Library
{
    /// <summary>
    /// The settings of the world shared by the server with its clients (seed, world size, terrain generation).
    /// Once they are known the session begins: for a loaded game as soon as the server has sent its own, for a client when the host's arrive.
    /// </summary>
    public class NetworkedGameInfo : SimpleNetworkedMonoBehavior
    {
        private int seed;
        private int worldSize;
        private int terrainGen;

        private bool hasSeed;
        private bool hasWorldSize;
        private bool hasTerrainGen;

        private bool beginPending;
        private bool begun;

        public void SetSeed(int value)
        {
            RPC("ReceiveSeed", NetworkReceivers.AllBuffered, value);
        }

        public void SetWorldSize(int value)
        {
            RPC("ReceiveWorldSize", NetworkReceivers.AllBuffered, value);
        }

        public void SetTerrainGen(int value)
        {
            RPC("ReceiveTerrainGen", NetworkReceivers.AllBuffered, value);
        }

        [BRPC]
        private void ReceiveSeed(int value)
        {
            seed = value;
            hasSeed = true;
            CheckReady();
        }

        [BRPC]
        private void ReceiveWorldSize(int value)
        {
            // the session's world size: a loaded game sends the one its save restored
            GameManager.WorldSize = (WorldSize)value;
            worldSize = value;
            hasWorldSize = true;
            CheckReady();
        }

        [BRPC]
        private void ReceiveTerrainGen(int value)
        {
            terrainGen = value;
            hasTerrainGen = true;
            CheckReady();
        }

        private void CheckReady()
        {
            if (!begun && hasSeed && hasWorldSize && hasTerrainGen && (GameManager.GameMode == GameMode.LoadGame || GameManager.GameMode == GameMode.NetworkClient))
            {
                begun = beginPending = true;
            }
        }

        /// <summary>
        /// Begins the game on the frame after the settings arrive, once every object of the scene is awake
        /// </summary>
        private void Update()
        {
            if (!beginPending)
                return;

            beginPending = false;

            var gameManager = GameManager.Instance;
            if (GameManager.GameMode == GameMode.NetworkClient)
            {
                gameManager.Seed = seed;
                gameManager.SetWorldSize((WorldSize)worldSize);
                gameManager.TerrainMethod = (TerrainGenerationMethod)terrainGen;
            }

            gameManager.Begin();
        }
    }
}
