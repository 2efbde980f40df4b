using System.Collections.Generic;
using jalledex.basicIC10Compiler.Compiler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CompilerTests
{
    [Fact]
    public void HasherGivesTheGamesHash()
    {
        Assert.Equal("1724793494", Hasher.Hash("ItemCoalOre"));
        Assert.Equal("-1252983604", Hasher.Hash("StructureGasSensor"));
    }
}
