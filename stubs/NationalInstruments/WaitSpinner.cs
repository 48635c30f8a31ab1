// Stand-in for the configuration application's controls library: the spinner that shows a page
// is waiting for the target.
using System.Windows;
using System.Windows.Controls;

namespace NationalInstruments.Config.Controls
{
    public class WaitSpinner : Control
    {
        public static readonly DependencyProperty IsSpinningProperty =
            DependencyProperty.Register("IsSpinning", typeof(bool), typeof(WaitSpinner), null);

        public bool IsSpinning
        {
            get { return (bool)GetValue(IsSpinningProperty); }
            set { SetValue(IsSpinningProperty, value); }
        }
    }
}
