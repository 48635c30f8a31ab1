namespace NationalInstruments.WIF.Extensions.Console.Constants
{
    /// <CodeGenSummary Revision="1">
    /// The Service class holds the constant variables that are
    /// used to build Service URLs.
    /// </CodeSummary>
    public class Services
    {
        private Services(){}

        // These values come from resource files
        public static string ServiceName = "rtexecsvc";
        /// <summary>
        /// ConsoleInteractivityName is built from this value when the type initializes, so changing
        /// it later does not update that name.
        /// </summary>
        public static string ConsoleMethodName = "Console";
        public static string ShellMethodName = "Shell";

        // Not for UI
        public static string ConsoleInteractivityName = ConsoleMethodName + "/Interactivity";
        public static string ShellCookie = "_appwebSessionId_";
    }
}
