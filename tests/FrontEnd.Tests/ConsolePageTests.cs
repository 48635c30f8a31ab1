/*
 * Tests the console page through a Session opened on it. Each test drives the page with text
 * commands, appends text to the console.log file in the session's data folder, and checks the page
 * through its output box or the rendered screen text. xUnit builds a new instance for each test,
 * so each test gets its own Session, and Dispose releases it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Xunit;

namespace FrontEnd.Tests
{
    public sealed class ConsolePageTests : IDisposable
    {
        /// <summary>
        /// Built once per test instance, so no test sees page state left by another.
        /// </summary>
        private readonly Session _session = new Session("NationalInstruments.WIF.Extensions.Console", "ConsolePage");

        public void Dispose()
        {
            _session.Dispose();
        }

        private string Output
        {
            // Read afresh on each access, so a value kept before a command is stale after it.
            get { return _session.Text("_consoleOutput"); }
        }

        private void Append(string text)
        {
            // Writes to the log on disk, not through the page, so the page shows the text only
            // after a manual or automatic refresh.
            File.AppendAllText(System.IO.Path.Combine(_session.Data, "console.log"), text);
        }

        [Fact]
        public void OpeningThePageShowsTheOutputSoFar()
        {
            // On opening, the output must equal the whole log file with no refresh.
            Assert.Equal(File.ReadAllText(System.IO.Path.Combine(_session.Data, "console.log")), Output);
            Assert.Contains("ConsolePage \"Console\"", _session.Screen);
        }

        [Fact]
        public void RefreshShowsAnAppendedLineOnce()
        {
            Append("appended line\n");
            // Two refreshes after one append: the line must still appear exactly once, so a
            // refresh may not add again what is already shown.
            _session.Do("click _refreshButton");
            _session.Do("click _refreshButton");
            Assert.Single(Output.Split('\n'), line => line == "appended line");
        }

        [Fact]
        public void AutomaticRefreshPicksUpLinesEverySecondUntilUnchecked()
        {
            _session.Do("check _autoRefreshCheckbox");
            // While automatic refresh is on, the Refresh button is disabled.
            Assert.Contains("Button #_refreshButton \"Refresh\" (disabled)", _session.Screen);
            Append("while checked\n");
            // Until polls for up to 2500 ms, which spans at least two of the one-second refresh
            // ticks.
            Assert.True(_session.Until(() => Output.Contains("while checked"), 2500));

            _session.Do("uncheck _autoRefreshCheckbox");
            Assert.Contains("Button #_refreshButton \"Refresh\"\n", _session.Screen);
            Append("after unchecking\n");
            // 1500 ms covers at least one full second-long interval, so a refresh still running
            // after unchecking would have shown the line.
            _session.Do("wait 1500");
            Assert.DoesNotContain("after unchecking", Output);
        }

        [Fact]
        public void HistorySizeKeepsThatManyCharactersAndRefusesValuesOutsideItsRange()
        {
            _session.Do("type _historySizeTextBox 1024");
            // 1500 'a' characters plus "tail" append 1504 characters, more than the 1024 allowed,
            // so the refresh keeps exactly the last 1024 and the output ends in "tail".
            Append(new string('a', 1500) + "tail");
            _session.Do("click _refreshButton");
            Assert.Equal(1024, Output.Length);
            Assert.EndsWith("tail", Output);

            _session.Do("type _historySizeTextBox 1023");
            // 1023 lies just below the size accepted above, and 2097153 is one past 2 MiB; both
            // show an error on the text box.
            Assert.Contains("#_historySizeTextBox \"1023\" (error: ", _session.Screen);
            _session.Do("type _historySizeTextBox 2097153");
            Assert.Contains("(error: ", _session.Screen);
            Append("more");
            _session.Do("click _refreshButton");
            // After both refused values the trim is still 1024, so a refused value leaves the last
            // accepted size in force; the last 1024 characters now end in "tailmore".
            Assert.Equal(1024, Output.Length);
            Assert.EndsWith("tailmore", Output);
        }

        [Fact]
        public void LosingViewConsoleOutputTurnsAutomaticRefreshOff()
        {
            _session.Do("check _autoRefreshCheckbox");
            _session.Do("login admin admin");
            // Signing in as admin leaves automatic refresh checked.
            Assert.Contains("#_autoRefreshCheckbox \"Automatically refresh every second\" [x]", _session.Screen);

            _session.Do("login guest guest");
            // Signing in as guest unchecks the box and re-enables Refresh.
            Assert.Contains("#_autoRefreshCheckbox \"Automatically refresh every second\" [ ]", _session.Screen);
            Assert.Contains("Button #_refreshButton \"Refresh\"\n", _session.Screen);
        }

        [Fact]
        public void AnUnhandledExceptionIsReportedToThePage()
        {
            // Throws on the dispatcher, not inside the page; Settle lets the queued work run, and
            // TakeOutput returns what the runner collected.
            Deployment.Current.Dispatcher.BeginInvoke(() => { throw new InvalidOperationException("broken \"here\""); });
            _session.Runner.Settle();
            string output = _session.Runner.TakeOutput();
            // The page receives the error as an eval of a JavaScript throw, with the message's
            // double quotes turned into single quotes so they cannot end the string literal early.
            Assert.StartsWith("eval: throw new Error(\"Unhandled Error in Silverlight Application broken 'here'", output);
            Assert.DoesNotContain("unhandled exception", output);
        }
    }
}
