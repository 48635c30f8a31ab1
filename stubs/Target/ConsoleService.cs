// Stand-in for the target's console service: GET /rtexecsvc/Console?pos=N answers the position after
// the output returned, on the first line, then the console output after pos. The console is the
// text of console.log in the data folder, which grows as anything appends to it.
using System;
using System.Globalization;
using System.IO;
using System.Net;

namespace Target
{
    public partial class TargetServer
    {
        private bool ServeConsole(HttpListenerContext context, string path)
        {
            if (path != "/rtexecsvc/Console" || context.Request.HttpMethod != "GET")
            {
                return false;
            }
            string file = Path.Combine(DataFolder, "console.log");
            string output = File.Exists(file) ? File.ReadAllText(file) : "";
            uint pos;
            if (!uint.TryParse(context.Request.QueryString["pos"], NumberStyles.None, CultureInfo.InvariantCulture, out pos))
            {
                pos = 0;
            }
            int start = (int)Math.Min(pos, (uint)output.Length);
            Answer(context, 200, output.Length.ToString(CultureInfo.InvariantCulture) + "\n" + output.Substring(start));
            return true;
        }
    }
}
