using System.Windows;
using System.Windows.Controls;

namespace NationalInstruments.Config.Software
{
    /// <summary>
    /// Customized RadioButton to be put into the Accordian control.
    /// </summary>
    public class AccordianPanel : RadioButton
    {
        /// <summary>
        /// Header for this Accordian Panel
        /// </summary>
        public object Header { get { return GetValue(HeaderProperty); } set { SetValue(HeaderProperty, value); } }

        /// <summary>
        /// HeaderTemplate
        /// </summary>
        public DataTemplate HeaderTemplate
        {
            get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
            set { SetValue(HeaderTemplateProperty, value); }
        }
        
        /// <summary>
        /// HeaderProperty
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(RadioButton), null);

        /// <summary>
        /// HeaderTemplateProperty
        /// </summary>
        public static readonly DependencyProperty HeaderTemplateProperty =
            DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(RadioButton), null);
    }
}
