using Xunit;

namespace Game.Tests
{
    /// <summary>The player is one static world: tests that run it run one at a time.</summary>
    [CollectionDefinition("Player", DisableParallelization = true)]
    public class PlayerCollection { }
}
