/*
 * Builds one shared settings object that holds the game's JSON converters, and one serializer
 * created from it. Reference loops are skipped during writing instead of raising an error.
 */
using Newtonsoft.Json;

namespace Assets.Code.Persistence
{
    /// <summary>
    /// The serializer used for saves, designs and network data, with the game's converters.
    /// </summary>
    public static class JsonHelpers
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters =
            {
                new BlockDefinitionConverter(),
                new BlockTrackerConverter(),
                new InventoryConverter(),
                new Vector3Converter(),
                new DiseaseDefinitionConverter(),
                new CommandConverter(),
                new UnityObjectConverter()
            }
        };

        /// <summary>
        /// A ready serializer built from Settings, for code that calls the serializer directly
        /// instead of passing settings around.
        /// </summary>
        public static readonly JsonSerializer jsonSerializer = JsonSerializer.Create(Settings);
    }
}
