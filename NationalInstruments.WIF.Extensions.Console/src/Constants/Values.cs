namespace NationalInstruments.WIF.Extensions.Console.Constants
{
    /// <CodeGenSummary Revision="1">
    /// The Value class holds the constant variables that the tool uses.
    /// </CodeSummary>
    public class Values
    {
        public Values() {}

        // These are the values that come straight from design
        // for how many characters are on the console
        public static uint MaxHistoryLength = 2097152; // 2 MB
        /// <summary>
        /// HistoryLength accepts 1024 through 2097152 inclusive. DefaultHistoryLength must lie in
        /// this range or constructing History throws.
        /// </summary>
        public static uint MinHistoryLength = 1024; // 1 kB
        public static uint DefaultHistoryLength = 65536;   // 65 kB

        /// <summary>
        /// The "->" symbol surrouding a user's input
        /// character in interactive mode.
        /// </summary>
        public static string InteractiveConsolePrompt = "->";
    }
}
