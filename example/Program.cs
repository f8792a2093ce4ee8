// The start: boots the host and the plug-in, then plays the console lines read on standard input.
namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host.Boot();
            string line;
            while ((line = System.Console.In.ReadLine()) != null) Host.Run(line);
        }
    }
}
