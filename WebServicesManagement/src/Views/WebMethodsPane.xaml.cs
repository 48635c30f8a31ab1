/*
 * Backs a XAML user control whose only behavior is loading the layout from its markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using NationalInstruments.DynamicNavigation;

namespace WebServicesManagement.Views
{
	public partial class WebMethodsPane : UserControl
	{
		/// <summary>
		/// Logic added here must come after InitializeComponent, which assigns the markup's named
		/// fields.
		/// </summary>
		public WebMethodsPane()
		{
			// Required to initialize variables
			InitializeComponent();
		}
        
	}
}
