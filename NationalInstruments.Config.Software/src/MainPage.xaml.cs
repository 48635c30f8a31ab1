/*
 * Runs a page-by-page software management flow for a target: an installed-software page, an
 * install options page, an add-ons page, a confirmation page and an update progress page. Each
 * step starts an asynchronous query on SoftwareManagementModel and passes a callback; the callback
 * unlocks the page that started it and either moves forward through NextPage or shows a warning.
 * _pageHistory holds the visited pages in order, and its last node is the page on screen, so going
 * back only collapses that node. Login and logout rerun RefreshPage, and losing permission to
 * operate drops the flow back to the installed-software page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using NationalInstruments.DynamicNavigation;
using NationalInstruments.Config.Controls;
using NationalInstruments.Config.MAX;
using NationalInstruments.Config.Software.Models;

namespace NationalInstruments.Config.Software
{
    public partial class MainPage : DynamicPage
    {
        /// <summary>
        /// Permission name checked against the host authenticator at construction and on every
        /// permission change to set the model's HasPermissionFSRead.
        /// </summary>
        private const string FSReadPermissionName = "FSRead";
        private SoftwareManagementModel _softwareModel;
        /// <summary>
        /// Pages visited in order, with the visible page as the last node. After any
        /// ResetPageHistory call the first node is InstalledSoftwarePage, so NextPage and
        /// PreviousPage always find a Last node.
        /// </summary>
        private LinkedList<FrameworkElement> _pageHistory;
        /// <summary>
        /// Action that the install options Next button runs. The SetupChecked methods store it for
        /// whichever option is checked, and it stays null until one of them runs.
        /// </summary>
        private RoutedEventHandler _installOptionHandler;
        /// <summary>
        /// Built in AvailableSoftwareQuery_Callback and null when the model has no startup apps; it
        /// is applied to the details panel when the startup option is checked.
        /// </summary>
        private Binding _installStartupDataContext;
        /// <summary>
        /// Null when there are no software sets. With no Source, this binding resolves against the
        /// data context that the details panel inherits.
        /// </summary>
        private Binding _installRSSDataContext;

        public MainPage()
        {
            InitializeComponent();

            // wire authenticator events
            ExternalHostApp.Current.Authenticator.LoginCompleted += new MaxLoginLogoutEventHandler(ExternalHostAppAuthenticator_LoginLogoutCompleted);
            // Login and logout share one handler, so both lead to a full RefreshPage.
            ExternalHostApp.Current.Authenticator.LogoutCompleted += new MaxLoginLogoutEventHandler(ExternalHostAppAuthenticator_LoginLogoutCompleted);
            ExternalHostApp.Current.Authenticator.PermissionsChanged += new MaxPermissionsChangedEventHandler(ExternalHostAppAuthenticator_PermissionsChanged);
            _softwareModel = new SoftwareManagementModel();
            //handle update progress
            _softwareModel.ProgressManager.UpdateProgressChecked += new UpdateProgressManager.UpdateProgressCheckedHandler(ProgressManager_UpdateProgressChecked);
            _softwareModel.PermissionToOperateChanged += new EventHandler(SoftwareModel_PermissionToOperateChanged);
            // Read once here; ExternalHostAppAuthenticator_PermissionsChanged keeps it current
            // afterwards.
            _softwareModel.HasPermissionFSRead = ExternalHostApp.Current.Authenticator.HasPermission(FSReadPermissionName);
            //set up the layoutroot with the datacontext
            LayoutRoot.DataContext = _softwareModel;
            // The history must exist before RefreshPage, because ResetPageHistory reads and clears
            // it.
            _pageHistory = new LinkedList<FrameworkElement>();
			RefreshPage();
        }

        #region PageControl

        /// <summary>
        /// Refreshes the entire thing
        /// Handles all locking until Installed Software Query is started...
        /// </summary>
        private void RefreshInstalledSoftware()
        {
            // set the software management page in query state
            SetInstalledSoftwarePageLocked(true);
            // Clears any earlier warning so it does not stay over the result of the new query.
            HideWarningBox();
            // get the available software information
            _softwareModel.StartInstalledSoftwareQuery(InstalledSoftwareQuery_Callback);
        }

        /// <summary>
        /// Disables both buttons and spins the wait spinner while an installed-software query runs.
        /// InstalledSoftwareQuery_Callback unlocks the page again.
        /// </summary>
        private void SetInstalledSoftwarePageLocked(bool lockPage)
        {
            InstalledSoftwarePage_AddRemoveSoftwareButton.IsEnabled = !lockPage;
            InstalledSoftwarePage_RefreshButton.IsEnabled = !lockPage;
            InstalledSoftwarePage_RefreshWaitSpinner.IsSpinning = lockPage;
        }

        /// <summary>
        /// Moves to the next page on the modal
        /// </summary>
        /// <param name="nextPage"></param>
        private void NextPage(FrameworkElement nextPage)
        {
            // Without permission to operate the call does nothing, and the current page stays
            // visible.
            if (_softwareModel.HasPermissionToOperate)
            {
                // Collapses the current page before pushing the next one, so only one page in the
                // history is visible at a time.
                _pageHistory.Last.Value.Visibility = Visibility.Collapsed;
                _pageHistory.AddLast(nextPage);
                _pageHistory.Last.Value.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Reverts to the page before this one.
        /// </summary>
        private void PreviousPage()
        {
            // Two or more nodes are needed so the first page is never popped. For example, with
            // history [InstalledSoftwarePage, InstallOptionsPage] the call shows
            // InstalledSoftwarePage again; with one node nothing happens.
            if (_softwareModel.HasPermissionToOperate && _pageHistory.Count >= 2)
            {
                _pageHistory.Last.Value.Visibility = Visibility.Collapsed;
                _pageHistory.RemoveLast();
                _pageHistory.Last.Value.Visibility = Visibility.Visible;
                HideWarningBox();
            }
        }

        /// <summary>
        /// Resets the page history to how it started
        /// </summary>
        private void ResetPageHistory(bool refresh)
        {
            // Last is null on the first call from the constructor, because the history is still
            // empty.
            if (_pageHistory.Last != null) { _pageHistory.Last.Value.Visibility = Visibility.Collapsed; }
            _pageHistory.Clear();
            _pageHistory.AddLast(InstalledSoftwarePage);
            // Only the false branch makes InstalledSoftwarePage visible here. The true branch
            // starts the installed-software query, which locks that page until its callback.
            if (refresh)
            {
                RefreshInstalledSoftware();
            }
            else
            {
                InstalledSoftwarePage.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Resets the page on open and after a sign-in or sign-out: the installed software, the
        /// image servers, and a progress check, which shows the progress page while an update
        /// runs on the target and the installed software page otherwise.
        /// </summary>
        private void RefreshPage()
        {
            // Starts three independent queries. Each one has its own callback, so their results
            // can arrive in any order.
            ResetPageHistory(true);
            _softwareModel.StartImageServersQuery(ImageServersQuery_Callback);
            _softwareModel.ProgressManager.StartUpdateProgressQuery(UpdateProgressQuery_Callback, null);
        }

        #endregion

        #region ErrorHandling
        /// <summary>
        /// Only GeneralError reaches the warning box; other codes passed here are not shown.
        /// </summary>
        private void HandleError(QueryErrorCode errorCode, string message)
        {
            if (errorCode == QueryErrorCode.GeneralError)
            {
                DisplayWarningBox(message);
            }
        }

        private void DisplayWarningBox(string errorMessage)
        {
            // Query callbacks may arrive off the UI thread, and controls can only be touched on
            // it. The helper runs directly when this thread has access and is queued on the
            // dispatcher otherwise.
            if (this.Dispatcher.CheckAccess())
            {
                DisplayWarningBoxHelper(errorMessage);
            }
            else
            {
                this.Dispatcher.BeginInvoke(delegate()
                    {
                        DisplayWarningBoxHelper(errorMessage);
                    }
                );
            }
        }

        private void DisplayWarningBoxHelper(string errorMessage)
        {
            // A null message shows as empty text instead of the previous message.
            MessageBody.Text = errorMessage == null ? string.Empty : errorMessage;
            WarningMessageBox.Visibility = Visibility.Visible;
            // The storyboards are looked up by key in the box's resources, and a missing one is
            // skipped. The box is made visible before the expand story runs; hiding only runs the
            // collapse story.
            Storyboard expandStory = WarningMessageBox.Resources["ExpandStory"] as Storyboard;
            if (expandStory != null) { expandStory.Begin(); }
        }

        private void HideWarningBox()
        {
            Storyboard collapseStory = WarningMessageBox.Resources["CollapseStory"] as Storyboard;
            if (collapseStory != null) { collapseStory.Begin(); }
        }
        #endregion

        #region CallbackHandlers

        /// <summary>
        /// Once the server list is loaded, selects the model's RT image server. The combo box
        /// SelectionChanged handler then copies its text into the repository text box.
        /// </summary>
        private void ImageServersQuery_Callback(QueryCompletedArgs args)
        {
            InstalledSoftwarePage_RTRepoComboBox.SelectedItem = _softwareModel.RTImageServer;
        }

        private void UpdateProgressQuery_Callback(QueryCompletedArgs args)
        {
            // The check shows its result through UpdateProgressChecked, and Done refreshes the
            // installed software after an update that it followed.
        }

        private void InstalledSoftwareQuery_Callback(QueryCompletedArgs args)
        {
            // None is the success code for every query in this page. Corrupt is not shown as
            // a warning.
            if (args.ErrorCode == QueryErrorCode.None)
            {
                SelectFirstItemInTreeView(InstalledSoftwarePage_SoftwareTree);
            }
            else if (args.ErrorCode != QueryErrorCode.Corrupt)
            {
                HandleError(args.ErrorCode, args.Message);
            }
            // Runs on success and on every error code, Corrupt included, so the page never stays
            // locked after the query returns.
            SetInstalledSoftwarePageLocked(false);
        }

        /// <summary>
        /// Selects and focuses the first item of a freshly filled tree. An empty tree is left with
        /// no selection.
        /// </summary>
        private void SelectFirstItemInTreeView(TreeView treeView)
        {
            // because we /just/ populated the tree view we need to make it update before we try to call ItemContainerGenerator.ContainerFromItem(item);
            // otherwise we always get null back.
            treeView.UpdateLayout();
            if (treeView.Items.Count > 0)
            {
                // The container can still be null if it has not been generated; the pattern match
                // skips selection then.
                if (treeView.ItemContainerGenerator.ContainerFromItem(treeView.Items[0]) is TreeViewItem itemToSelect)
                {
                    itemToSelect.IsSelected = true;
                    // Focus is queued on the dispatcher so it runs after the current selection
                    // work has finished.
                    this.Dispatcher.BeginInvoke(() => { itemToSelect.Focus(); });
                }
            }
        }

        private void AvailableSoftwareQuery_Callback(QueryCompletedArgs args)
        {
            // A canceled query ends here without moving to the options page.
            if (args.ErrorCode == (QueryErrorCode.Canceled)) return;
            // Other errors are shown, but the options page is still built from whatever the model
            // now holds.
            if (args.ErrorCode != QueryErrorCode.None) { HandleError(args.ErrorCode, args.Message); }

            _installStartupDataContext = (_softwareModel.HasAvailableStartupApps) ? new Binding("SelectedOperation.SelectedOperation") { Source = _softwareModel.AvailableStartupApps } : null;
            _installRSSDataContext = (_softwareModel.HasAvailableSoftwareSets) ? new Binding("AvailableSoftwareSets.SelectedOperation") : null;
            // Next stays disabled until an option's setup enables it.
            InstallOptionsPage_NextButton.IsEnabled = false;
            // Chooses the default option. With startup apps and software sets both available, no
            // startup app installed and a set installed, this test is false and the software set
            // option is chosen; with startup apps but no software sets, the startup option is
            // chosen.
            if (_softwareModel.HasAvailableStartupApps && (_softwareModel.HasStartupAppInstalled || (!_softwareModel.HasAvailableSoftwareSets || !_softwareModel.HasSoftwareSetInstalled)))
            {
                // Each option's Checked handler below runs this same setup. An option that is
                // already checked has no change to raise, so its setup is called directly;
                // otherwise setting IsChecked runs it through the handler.
                if (InstallOptionsPage_InstallStartupOption.IsChecked ?? false)
                {
                    SetupCheckedInstallOption(_installStartupDataContext, InstallStartupOptionHandler, InstallStartupOption_ComboBox);
                }
                else
                {
                    InstallOptionsPage_InstallStartupOption.IsChecked = true;
                }
            }
            else if (_softwareModel.HasAvailableSoftwareSets)
            {
                if (InstallOptionsPage_InstallRSSOption.IsChecked ?? false)
                {
                    SetupCheckedInstallOption(_installRSSDataContext, InstallRSSOptionHandler, InstallRSSOption_ComboBox);
                }
                else
                {
                    InstallOptionsPage_InstallRSSOption.IsChecked = true;
                }
            }
            else if (_softwareModel.HasStartupAppInstalled)
            {
                if (InstallOptionsPage_UninstallStartupOption.IsChecked ?? false)
                {
                    SetupCheckedUninstallOption(_softwareModel.UninstallStartupOperation, UninstallStartupOptionHandler);
                }
                else
                {
                    InstallOptionsPage_UninstallStartupOption.IsChecked = true;
                }
            }
            else if (_softwareModel.HasSoftwareInstalled)
            {
                if (InstallOptionsPage_UninstallAllOption.IsChecked ?? false)
                {
                    SetupCheckedUninstallOption(_softwareModel.UninstallAllOperation, UninstallAllOptionHandler);
                }
                else
                {
                    InstallOptionsPage_UninstallAllOption.IsChecked = true;
                }
            }
            else
            {
                // With nothing available and nothing installed, format is the only option left.
                if (InstallOptionsPage_FormatOption.IsChecked ?? false)
                {
                    SetupCheckedFormatOption();
                }
                else
                {
                    InstallOptionsPage_FormatOption.IsChecked = true;
                }
            }
            // Moves to the options page, which is skipped without permission to operate, and then
            // unlocks the installed-software controls that the Add/Remove click locked.
            NextPage(InstallOptionsPage);
            InstalledSoftwarePage_RefreshWaitSpinner.IsSpinning = false;
            InstalledSoftwarePage_RefreshButton.IsEnabled = true;
        }

        /// <summary>
        /// The details panel is shown only when the binding yields a data context. Next is enabled
        /// only if the option's combo box already has a selection; otherwise
        /// InstallOptionComboBox_SelectionChanged enables it later.
        /// </summary>
        private void SetupCheckedInstallOption(Binding optionDataContext, RoutedEventHandler optionHandler, ComboBox optionComboBox)
        {
            InstallOptionsPage_DetailsPanel.SetBinding(StackPanel.DataContextProperty, optionDataContext);
            InstallOptionsPage_DetailsPanel.Visibility = (InstallOptionsPage_DetailsPanel.DataContext == null) ? Visibility.Collapsed : Visibility.Visible;
            _installOptionHandler = optionHandler;
            optionComboBox.Focus();
            InstallOptionsPage_NextButton.IsEnabled = optionComboBox.SelectedItem != null;
        }

        private void SetupCheckedUninstallOption(UpdateOperation uninstallOperation, RoutedEventHandler uninstallOptionHandler)
        {
            // Details are shown only for an operation that has a RelativeVersionedComponent;
            // otherwise the panel's context is null and it collapses.
            InstallOptionsPage_DetailsPanel.DataContext = (uninstallOperation.RelativeVersionedComponent == null) ? null : uninstallOperation;
            InstallOptionsPage_DetailsPanel.Visibility = (InstallOptionsPage_DetailsPanel.DataContext == null) ? Visibility.Collapsed : Visibility.Visible;
            _installOptionHandler = uninstallOptionHandler;
            InstallOptionsPage_NextButton.IsEnabled = true;
        }

        /// <summary>
        /// Format has no details to show, and Next is always available for it.
        /// </summary>
        private void SetupCheckedFormatOption()
        {
            InstallOptionsPage_DetailsPanel.Visibility = Visibility.Collapsed;
            _installOptionHandler = FormatOptionHandler;
            InstallOptionsPage_NextButton.IsEnabled = true;
        }

        /// <summary>
        /// Checks the chosen software set for add-ons. If it has some, the flow goes to the add-ons
        /// page; if not, the can-install check starts at once and the options page stays locked
        /// until that check's callback.
        /// </summary>
        private void SoftwareSetAddonsQuery_Callback(QueryCompletedArgs args)
        {
            if (args.ErrorCode == QueryErrorCode.None)
            {
                SoftwareSetUpdateOperation operation = _softwareModel.AvailableSoftwareSets.SelectedOperation;
                if (operation.HasAvailableAddons)
                {
                    NextPage(RSSAddonsPage);
                    SetInstallOptionsPageLocked(false);
                    SelectFirstItemInTreeView(RSSAddonsPage_AddonsTree);
                }
                else
                {
                    _softwareModel.StartCanInstallUninstallQuery(CanInstallUninstallQuery_Callback, operation);
                }
            }
            else
            {
                // On failure the flow stays on the options page, and that page is unlocked.
                HandleError(args.ErrorCode,args.Message);
                SetInstallOptionsPageLocked(false);
            }
        }

        /// <summary>
        /// Runs the step after the can-install check from either the options page or the add-ons
        /// page. The page that started the check is read before NextPage changes the history, so
        /// that page is the one unlocked.
        /// </summary>
        private void CanInstallUninstallQuery_Callback(QueryCompletedArgs args)
        {
            FrameworkElement lastPage = _pageHistory.Last.Value;
            if (args.ErrorCode == QueryErrorCode.None)
            {
                NextPage(ConfirmationPage);
            }
            else
            {
                HandleError(args.ErrorCode, args.Message);
            }
            // For example, after Next on the add-ons page, lastPage is RSSAddonsPage, so its
            // buttons are re-enabled even though the confirmation page is now on top.
            if (lastPage == RSSAddonsPage)
            {
                RSSAddonsPage_NextButton.IsEnabled = true;
                RSSAddonsPage_BackButton.IsEnabled = true;
                RSSAddonsPage_RefreshWaitSpinner.IsSpinning = false;
            }
            else
            {
                SetInstallOptionsPageLocked(false);
            }
        }

        /// <summary>
        /// Locks both navigation buttons and spins the wait spinner while an options-page query
        /// runs.
        /// </summary>
        private void SetInstallOptionsPageLocked(bool lockPage)
        {
            InstallOptionsPage_BackButton.IsEnabled = !lockPage;
            InstallOptionsPage_NextButton.IsEnabled = !lockPage;
            InstallOptionsPage_RefreshWaitSpinner.IsSpinning = lockPage;
        }

        private void UpdateSoftwareRequest_Callback(QueryCompletedArgs args)
        {
            if (args.ErrorCode == QueryErrorCode.None)
            {
                // if we got here then we performed a successful format, install, or uninstall;
                // refreshing the page will confirm that this is the case
                ResetPageHistory(true);
            }
            else if (args.ErrorCode == QueryErrorCode.Corrupt)
            {
                // A Corrupt reply opens FormatModal with both flags set. Its Closed handler either
                // resends the update without format or starts a format.
                FormatModal continueModal = new FormatModal(true, true);
                continueModal.Closed += FormatModal_Closed;
                continueModal.Show();
            }
            else
            {
                HandleError(args.ErrorCode, args.Message);
            }
            // Unlocks the confirmation page for every result, including when the modal has just
            // been opened.
            SetConfirmationPageLocked(false);
        }

        private void SetConfirmationPageLocked(bool lockPage)
        {
            ConfirmationPage_UpdateButton.IsEnabled = !lockPage;
            ConfirmationPage_BackButton.IsEnabled = !lockPage;
            ConfirmationPage_RefreshWaitSpinner.IsSpinning = lockPage;
        }

        private void FormatRequest_Callback(QueryCompletedArgs args)
        {
            // Unlocks before ResetPageHistory replaces the history, so SetLastPageLocked still
            // finds the page that FormatModal_Closed locked.
            SetLastPageLocked(false);
            if (args.ErrorCode == QueryErrorCode.None)
            {
                // if we got here then we performed a successful format;
                // refreshing the page will confirm that this is the case
                ResetPageHistory(true);
            }
            else
            {
                HandleError(args.ErrorCode, args.Message);
            }
        }
        #endregion

        #region MainPageHandlers
        /// <summary>
        /// The startup app list has its own selected entry, and that entry holds the selected
        /// operation to install.
        /// </summary>
        private void InstallStartupOptionHandler(object sender, RoutedEventArgs e)
        {
            UpdateOperation operation = _softwareModel.AvailableStartupApps.SelectedOperation.SelectedOperation;
            StartupOptionHandlerHelper(operation);
        }

        private void UninstallStartupOptionHandler(object sender, RoutedEventArgs e)
        {
            StartupOptionHandlerHelper(_softwareModel.UninstallStartupOperation);
        }

        /// <summary>
        /// The confirmation page's data context holds the operation that
        /// ConfirmationPage_UpdateButton_Click and FormatModal_Closed later send. It is set before
        /// the check so it is ready when the check's callback moves to the confirmation page.
        /// </summary>
        private void StartupOptionHandlerHelper(UpdateOperation operation)
        {
            ConfirmationPage.DataContext = operation;
            // lock page and start query
            SetInstallOptionsPageLocked(true);
            HideWarningBox();
            _softwareModel.StartCanInstallUninstallQuery(CanInstallUninstallQuery_Callback, operation);
        }

        /// <summary>
        /// Stores the chosen set for confirmation; the add-ons query then decides whether the
        /// add-ons page comes next.
        /// </summary>
        private void InstallRSSOptionHandler(object sender, RoutedEventArgs e)
        {
            SoftwareSetUpdateOperation operation = _softwareModel.AvailableSoftwareSets.SelectedOperation;
            ConfirmationPage.DataContext = operation;
            // lock page;
            SetInstallOptionsPageLocked(true);
            HideWarningBox();
            // start a query to find out if their are addons; and if we should go to the first page
            _softwareModel.StartSoftwareSetAddonsQuery(SoftwareSetAddonsQuery_Callback, operation);
        }

        /// <summary>
        /// Uninstalling everything runs no check query and goes straight to confirmation.
        /// </summary>
        private void UninstallAllOptionHandler(object sender, RoutedEventArgs e)
        {
            ConfirmationPage.DataContext = _softwareModel.UninstallAllOperation;
            NextPage(ConfirmationPage);
            HideWarningBox();
        }

        /// <summary>
        /// Opens FormatModal with both flags false, where the Corrupt path uses true, true. The
        /// choice is handled in FormatModal_Closed.
        /// </summary>
        private void FormatOptionHandler(object sender, RoutedEventArgs e)
        {
            FormatModal continueModal = new FormatModal(false, false);
            continueModal.Closed += FormatModal_Closed;
            continueModal.Show();
        }

        #endregion

        #region GlobalHandlers

        /// <summary>
        /// Every permission change sets the operate flag to true and reads the FSRead permission
        /// again.
        /// </summary>
        private void ExternalHostAppAuthenticator_PermissionsChanged(object sender, MaxPermissionsChangedEventArgs e)
        {
            _softwareModel.HasPermissionToOperate = true;
            _softwareModel.HasPermissionFSRead = ExternalHostApp.Current.Authenticator.HasPermission(FSReadPermissionName);
        }

        private void SoftwareModel_PermissionToOperateChanged(object sender, EventArgs e)
        {
            // Without permission to operate the pages cannot move, so the page goes back to the
            // installed software.
            if (!_softwareModel.HasPermissionToOperate)
            {
                ResetPageHistory(false);
            }
        }

        /// <summary>
        /// Login and logout may be raised off the UI thread, and RefreshPage touches controls, so
        /// off-thread calls are queued on the dispatcher.
        /// </summary>
        private void ExternalHostAppAuthenticator_LoginLogoutCompleted(object sender, MaxLoginLogoutEventArgs e)
        {
            if (this.Dispatcher.CheckAccess())
            {
                RefreshPage();
            }
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                    {
                        RefreshPage();
                    }
                );
            }
        }

        /// <summary>
        /// Any of the three progress flags shows the progress page in place of the
        /// installed-software page. Neither page is pushed onto the history.
        /// </summary>
        private void ProgressManager_UpdateProgressChecked(object sender, EventArgs e)
        {
            if (_softwareModel.ProgressManager.UpdateInProgress || _softwareModel.ProgressManager.ExpectingUpdate || _softwareModel.ProgressManager.UpdateCompleted)
            {
                InstalledSoftwarePage.Visibility = Visibility.Collapsed;
                UpdateProgressPage.Visibility = Visibility.Visible;
            }
            else
            {
                UpdateProgressPage.Visibility = Visibility.Collapsed;
                InstalledSoftwarePage.Visibility = Visibility.Visible;
            }
        }
        #endregion

        #region Handlers

        /// <summary>
        /// Returns to the installed-software page and reloads it so the result of the finished
        /// update shows. The history is left as it is.
        /// </summary>
        private void UpdateProgressPage_DoneButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateProgressPage.Visibility = Visibility.Collapsed;
            InstalledSoftwarePage.Visibility = Visibility.Visible;
            RefreshInstalledSoftware();
        }

        /// <summary>
        /// A manual refresh also checks for update progress again, which may switch to the progress
        /// page.
        /// </summary>
        private void InstalledSoftwarePage_RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshInstalledSoftware();
            _softwareModel.ProgressManager.StartUpdateProgressQuery(UpdateProgressQuery_Callback, null);
        }

        /// <summary>
        /// The selected server may be null when the text box content has cleared the combo box
        /// selection; the typed text is passed either way.
        /// </summary>
        private void InstalledSoftwarePage_AddRemoveSoftwareButton_Click(object sender, RoutedEventArgs e)
        {
            InstalledSoftwarePage_RefreshButton.IsEnabled = false;
            InstalledSoftwarePage_RefreshWaitSpinner.IsSpinning = true;
            HideWarningBox();
            _softwareModel.StartAvailableSoftwareQuery(InstalledSoftwarePage_RTRepoTextBox.Text,(ImageServer)InstalledSoftwarePage_RTRepoComboBox.SelectedItem,AvailableSoftwareQuery_Callback);
        }

        /// <summary>
        /// Adds minus removes filters out a plain deselection. Swapping one item for another gives
        /// 1 - 1 = 0, so the text is copied; clearing the selection gives 0 - 1 = -1, so the null
        /// SelectedItem is never used.
        /// </summary>
        private void InstalledSoftwarePage_RTRepoComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((e.AddedItems.Count - e.RemovedItems.Count) >= 0)
            {
                InstalledSoftwarePage_RTRepoTextBox.Text = InstalledSoftwarePage_RTRepoComboBox.SelectedItem.ToString();
            }
        }

        /// <summary>
        /// When the placeholder server is selected, its text is cleared on focus so the user types
        /// a fresh address. In every case the text is then fully selected.
        /// </summary>
        private void InstalledSoftwarePage_RTRepoTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (InstalledSoftwarePage_RTRepoComboBox.SelectedItem == _softwareModel.NoServerImageServer)
            {
                InstalledSoftwarePage_RTRepoTextBox.Text = string.Empty;
            }
            InstalledSoftwarePage_RTRepoTextBox.SelectAll();
        }

        /// <summary>
        /// Typing text that differs from the selected server clears the combo box selection. The
        /// SelectionChanged that follows has 0 - 1 = -1 and is skipped, so the typed text is kept.
        /// </summary>
        private void InstalledSoftwarePage_RTRepoTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // change text box changed unless the dropdown box text changed it!
            if ((InstalledSoftwarePage_RTRepoComboBox.SelectedIndex != -1) && (InstalledSoftwarePage_RTRepoComboBox.SelectedItem.ToString() != InstalledSoftwarePage_RTRepoTextBox.Text))
            {
                InstalledSoftwarePage_RTRepoComboBox.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// The details panel follows the tree selection; a null NewValue empties it.
        /// </summary>
        private void InstalledSoftwarePage_SoftwareTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            InstalledSoftwarePage_DetailsPanel.DataContext = e.NewValue;
        }

        /// <summary>
        /// The cast expects this handler to be attached only to AccordianPanel controls.
        /// </summary>
        private void InstallOptionsPage_InstallOption_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // this will force the option to become the selected one, as well as selects the item (the accordian that the Enter key was pressed on) 
                ((AccordianPanel)sender).IsChecked = true;
            }
        }

        /// <summary>
        /// Each option's Checked handler runs the setup for that option, which also sets the action
        /// that Next will run.
        /// </summary>
        private void InstallOptionsPage_InstallStartupOption_Checked(object sender, RoutedEventArgs e)
        {
            SetupCheckedInstallOption(_installStartupDataContext, InstallStartupOptionHandler, InstallStartupOption_ComboBox);
        }

        private void InstallOptionsPage_InstallRSSOption_Checked(object sender, RoutedEventArgs e)
        {
            SetupCheckedInstallOption(_installRSSDataContext, InstallRSSOptionHandler, InstallRSSOption_ComboBox);
        }

        private void InstallOptionsPage_UninstallStartupOption_Checked(object sender, RoutedEventArgs e)
        {
            SetupCheckedUninstallOption(_softwareModel.UninstallStartupOperation, UninstallStartupOptionHandler);
        }

        private void InstallOptionsPage_UninstallAllOption_Checked(object sender, RoutedEventArgs e)
        {
            SetupCheckedUninstallOption(_softwareModel.UninstallAllOperation, UninstallAllOptionHandler);
        }

        private void InstallOptionsPage_FormatOption_Checked(object sender, RoutedEventArgs e)
        {
            SetupCheckedFormatOption();
        }

        /// <summary>
        /// Enables Next and shows details when an item is selected. Clearing the selection does not
        /// disable them again.
        /// </summary>
        private void InstallOptionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((e.AddedItems.Count - e.RemovedItems.Count) > 0)
            {
                InstallOptionsPage_NextButton.IsEnabled = true;
                InstallOptionsPage_DetailsPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Runs whichever action the last option setup stored; before any setup there is nothing to
        /// run.
        /// </summary>
        private void InstallOptionsPage_NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_installOptionHandler != null)
            {
                _installOptionHandler(sender, e);
            }
        }

        /// <summary>
        /// Locks the add-ons page during the can-install check. CanInstallUninstallQuery_Callback
        /// unlocks it because this page is last in the history when the check starts.
        /// </summary>
        private void RSSAddonsPage_NextButton_Click(object sender, RoutedEventArgs e)
        {
            RSSAddonsPage_NextButton.IsEnabled = false;
            RSSAddonsPage_BackButton.IsEnabled = false;
            RSSAddonsPage_RefreshWaitSpinner.IsSpinning = true;
            HideWarningBox();
            _softwareModel.StartCanInstallUninstallQuery(CanInstallUninstallQuery_Callback, _softwareModel.AvailableSoftwareSets.SelectedOperation);
        }

        /// <summary>
        /// Sends the operation stored on the confirmation page with true as the last argument.
        /// Continuing without format from FormatModal resends the same operation with false.
        /// </summary>
        private void ConfirmationPage_UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            HideWarningBox();
            SetConfirmationPageLocked(true);
            _softwareModel.StartUpdateSoftwareRequest(UpdateSoftwareRequest_Callback, ConfirmationPage.DataContext as UpdateOperation, true);
        }

        private void GeneralBackButton_Click(object sender, RoutedEventArgs e)
        {
            PreviousPage();
        }

        private void WarningMessageCloseButton_Click(object sender, RoutedEventArgs e)
        {
            HideWarningBox();
        }

        /// <summary>
        /// A null or false DialogResult ends here with no action.
        /// </summary>
        private void FormatModal_Closed(object sender, EventArgs e)
        {
            FormatModal modal = (FormatModal)sender;
            if (modal.DialogResult ?? false)
            {
                if (modal.ContinueWithoutFormat)
                {
                    SetConfirmationPageLocked(true);
                    _softwareModel.StartUpdateSoftwareRequest(UpdateSoftwareRequest_Callback, ConfirmationPage.DataContext as UpdateOperation, false);
                }
                else // they said yes
                {
                    // Locks whichever page is on top; FormatRequest_Callback unlocks the same page
                    // before it resets the history.
                    SetLastPageLocked(true);
                    HideWarningBox();
                    _softwareModel.StartFormatRequest(FormatRequest_Callback,modal.KeepNetworkSettings);
                }
            }
        }

        /// <summary>
        /// Format starts from the options page or, after a Corrupt reply, from the confirmation
        /// page, so any page other than the first two is handled as the confirmation page.
        /// </summary>
        private void SetLastPageLocked(bool lockPage)
        {
            if (_pageHistory.Last.Value == InstalledSoftwarePage)
            {
                SetInstalledSoftwarePageLocked(lockPage);
            }
            else if (_pageHistory.Last.Value == InstallOptionsPage)
            {
                SetInstallOptionsPageLocked(lockPage);
            }
            else // confirmation page
            {
                SetConfirmationPageLocked(lockPage);
            }
        }
        #endregion
    }
}
