// Stand-in for the shell's utility library: the window that says an operation is under way.
using System.Windows.Controls;

namespace NationalInstruments.WIF.Utils
{
    /// <summary>A child window with the operation's title, shown until the operation closes it.</summary>
    public class WaitDialog : ChildWindow
    {
    }
}
