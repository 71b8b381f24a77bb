// The example: starts the game in the built game folder (or the folder given as the first
// argument), then types each line read from stdin into the game console, stepping a second of
// frames after each. It ends at the end of input.
namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host.Boot(args.Length > 0 ? args[0] : Host.BuiltGameDir);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                Host.Type(line);
                Host.StepSeconds(1f);
            }
        }
    }
}
