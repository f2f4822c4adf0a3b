// The example start: does the host's part with the stand-ins, then reads commands from standard
// input, one a line, until the input ends (not part of the mod).
using System.Linq;

namespace PingMaker.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var world = World.Start(args.FirstOrDefault() ?? "Bjorn", System.Console.Out);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                world.Execute(line);
            }
        }
    }
}
