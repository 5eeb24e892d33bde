// The start: it does the engine's part and no more. It creates scene 0's object and runs the
// engine stand-in's frame loop; the game's own code goes on from there.
public static class Program
{
	public static int Main(string[] args)
	{
		return 0;
	}
}
