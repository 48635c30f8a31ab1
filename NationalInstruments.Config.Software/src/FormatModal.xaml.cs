/*
 * Asks whether to format before Software Management starts and which network settings to keep. The
 * constructor can show a recommendation note and a skip checkbox. Ticking the checkbox sets
 * ContinueWithoutFormat, disables the three radio buttons and relabels the format button;
 * unticking undoes all three. Either button closes the dialog through DialogResult, and the caller
 * then reads ContinueWithoutFormat and KeepNetworkSettings.
 */
using System.Windows;
using System.Windows.Controls;
using NationalInstruments.Config.Software.Models;

namespace NationalInstruments.Config.Software
{
    /// <summary>
    /// Modal that provides the formatting options when launching Software Management
    /// </summary>
    public partial class FormatModal : ChildWindow
    {
        public FormatModal(bool recommended, bool allowContinue)
        {
            InitializeComponent();
            Title = StringLibrary.FormatTitle;

            // Both elements stay as the XAML declares them unless their flag is true.
            if (recommended)
            {
                RecommendedTextBlock.Visibility = Visibility.Visible;
            }
            
            if (allowContinue)
            {
                DoNotFormatCheckBox.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Are we continuing without formatting first?
        /// </summary>
        public bool ContinueWithoutFormat { get; private set; }

        /// <summary>
        /// PreserveAll maps to the secondary-NIC option and PreserveAndDisable to the primary-NIC
        /// option. ResetAndDisable, or no checked button, maps to None. IsChecked is a nullable
        /// bool, so the code compares it with true.
        /// </summary>
        public MxSoftwareManagementOptions KeepNetworkSettings
        {
            get
            {
                if (PreserveAllRadioButton.IsChecked == true)
                {
                    return MxSoftwareManagementOptions.MxSoftwarePreserveSecondaryNICs;
                }
                else if (PreserveAndDisableRadioButton.IsChecked == true)
                {
                    return MxSoftwareManagementOptions.MxSoftwarePreservePrimaryNIC;
                }
                else
                {
                    return MxSoftwareManagementOptions.MxSoftwareOptionsNone;
                }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void FormatButton_Click(object sender, RoutedEventArgs e)
        {
            // Also true when the skip checkbox is ticked, since this button then reads as
            // continue.
            this.DialogResult = true;
        }

        private void DoNotFormatCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            ContinueWithoutFormat = true;
            EnableFormatOptions(false);
            FormatButton.Content = StringLibrary.FormatModal_ContinueButtonText;
        }

        private void DoNotFormatCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ContinueWithoutFormat = false;
            EnableFormatOptions(true);
            // Restores the label to the same string used as the window title.
            FormatButton.Content = StringLibrary.FormatTitle;
        }

        private void EnableFormatOptions(bool enable)
        {
            ResetAndDisableRadioButton.IsEnabled = enable;
            PreserveAndDisableRadioButton.IsEnabled = enable;
            PreserveAllRadioButton.IsEnabled = enable;
        }
    }
}
