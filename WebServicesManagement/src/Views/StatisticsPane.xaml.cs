/*
 * Backs a XAML user control with no logic of its own beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml.XPath;
using NationalInstruments.DynamicNavigation;

namespace WebServicesManagement.Views
{
	public partial class StatisticsPane : UserControl
	{
		/// <summary>
		/// Any code that reads the pane's named elements must come after InitializeComponent in
		/// this constructor.
		/// </summary>
		public StatisticsPane()
		{
			// Required to initialize variables
			InitializeComponent();
		}
    }
}
