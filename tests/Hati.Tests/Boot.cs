using System;
using System.IO;
using System.Text;
using Example;
using Xunit;

// The stand-ins hold the world in statics: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hati.Tests
{
    /// <summary>
    /// The start's boot, shared by the tests: the plug-in is loaded and the world built once a
    /// process, as the start does; each test plays console lines and reads what was printed.
    /// </summary>
    internal static class Boot
    {
        private static readonly StringBuilder Printed = new StringBuilder();
        internal static string BootLog;

        internal static void Up()
        {
            if (Host.Plugin) return;
            System.Console.SetOut(new StringWriter(Printed));
            Host.Boot();
            BootLog = Printed.ToString();
        }

        /// <summary>Plays console lines as the start does and returns what they printed.</summary>
        internal static string Play(params string[] lines)
        {
            Up();
            int from = Printed.Length;
            foreach (var line in lines) Host.Run(line);
            return Printed.ToString(from, Printed.Length - from);
        }
    }
}
