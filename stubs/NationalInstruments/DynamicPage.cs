// Stand-in for the configuration shell's navigation library: the page type the shell hosts.
using System.Windows.Controls;

namespace NationalInstruments.DynamicNavigation
{
    /// <summary>A page that the shell finds in a module and navigates to.</summary>
    public class DynamicPage : Page
    {
    }
}
