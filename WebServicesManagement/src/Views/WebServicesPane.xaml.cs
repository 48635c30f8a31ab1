/*
 * Backs a XAML user control that adds nothing beyond the layout loaded from its markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using NationalInstruments.DynamicNavigation;

namespace WebServicesManagement.Views
{
	public partial class WebServicesPane : UserControl
	{
		/// <summary>
		/// Named elements from the markup stay null until InitializeComponent runs below.
		/// </summary>
		public WebServicesPane()
		{
			// Required to initialize variables
			InitializeComponent();
		}
	}
}
