// Stand-in for the product's MSI setup bundle (a WiX Burn executable), which is not rebuilt here:
// it prints the arguments it got and exits 0.
using System;

internal static class Program
{
	private static int Main(string[] args)
	{
		Console.WriteLine("QuareFen_Setup stand-in started with: " + string.Join(" ", args));
		return 0;
	}
}
