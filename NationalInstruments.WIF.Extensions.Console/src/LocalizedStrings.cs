namespace NationalInstruments.WIF.Extensions.Console
{
    /// <CodeGenSummary Revision="1">
    /// Provides access to string resources
    /// </CodeSummary>
    public class LocalizedStrings
    { 
        public LocalizedStrings() { }
 
        /// <summary>
        /// An instance property, so XAML can bind through the LocalizedStrings resource.
        /// </summary>
        public StringLibrary StringLibrary { get { return stringLibrary; } }
        
        private static StringLibrary stringLibrary = new StringLibrary();
    }
}
