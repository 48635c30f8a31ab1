/*
 * Exposes one static StringLibrary, shared by all instances, through an instance property that
 * bindings can reach.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WebServicesManagement.Localization
{
    public class LocalizedStrings
    {
        private static StringLibrary _StringLibrary = new StringLibrary();
        public StringLibrary StringLibrary { get { return _StringLibrary; } }
    }
}
