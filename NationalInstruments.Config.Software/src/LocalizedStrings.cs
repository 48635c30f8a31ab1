namespace NationalInstruments.Config.Software
{
    /// <summary>
    /// Implements an App-level class which provides access to all the StringLibrary's
    /// public properties.
    /// </summary>
	public class LocalizedStrings
	{
        /// <summary>
        /// Static, so every LocalizedStrings instance created by XAML exposes one shared
        /// StringLibrary.
        /// </summary>
        private static StringLibrary stringLibrary = new StringLibrary();

	    /// <summary>
        /// Empty constructor needed for design-time Blend support through Xaml
        /// </summary>
		public LocalizedStrings()
		{
		}

        /// <summary>
        /// Exposes the singleton instance of the StringLibrary to be used as the Source object for a Binding
        /// </summary>
		public StringLibrary StringLibrary
		{
            get { return stringLibrary; }
		}
	}
}
