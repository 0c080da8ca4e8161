using System;
using System.IO;
using System.Linq;
using GearManners.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GearManners.Tests
{
    /// <summary>Each test loads the plug-in in the example host, with a fresh config file, and reads what it prints.</summary>
    public abstract class HostTest : IDisposable
    {
        private readonly TextWriter _console = System.Console.Out;
        protected readonly StringWriter Out = new StringWriter();
        protected readonly Host Host;

        protected HostTest()
        {
            System.Console.SetOut(Out);
            Host = new Host(Path.Combine(Path.GetTempPath(), "gearmanners-tests", Guid.NewGuid().ToString()));
        }

        public void Dispose()
        {
            Host.Dispose();
            System.Console.SetOut(_console);
        }

        /// <summary>Runs the commands and returns what they printed.</summary>
        protected string Run(params string[] lines)
        {
            int start = Out.GetStringBuilder().Length;
            foreach (string line in lines) Host.Run(line);
            return Out.ToString().Substring(start);
        }

        /// <summary>The "show" block of one character.</summary>
        protected string Show(string who = "Player") =>
            Run("show").Split("== ").First(b => b.StartsWith(who));

        protected static int Hash(string id) => id.GetStableHashCode();
    }
}
