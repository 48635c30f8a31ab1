/*
 * Tests the window that invokes a web service method, opened from the web services management page
 * in a session given "admin admin" as its sign-in. Open selects a service and a method in the two
 * grids and clicks Invoke; the tests then fill in parameters, body, headers or credentials, press
 * Execute and read the request and response text boxes. The methods called here echo each value
 * they receive as a Name/Value pair in XML, which is how the tests see what reached the server.
 */
using System;
using System.IO;
using Xunit;

namespace FrontEnd.Tests
{
    public sealed class InvokeWindowTests : IDisposable
    {
        private readonly Session _session = new Session("WebServicesManagement", "WebServicesManagementPage", "admin admin");

        public void Dispose()
        {
            _session.Dispose();
        }

        private void Open(string service, string method)
        {
            _session.Do("select WebServicesGrid " + service);
            _session.Do("select MethodsGrid " + method);
            _session.Do("click invokeBtn");
        }

        private string Response
        {
            // Read afresh at each access, so it always shows the latest response.
            get { return _session.Text("_responseTextBox"); }
        }

        [Fact]
        public void InvokingAGetMethodSendsTheUrlParameters()
        {
            Open("Calculator", "GET");
            Assert.Contains("InvokeWindow #_window \"Invoke Web Method\"", _session.Screen);
            // Selecting a parameter row by name and then editing sets that parameter's value.
            _session.Do("select _terminalsDataGrid a");
            _session.Do("edit _terminalsDataGrid 5");
            _session.Do("select _terminalsDataGrid b");
            _session.Do("edit _terminalsDataGrid 7");
            // For GET, the content text "x=1" also reaches the server as a parameter, echoed below
            // next to a and b.
            _session.Do("type _contentTextBox x=1");
            _session.Do("click _submitButton");
            string request = _session.Text("_requestTextBox");
            // The request box lists the method and each parameter.
            Assert.Contains("Method: : GET", request);
            Assert.Contains("a: 5\nb: 7", request);
            Assert.Contains("Status Code: : 200 OK", Response);
            Assert.Contains("Content-Type: text/xml", Response);
            Assert.Contains("<Name>a</Name>\n    <Value>5</Value>", Response);
            Assert.Contains("<Name>b</Name>\n    <Value>7</Value>", Response);
            Assert.Contains("<Name>x</Name>\n    <Value>1</Value>", Response);
        }

        [Fact]
        public void InvokingAPostMethodSendsATypedBodyOrAFile()
        {
            Open("Calculator", "/echo");
            // The /echo method opens on the Content tab and shows no parameter grid.
            Assert.Contains("TabItem \"Content\" [selected]", _session.Screen);
            Assert.DoesNotContain("_terminalsDataGrid", _session.Screen);
            _session.Do("type _contentTextBox {\"value\": 3}");
            _session.Do("select _contentTypeComboBox application/json");
            _session.Do("click _submitButton");
            Assert.Contains("<Name>Body</Name>\n    <Value>{\"value\": 3}</Value>", Response);
            // The body and the content type picked in the combo box are both echoed back.
            Assert.Contains("<Name>Content-Type</Name>\n    <Value>application/json</Value>", Response);

            string file = System.IO.Path.GetTempFileName();
            File.WriteAllText(file, "file body");
            _session.Do("file " + file);
            // Choose File loads the file's text into the content box.
            _session.Do("click _chooseFileButton");
            Assert.Contains("TextBox #_contentTextBox \"file body", _session.Screen);
            _session.Do("click _submitButton");
            Assert.Contains("<Name>Body</Name>\n    <Value>file body</Value>", Response);
            // A body loaded from a file is sent as application/octet-stream in place of the JSON
            // type picked earlier.
            Assert.Contains("<Value>application/octet-stream</Value>", Response);
            // Removes the temp file that GetTempFileName created.
            File.Delete(file);
        }

        [Fact]
        public void HeadersAreAddedCheckedAndRemoved()
        {
            Open("Calculator", "GET");
            _session.Do("select _terminalsDataGrid a");
            _session.Do("edit _terminalsDataGrid 1");
            _session.Do("select _terminalsDataGrid b");
            _session.Do("edit _terminalsDataGrid 2");
            _session.Do("click _addHeaderButton");
            // A new header row with an empty name disables Execute.
            Assert.Contains("Button #_submitButton \"Execute\" (disabled)", _session.Screen);
            _session.Do("edit _headersDataGrid");
            Assert.Contains("(error: The header name or value cannot be an empty string.)", _session.Screen);
            Assert.Contains("Button #_submitButton \"Execute\" (disabled)", _session.Screen);
            // The first edit sets the header's name and the second its value; with both filled,
            // Execute is enabled again.
            _session.Do("edit _headersDataGrid X-Test");
            _session.Do("edit _headersDataGrid hello");
            Assert.Contains("DataGridRow \"X-Test | hello\"", _session.Screen);
            Assert.Contains("Button #_submitButton \"Execute\"\n", _session.Screen);
            _session.Do("click _submitButton");
            Assert.Contains("<Name>X-Test</Name>\n    <Value>hello</Value>", Response);

            // A name left untouched is refused when the user moves to another row.
            _session.Do("click _addHeaderButton");
            _session.Do("select _headersDataGrid X-Test");
            // Moving away from the new row with its name empty brings the same error and disables
            // Execute again.
            Assert.Contains("(error: The header name or value cannot be an empty string.)", _session.Screen);
            Assert.Contains("Button #_submitButton \"Execute\" (disabled)", _session.Screen);
            // Filling both cells of the new row clears the error.
            _session.Do("edit _headersDataGrid X-Other");
            _session.Do("edit _headersDataGrid v");

            _session.Do("select _headersDataGrid X-Test");
            _session.Do("click _removeHeaderButton");
            // Only the screen text before the request box is checked, since that box can still
            // show the earlier request that held X-Test.
            Assert.DoesNotContain("X-Test", _session.Runner.Screen().Split("_requestTextBox")[0]);
            _session.Do("click _submitButton");
            Assert.DoesNotContain("X-Test", Response);
        }

        [Fact]
        public void CredentialsSignInFirstAndAWrongPasswordIsReported()
        {
            Open("Calculator", "/store");
            _session.Do("check _useCredentialsCheckBox");
            _session.Do("type _usernameTextBox admin");
            _session.Do("type _passwordBox wrong");
            _session.Do("click _submitButton");
            // With credentials checked, a sign-in runs before the call, and a wrong password is
            // reported in the response box.
            Assert.Contains("Attempt to log in with credentials failed.", Response);

            _session.Do("type _passwordBox admin");
            _session.Do("click _submitButton");
            // With the right password the call itself goes through.
            Assert.Contains("Status Code: : 200 OK", Response);
        }

        [Fact]
        public void CloseClosesTheWindowAndHttpsFollowsTheServer()
        {
            Open("Calculator", "GET");
            // Here the HTTPS box is unchecked and disabled, so the user cannot change it.
            Assert.Contains("CheckBox #_useHttpsCheckBox \"Use HTTPS:\" [ ] (disabled)", _session.Screen);
            _session.Do("click _closeButton");
            Assert.DoesNotContain("InvokeWindow", _session.Screen);
        }
    }
}
