using Xunit;

namespace Evviria.Tests
{
    /// <summary>Tests that set process-wide environment variables or the current folder run one at a time.</summary>
    [CollectionDefinition("Environment", DisableParallelization = true)]
    public class EnvironmentCollection
    {
    }
}
