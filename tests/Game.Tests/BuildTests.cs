using Xunit;

public class BuildTests
{
	[Fact]
	public void GameAssemblyLoads()
	{
		Assert.Equal("Game", typeof(Tier).Assembly.GetName().Name);
	}
}
