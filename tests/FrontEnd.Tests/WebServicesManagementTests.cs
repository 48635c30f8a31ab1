/*
 * These xUnit tests drive the web services management page through a Session, sending commands
 * such as "select" and "click" with Do and checking the text rendered in Screen. They also check
 * the service XML files under the session's Data directory for each service's status, PID and
 * existence. Each test opens its own Session, signs in with credentials such as "admin admin",
 * "viewer viewer" or "guest guest", and either starts on the page or passes null and reaches it
 * through the app's own start. Some tests change the webservers configuration under Data, or
 * overwrite its key file, to force failures or restricted modes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace FrontEnd.Tests
{
    public class WebServicesManagementTests
    {
        /// <summary>
        /// Builds the path Data/webservices/Application/&lt;name&gt;.xml, where each deployed
        /// service keeps its state file; tests read it after actions to confirm the change reached
        /// storage and not just the grid.
        /// </summary>
        private static string Service(Session session, string name)
        {
            return System.IO.Path.Combine(session.Data, "webservices", "Application", name + ".xml");
        }

        private static string StatusOf(Session session, string name)
        {
            // The explicit string conversion of XAttribute yields null when Status is absent, so a
            // missing attribute fails the Assert.Equal instead of throwing here.
            return (string)XDocument.Load(Service(session, name)).Root.Attribute("Status");
        }

        [Fact]
        public void OpeningThePageListsTheServicesWithTheirStatus()
        {
            using (Session session = new Session("WebServicesManagement", "WebServicesManagementPage", "admin admin"))
            {
                string screen = session.Screen;
                Assert.Contains("DataGridRow \"Calculator | Running\"", screen);
                Assert.Contains("DataGridRow \"Logger | Paused\"", screen);
                Assert.DoesNotContain("ErrorDisplay", screen);
            }

            // The signed date reads the same under a culture with another calendar.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("th-TH");
            try
            {
                using (Session session = new Session("WebServicesManagement", "WebServicesManagementPage", "admin admin"))
                {
                    Assert.Contains("DataGridRow \"Calculator | Running\"", session.Screen);
                }
            }
            finally
            {
                // Setting the default back to null inside finally lets later tests start threads
                // under the normal culture even if an assertion above fails.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void TheAppsOwnStartShowsTheViewFilledOnRefresh()
        {
            using (Session session = new Session("WebServicesManagement", null, "admin admin"))
            {
                // A null page makes the session start at the app's own first screen, so the
                // rendered text begins with MainPage.
                Assert.StartsWith("MainPage", session.Screen);
                // No rows exist before the first refresh, which proves the grid is filled by
                // refreshBtn and not on startup.
                Assert.DoesNotContain("DataGridRow", session.Screen);
                session.Do("click refreshBtn");
                Assert.Contains("DataGridRow \"Calculator | Running\"", session.Screen);
            }
        }

        [Fact]
        public void PauseResumeAndRestartChangeTheSelectedServices()
        {
            using (Session session = new Session("WebServicesManagement", "WebServicesManagementPage", "admin admin"))
            {
                session.Do("select WebServicesGrid Calculator Logger");
                session.Do("click pauseBtn");
                // The row keeps its [selected] marker after the action, so the selection survives
                // the grid being reloaded.
                Assert.Contains("DataGridRow \"Calculator | Paused\" [selected]", session.Screen);
                // The grid says Paused while the file says STOPPED, so the display label and the
                // stored status use different words for the same state.
                Assert.Equal("STOPPED", StatusOf(session, "Calculator"));

                session.Do("click resumeBtn");
                Assert.Contains("DataGridRow \"Calculator | Running\" [selected]", session.Screen);
                Assert.Contains("DataGridRow \"Logger | Running\" [selected]", session.Screen);
                Assert.Equal("STARTED", StatusOf(session, "Logger"));

                session.Do("select WebServicesGrid Logger");
                // The PID is captured before restarting so the next assertion can show that a new
                // process replaced the old one.
                string pid = (string)XDocument.Load(Service(session, "Logger")).Root.Attribute("PID");
                session.Do("click restartBtn");
                Assert.NotEqual(pid, (string)XDocument.Load(Service(session, "Logger")).Root.Attribute("PID"));
                Assert.Contains("DataGridRow \"Logger | Running\" [selected]", session.Screen);
                Assert.DoesNotContain("ErrorDisplay", session.Screen);
            }
        }

        [Fact]
        public void UndeployRemovesTheSelectedServices()
        {
            using (Session session = new Session("WebServicesManagement", "WebServicesManagementPage", "admin admin"))
            {
                session.Do("select WebServicesGrid Calculator Logger");
                session.Do("click undeployBtn");
                // With both services undeployed, no DataGridRow of any kind remains, which also
                // rules out a leftover method grid.
                Assert.DoesNotContain("DataGridRow", session.Screen);
                Assert.False(File.Exists(Service(session, "Calculator")));
                Assert.False(File.Exists(Service(session, "Logger")));
            }
        }

        [Fact]
        public void SelectingAServiceShowsItsMethods()
        {
            using (Session session = new Session("WebServicesManagement", "WebServicesManagementPage", "admin admin"))
            {
                session.Do("select WebServicesGrid Calculator");
                // Selecting a service fills a second grid with method, route and a third column,
                // which is empty except on /store, where it holds ManageWS.
                Assert.Contains("DataGridRow \"GET | /add/:a/:b | \"", session.Screen);
                Assert.Contains("DataGridRow \"POST | /echo | \"", session.Screen);
                Assert.Contains("DataGridRow \"POST | /store | ManageWS\"", session.Screen);
                session.Do("select WebServicesGrid Logger");
                Assert.Contains("DataGridRow \"GET | /entries | \"", session.Screen);
                // Selecting Logger replaces Calculator's methods instead of adding to them, so
                // Calculator's /store route must disappear.
                Assert.DoesNotContain("/store", session.Screen);
            }
        }

        [Fact]
        public void MessagesTellWhatTheUserCannotDo()
        {
            // Disables the plain Listen port and adds a single SSL virtual host on 8443, producing
            // the SSL-only configuration whose message and disabled Refresh button the first
            // session below expects.
            Action<string> sslOnly = data =>
            {
                string file = System.IO.Path.Combine(data, "webservers", "Application.xml");
                XDocument config = XDocument.Load(file);
                config.Root.Element("GlobalDirectives").Element("Ports").Element("Listen").SetAttributeValue("Enabled", "false");
                config.Root.Add(new XElement("VirtualHost", new XAttribute("HostIP", "*"), new XAttribute("HostPort", "8443"), new XAttribute("HostName", "SSL"),
                    new XElement("SSL", new XAttribute("Enabled", "true"))));
                config.Save(file);
            };
            // The fourth constructor argument receives the session's data directory, so the
            // configuration edit applies to this session's copy.
            using (Session session = new Session("WebServicesManagement", "WebServicesManagementPage", "admin admin", sslOnly))
            {
                Assert.Contains("TextBlock \"You cannot manage Web Services bundled", session.Screen);
                Assert.Contains("Button #refreshBtn \"Refresh\" (disabled)", session.Screen);
                Assert.DoesNotContain("DataGridRow", session.Screen);
            }
            using (Session session = new Session("WebServicesManagement", "WebServicesManagementPage", "viewer viewer"))
            {
                string screen = session.Screen;
                Assert.Contains("TextBlock \"You must supply an API key with Manage Web Services permissions.\"", screen);
                Assert.Contains("TextBlock \"You must supply an API key with undeploy Web Services permissions.\"", screen);
                // A viewer may view but not manage or undeploy, so only the two other permission
                // messages appear, and the grid still lists services.
                Assert.DoesNotContain("View Web Services permissions", screen);
                Assert.Contains("DataGridRow \"Calculator | Running\"", screen);
                session.Do("select WebServicesGrid Calculator");
                screen = session.Screen;
                // The trailing newline proves that no (disabled) suffix follows Refresh, so a
                // viewer can still refresh.
                Assert.Contains("Button #refreshBtn \"Refresh\"\n", screen);
                Assert.Contains("Button #pauseBtn \"Pause\" (disabled)", screen);
                Assert.Contains("Button #restartBtn \"Restart\" (disabled)", screen);
                Assert.Contains("Button #undeployBtn \"Undeploy\" (disabled)", screen);
            }
            using (Session session = new Session("WebServicesManagement", "WebServicesManagementPage", "guest guest"))
            {
                // A guest lacks even view permission, so the grid stays empty.
                Assert.Contains("TextBlock \"You must supply an API key with View Web Services permissions.\"", session.Screen);
                Assert.DoesNotContain("DataGridRow", session.Screen);
            }
        }

        [Fact]
        public void AFailureOpensTheErrorWindowThatOkCloses()
        {
            using (Session session = new Session("WebServicesManagement", "WebServicesManagementPage", "admin admin"))
            {
                string file = System.IO.Path.Combine(session.Data, "webservers", "Application.xml");
                XDocument config = XDocument.Load(file);
                // Pointing Listen at a port from Session.FreePort leaves the next refresh with no
                // server to reach, which this test expects to surface as the error window.
                config.Root.Element("GlobalDirectives").Element("Ports").Element("Listen").Value = Session.FreePort().ToString();
                config.Save(file);
                session.Do("click refreshBtn");
                Assert.Contains("ErrorDisplay #_window \"Error\"", session.Screen);
                Assert.Contains("TextBlock #MessageText \"Request failed due to a problem with the server or your request.\"", session.Screen);
                session.Do("click OKButton");
                Assert.DoesNotContain("ErrorDisplay", session.Screen);
            }
            using (Session session = new Session("WebServicesManagement", "WebServicesManagementPage", "admin admin"))
            {
                // Overwriting the key file changes the stored key, so the pause request below
                // comes back as a failure with an empty reason.
                File.WriteAllText(System.IO.Path.Combine(session.Data, "webservers", "Application.key"), "AAAA:BBBB");
                session.Do("select WebServicesGrid Calculator");
                session.Do("click pauseBtn");
                Assert.Contains("TextBlock #MessageText \"Reason: \"", session.Screen);
                // The file still reads STARTED, confirming that the failed pause left the stored
                // service state unchanged.
                Assert.Equal("STARTED", StatusOf(session, "Calculator"));
            }
        }
    }
}
