using System;

namespace CALRAZO
{
    /// <summary>
    /// The station's start, run with &lt;station&gt;/bin as working folder: launches and initialises
    /// the system, runs until Enter or the end of input, then stops it.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            IoC.LaunchSystem();
            IoC.InitSystem();
            Console.ReadLine();
            IoC.TermSystem();
            IoC.ShutdownSystem();
        }
    }
}
