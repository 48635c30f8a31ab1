/*
 * Drives the software management module's MainPage, signed in as admin, through a Session against
 * a copy of the stub target's sample data. Each test sends commands and checks the screen as the
 * runner prints it, then usually reads the target's installed.xml to see what an install,
 * uninstall or format really did. Tests that need other data dispose the default session and start
 * a new one whose prepare callback writes extra repository files before the target starts. Update
 * wraps the shared confirm-and-wait step. Most flows move from the installed list through the
 * options page and the confirmation page to the progress page and back.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace FrontEnd.Tests
{
    public sealed class SoftwarePageTests : IDisposable
    {
        /// <summary>
        /// Not readonly because several tests replace it with a session built on different data;
        /// Dispose then cleans up whichever session is current.
        /// </summary>
        private Session _session = new Session("NationalInstruments.Config.Software", "MainPage", "admin admin");

        public void Dispose()
        {
            _session.Dispose();
        }

        private string Software(string name)
        {
            // The name may include a subfolder, as in "repositories/Main.xml", which Path.Combine
            // keeps as part of the last segment.
            return System.IO.Path.Combine(_session.Data, "software", name);
        }

        private string[] Installed()
        {
            // Gives each child of installed.xml as "NAME VERSION" in document order, so tests
            // compare the exact order the target wrote; a missing attribute adds nothing to that
            // half of the string.
            return XElement.Load(Software("installed.xml")).Elements().Select(e => (string)e.Attribute("NAME") + " " + (string)e.Attribute("VERSION")).ToArray();
        }

        /// <summary>Confirms the update on the confirmation page and waits for its end.</summary>
        private void Update()
        {
            _session.Do("click ConfirmationPage_UpdateButton");
            // The newline right after "Done" matches only a Done button without a "(disabled)"
            // suffix, so the wait ends once the update has finished; Until polls every 50 ms for
            // up to 10 s.
            Assert.True(_session.Until(() => _session.Screen.Contains("Button #UpdateProgressPage_DoneButton \"Done\"\n"), 10000));
        }

        [Fact]
        public void OpeningThePageListsTheInstalledSoftwareAndSelectingShowsDetails()
        {
            string screen = _session.Screen;
            Assert.Contains("TreeViewItem \"Data Logger\" [selected]", screen);
            Assert.Contains("TreeViewItem \"Base System\"", screen);
            Assert.Contains("TextBlock #InstalledSoftwarePage_AbstractText \"Logs the measurements of the target.\"", screen);
            _session.Do("select InstalledSoftwarePage_SoftwareTree Base System");
            Assert.Contains("TextBlock #InstalledSoftwarePage_VersionText \"13.0\"", _session.Screen);

            // The file is rewritten behind the page's back, so the list changes only after
            // Refresh, which then selects the sole new package and drops the old ones.
            File.WriteAllText(Software("installed.xml"), "<INSTALLED CORRUPT=\"NO\"><SOFTPKG NAME=\"x\" VERSION=\"1.0\" TYPE=\"VISIBLE\"><TITLE>Other</TITLE></SOFTPKG></INSTALLED>");
            _session.Do("click InstalledSoftwarePage_RefreshButton");
            Assert.Contains("TreeViewItem \"Other\" [selected]", _session.Screen);
            Assert.DoesNotContain("Data Logger", _session.Screen);
        }

        [Fact]
        public void AddRemoveSoftwareListsARepositoryAndPicksTheOption()
        {
            Assert.Contains("ComboBox #InstalledSoftwarePage_RTRepoComboBox \"Main\"", _session.Screen);
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            string screen = _session.Screen;
            Assert.Contains("AccordianPanel #InstallOptionsPage_InstallStartupOption \"Install a startup application\" [x]", screen);
            Assert.Contains("ComboBox #InstallStartupOption_ComboBox \"2.0\"", screen);
            Assert.Contains("ComboBox #InstallRSSOption_ComboBox \"Base Software Set\"", screen);

            // Sets.xml is Main.xml without its STARTUP packages, so the "Sets" repository offers
            // no startup application.
            File.WriteAllText(Software("repositories/Sets.xml"), new XElement("REPOSITORY", XElement.Load(Software("repositories/Main.xml")).Elements().Where(e => (string)e.Attribute("TYPE") != "STARTUP")).ToString());
            _session.Do("click InstallOptionsPage_BackButton");
            _session.Do("type InstalledSoftwarePage_RTRepoTextBox Sets");
            // A name typed that the combo does not list leaves the combo with no shown text, which
            // is why the line ends right after its name.
            Assert.Contains("ComboBox #InstalledSoftwarePage_RTRepoComboBox\n", _session.Screen);
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            // With no startup application available, the software set option is checked and the
            // startup option is disabled.
            Assert.Contains("AccordianPanel #InstallOptionsPage_InstallRSSOption \"Install a software set\" [x]", _session.Screen);
            Assert.Contains("AccordianPanel #InstallOptionsPage_InstallStartupOption \"Install a startup application\" [ ] (disabled)", _session.Screen);

            _session.Do("click InstallOptionsPage_BackButton");
            // Choosing from the combo also fills the text box with that name.
            _session.Do("select InstalledSoftwarePage_RTRepoComboBox Archive");
            Assert.Contains("TextBox #InstalledSoftwarePage_RTRepoTextBox \"Archive\"", _session.Screen);
        }

        [Fact]
        public void InstallingAStartupApplicationShowsItsProgressAndTheNewList()
        {
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            _session.Do("click InstallOptionsPage_NextButton");
            // List entries are printed joined by " | "; the new startup application brings its
            // runtime engine, and the old version goes to the uninstall list.
            Assert.Contains("ItemsControl #ConfirmationPage_InstallingList \"Data Logger 2.0 | Runtime Engine 3.1\"", _session.Screen);
            Assert.Contains("ItemsControl #ConfirmationPage_UninstallingList \"Data Logger 1.0\"", _session.Screen);
            _session.Do("click ConfirmationPage_UpdateButton");
            // The status first passes through "Installing the component" before completion, so the
            // waits are checked in that order with separate time limits.
            Assert.True(_session.Until(() => _session.Screen.Contains("TextBlock #UpdateProgressPage_StatusText \"Installing the component\""), 5000));
            Assert.True(_session.Until(() => _session.Screen.Contains("TextBlock #UpdateProgressPage_StatusText \"The update completed.\""), 10000));
            Assert.Equal(new[] { "base 13.0", "startup-app 2.0", "runtime 3.1" }, Installed());
            _session.Do("click UpdateProgressPage_DoneButton");
            Assert.Contains("TreeViewItem \"Runtime Engine\"", _session.Screen);
            Assert.Contains("StackPanel #InstalledSoftwarePage", _session.Screen);
        }

        [Fact]
        public void UninstallingTheStartupApplication()
        {
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            // The details follow the option chosen, also after the software set's were shown.
            _session.Do("check InstallOptionsPage_InstallRSSOption");
            // Checking the uninstall option after the software set option must replace the set's
            // details with the installed startup application's title and version.
            _session.Do("check InstallOptionsPage_UninstallStartupOption");
            Assert.Contains("StackPanel #InstallOptionsPage_DetailsPanel\n          TextBlock \"Data Logger\"\n          TextBlock \"1.0\"", _session.Screen);
            _session.Do("click InstallOptionsPage_NextButton");
            Assert.Contains("ItemsControl #ConfirmationPage_UninstallingList \"Data Logger 1.0\"", _session.Screen);
            Update();
            // Only the base package is left once the startup application is removed.
            Assert.Equal(new[] { "base 13.0" }, Installed());
        }

        [Fact]
        public void InstallingASoftwareSetWithItsAddons()
        {
            // Adds Runtime Engine 3.1 to the installed list and refreshes, so the set install has
            // something to replace and lists it for uninstalling.
            XElement installed = XElement.Load(Software("installed.xml"));
            installed.Add(new XElement("SOFTPKG", new XAttribute("NAME", "runtime"), new XAttribute("VERSION", "3.1"), new XAttribute("TYPE", "VISIBLE"), new XElement("TITLE", "Runtime Engine")));
            installed.Save(Software("installed.xml"));
            _session.Do("click InstalledSoftwarePage_RefreshButton");
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            _session.Do("check InstallOptionsPage_InstallRSSOption");
            _session.Do("click InstallOptionsPage_NextButton");
            Assert.Contains("TreeView #RSSAddonsPage_AddonsTree", _session.Screen);
            // Checking an addon by its title also checks the addon it depends on, here Web Server.
            _session.Do("check WebDAV Server");
            string screen = _session.Screen;
            Assert.Contains("TreeViewItem \"WebDAV Server\" [x]", screen);
            Assert.Contains("TreeViewItem \"Web Server\" [x]", screen);
            // Expanding the Drivers node shows its items, which stay unchecked until chosen.
            _session.Do("expand Drivers");
            Assert.Contains("TreeViewItem \"Scope Driver\" [ ]", _session.Screen);
            _session.Do("click RSSAddonsPage_NextButton");
            Assert.Contains("ItemsControl #ConfirmationPage_InstallingList \"Base System 14.0 | Web Server 14.0 | WebDAV Server 14.0\"", _session.Screen);
            Assert.Contains("ItemsControl #ConfirmationPage_UninstallingList \"Runtime Engine 3.1\"", _session.Screen);
            Update();
            // The set itself is recorded first, followed by the startup application the set brings
            // along with the base, web and WebDAV packages.
            Assert.Equal(new[] { "baseset 14.0", "startup-app 1.0", "base 14.0", "web 14.0", "webdav 14.0" }, Installed());

            _session.Do("click UpdateProgressPage_DoneButton");
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            _session.Do("check InstallOptionsPage_InstallRSSOption");
            _session.Do("select InstallRSSOption_ComboBox Scope Software Set");
            _session.Do("click InstallOptionsPage_NextButton");
            // Text gathers the message body across lines, so only its start is checked; the page
            // stays on the options page because nothing is installed.
            Assert.StartsWith("The software cannot be installed: a dependency is missing.\nScope Driver 14.0 requires scope-firmware", _session.Text("MessageBody"));
            Assert.Contains("StackPanel #InstallOptionsPage", _session.Screen);
        }

        [Fact]
        public void AHiddenAddonThatAnotherChosenAddonNeedsStaysWhenOneUsingItIsDropped()
        {
            _session.Dispose();
            // Hidden.xml holds Alpha (a), Beta (b, needs a and h), Gamma (c, needs h) and a helper
            // h with no TYPE, offered by one set as addons with h marked HIDE.
            _session = new Session("NationalInstruments.Config.Software", "MainPage", "admin admin", data =>
                File.WriteAllText(System.IO.Path.Combine(data, "software", "repositories", "Hidden.xml"), new XElement("REPOSITORY",
                    new XElement("SOFTPKG", new XAttribute("NAME", "a"), new XAttribute("VERSION", "1.0"), new XAttribute("TYPE", "VISIBLE"), new XElement("TITLE", "Alpha")),
                    new XElement("SOFTPKG", new XAttribute("NAME", "b"), new XAttribute("VERSION", "1.0"), new XAttribute("TYPE", "VISIBLE"), new XElement("TITLE", "Beta"),
                        new XElement("DEPENDENCY", new XAttribute("NAME", "a")), new XElement("DEPENDENCY", new XAttribute("NAME", "h"))),
                    new XElement("SOFTPKG", new XAttribute("NAME", "c"), new XAttribute("VERSION", "1.0"), new XAttribute("TYPE", "VISIBLE"), new XElement("TITLE", "Gamma"),
                        new XElement("DEPENDENCY", new XAttribute("NAME", "h"))),
                    new XElement("SOFTPKG", new XAttribute("NAME", "h"), new XAttribute("VERSION", "1.0"), new XElement("TITLE", "Helper")),
                    new XElement("SOFTWARESET", new XAttribute("NAME", "set"), new XAttribute("VERSION", "1.0"), new XElement("TITLE", "Helper Set"),
                        new[] { "a", "b", "c" }.Select(name => new XElement("STACKITEM", new XAttribute("NAME", name), new XAttribute("VERSION", "1.0"), new XAttribute("TYPE", "ADDON"))),
                        new XElement("STACKITEM", new XAttribute("NAME", "h"), new XAttribute("VERSION", "1.0"), new XAttribute("TYPE", "ADDON"), new XAttribute("HIDE", "YES")))).ToString()));
            _session.Do("type InstalledSoftwarePage_RTRepoTextBox Hidden");
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            _session.Do("check InstallOptionsPage_InstallRSSOption");
            _session.Do("click InstallOptionsPage_NextButton");
            _session.Do("check Gamma");
            _session.Do("check Beta");
            // Dropping Alpha unchecks Beta, which needs it, while Gamma, which shares the hidden
            // helper with Beta, must stay checked.
            _session.Do("uncheck Alpha");
            Assert.Contains("TreeViewItem \"Beta\" [ ]", _session.Screen);
            Assert.Contains("TreeViewItem \"Gamma\" [x]", _session.Screen);
        }

        [Fact]
        public void UninstallingAllSoftware()
        {
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            _session.Do("check InstallOptionsPage_UninstallAllOption");
            _session.Do("click InstallOptionsPage_NextButton");
            // Uninstalling everything lists every installed package in installed.xml order.
            Assert.Contains("ItemsControl #ConfirmationPage_UninstallingList \"Data Logger 1.0 | Base System 13.0\"", _session.Screen);
            Update();
            Assert.Empty(Installed());
            _session.Do("click UpdateProgressPage_DoneButton");
            // With nothing installed, the details title shows an empty string.
            Assert.Contains("TextBlock #InstalledSoftwarePage_TitleText \"\"", _session.Screen);
        }

        [Fact]
        public void APageOpenedWhileAnUpdateRunsShowsItsProgress()
        {
            _session.Dispose();
            // Long.xml offers one startup package with twelve dependencies, so the update has many
            // components and is still running when the page is reopened.
            _session = new Session("NationalInstruments.Config.Software", "MainPage", "admin admin", data =>
                File.WriteAllText(System.IO.Path.Combine(data, "software", "repositories", "Long.xml"), new XElement("REPOSITORY",
                    new XElement("SOFTPKG", new XAttribute("NAME", "big"), new XAttribute("VERSION", "1.0"), new XAttribute("TYPE", "STARTUP"),
                        Enumerable.Range(0, 12).Select(i => new XElement("DEPENDENCY", new XAttribute("NAME", "lib" + i)))),
                    Enumerable.Range(0, 12).Select(i => new XElement("SOFTPKG", new XAttribute("NAME", "lib" + i), new XAttribute("VERSION", "1.0")))).ToString()));
            _session.Do("type InstalledSoftwarePage_RTRepoTextBox Long");
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            _session.Do("click InstallOptionsPage_NextButton");
            _session.Do("click ConfirmationPage_UpdateButton");
            // Reopen disposes the runner and starts a new one against the same target, so the
            // progress page must come from the target's running update.
            _session.Reopen();
            Assert.Contains("StackPanel #UpdateProgressPage", _session.Screen);
            // The newline makes this match only the page's own panel, not child elements whose
            // names start with "InstalledSoftwarePage_".
            Assert.DoesNotContain("StackPanel #InstalledSoftwarePage\n", _session.Screen);
            Assert.True(_session.Until(() => _session.Screen.Contains("Button #UpdateProgressPage_DoneButton \"Done\"\n"), 10000));
        }

        [Fact]
        public void FormattingWithEachNetworkOptionAndOfferedForCorruptSoftware()
        {
            // Each entry is "radio button name:expected FORMATOPTIONS value"; for example
            // "PreserveAllRadioButton:4096" checks that button and expects FORMATOPTIONS="4096" in
            // installed.xml.
            foreach (string option in new[] { "ResetAndDisableRadioButton:0", "PreserveAndDisableRadioButton:4", "PreserveAllRadioButton:4096" })
            {
                _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
                _session.Do("check InstallOptionsPage_FormatOption");
                _session.Do("click InstallOptionsPage_NextButton");
                _session.Do("check " + option.Split(':')[0]);
                _session.Do("click FormatButton");
                Assert.True(_session.Until(() => _session.Screen.Contains("TextBlock #UpdateProgressPage_StatusText \"The format completed.\""), 10000));
                Assert.Equal(option.Split(':')[1], (string)XElement.Load(Software("installed.xml")).Attribute("FORMATOPTIONS"));
                // A format of any kind leaves no installed software, and the list shows no items
                // afterwards.
                Assert.Empty(Installed());
                _session.Do("click UpdateProgressPage_DoneButton");
                Assert.DoesNotContain("TreeViewItem", _session.Screen);
            }

            // CORRUPT="YES" makes the update open the format dialog with a recommendation;
            // checking DoNotFormatCheckBox lets the update go ahead without formatting.
            File.WriteAllText(Software("installed.xml"), "<INSTALLED CORRUPT=\"YES\"><SOFTPKG NAME=\"base\" VERSION=\"13.0\" TYPE=\"VISIBLE\"><TITLE>Base System</TITLE></SOFTPKG></INSTALLED>");
            _session.Do("click InstalledSoftwarePage_RefreshButton");
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            _session.Do("click InstallOptionsPage_NextButton");
            _session.Do("click ConfirmationPage_UpdateButton");
            Assert.Contains("FormatModal \"Format\"", _session.Screen);
            Assert.Contains("TextBlock #RecommendedTextBlock", _session.Screen);
            _session.Do("check DoNotFormatCheckBox");
            _session.Do("click FormatButton");
            Assert.True(_session.Until(() => _session.Screen.Contains("The update completed."), 10000));
            Assert.Contains("startup-app 2.0", Installed());
        }

        [Fact]
        public void FailuresShowTheirText()
        {
            // The Archive repository makes the target fail the update with a full disk, so the
            // failure text is shown and the installed list keeps version 1.0.
            _session.Do("select InstalledSoftwarePage_RTRepoComboBox Archive");
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            _session.Do("click InstallOptionsPage_NextButton");
            Update();
            Assert.Contains("TextBlock #UpdateProgressPage_StatusText \"The update failed: The disk of the target is full.\"", _session.Screen);
            Assert.Contains("startup-app 1.0", Installed());

            _session.Do("click UpdateProgressPage_DoneButton");
            // A repository the target cannot find raises a warning box instead of opening the
            // options page, and its close button removes it.
            _session.Do("type InstalledSoftwarePage_RTRepoTextBox Nowhere");
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            Assert.Contains("Border #WarningMessageBox", _session.Screen);
            Assert.Contains("TextBlock #MessageBody \"Reading the available software failed: the software installation service was not found on the target.\"", _session.Screen);
            _session.Do("click WarningMessageCloseButton");
            Assert.DoesNotContain("WarningMessageBox", _session.Screen);
        }

        [Fact]
        public void WhatTheUserMayDoFollowsThePermissions()
        {
            _session.Dispose();
            // The session signs in as viewer, then the test switches to guest, which has no right
            // to manage software; the repository combo is disabled and the add/remove button does
            // nothing.
            _session = new Session("NationalInstruments.Config.Software", "MainPage", "viewer viewer");
            _session.Do("login guest guest");
            Assert.Contains("TextBlock #MessageBody \"You do not have permission to manage the software of the target.\"", _session.Screen);
            Assert.Contains("ComboBox #InstalledSoftwarePage_RTRepoComboBox (disabled)", _session.Screen);
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            Assert.DoesNotContain("#InstallOptionsPage", _session.Screen);

            // Signing in as admin re-enables the combo with its selection and clears the
            // permission warning, without reopening the page.
            _session.Do("login admin admin");
            Assert.Contains("ComboBox #InstalledSoftwarePage_RTRepoComboBox \"Main\"\n", _session.Screen);
            Assert.DoesNotContain("WarningMessageBox", _session.Screen);
            _session.Do("click InstalledSoftwarePage_AddRemoveSoftwareButton");
            Assert.Contains("StackPanel #InstallOptionsPage", _session.Screen);
        }
    }
}
