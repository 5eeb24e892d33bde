using Xunit;

// The engine stand-in's state (objects, scenes, time) is one per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BuildTests
{
	[Fact]
	public void GameAssemblyLoads()
	{
		Assert.Equal("Game", typeof(Tier).Assembly.GetName().Name);
	}
}
