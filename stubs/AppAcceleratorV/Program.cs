// Stand-in for AppAcceleratorV.exe, the AAV engine that runs a package's applications; the engine is
// not rebuilt here. Its presence, with its file version, is what the container library checks
// before a deploy (AavComponent), so the example carries this plain stand-in beside it.
namespace Fennetia.AppAcceleratorV
{
    public static class Program
    {
        public static int Main()
        {
            System.Console.WriteLine("AppAcceleratorV stand-in: there is no AAV engine here.");
            return 0;
        }
    }
}
