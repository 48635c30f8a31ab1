/*
 * Splits, joins and inspects path strings using a separator chosen at construction, which every
 * method after the constructor reads from PathSeparator. Split calls IsRootPath both to keep a
 * root path whole and to keep the separator on a parent that is itself a root.
 */
namespace Path
{
    public class PathHelper
    {
        public string PathSeparator { get; set; }

        public PathHelper(string pathSeparator)
        {
            this.PathSeparator = pathSeparator;
        }

        public string Join(string basePath, string newPath)
        {
            string result = basePath;
            // A separator is inserted only when neither side supplies one, so with "/"
            // Join("/usr", "bin") gives "/usr/bin".
            if ((!basePath.EndsWith(PathSeparator))
                && (!newPath.StartsWith(PathSeparator)))
            {
                result += PathSeparator;
            }
            result += newPath;
            return result;
        }

        public string[] Split(string path)
        {
            string[] tokens = new string[2];
            if (IsRootPath(path))
            {
                tokens[0] = path;
                tokens[1] = ""; // File name for a root path is always empty.
            }
            else
            {
                string fullPath = path;
                // A trailing separator is dropped first so that "/usr/" names "usr" rather than an
                // empty last part.
                if (path.EndsWith(this.PathSeparator))
                {
                    fullPath = fullPath.Substring(0, fullPath.Length - this.PathSeparator.Length);
                }
                int lastSepPos = fullPath.LastIndexOf(this.PathSeparator);
                // A bare name has no parent: its parent token is empty.
                tokens[0] = (lastSepPos >= 0) ? fullPath.Substring(0, lastSepPos) : "";
                // A parent that is a root keeps its separator: for "/usr", lastSepPos is 0, the
                // parent is "" and becomes "/", and the name is "usr".
                if ((lastSepPos >= 0) && IsRootPath(tokens[0] + this.PathSeparator))
                {
                    tokens[0] = tokens[0] + this.PathSeparator;
                }
                tokens[1] = (lastSepPos >= 0) ? fullPath.Substring(lastSepPos + this.PathSeparator.Length) : fullPath;
            }

            return tokens;
        }

        public bool IsRootPath(string path)
        {
            bool result = false;
            if (string.IsNullOrEmpty(path) != true)
            {
                // Only these three exact strings count as roots, compared case-sensitively.
                result = (path == "c:\\") || (path == "/") || (path == "/c/");
            }

            return result;
        }

        public string GetFileExtension(string path)
        {
            string ext = "";
            // The dot must lie after the last separator, so with "/" the path "a.b/c" has no
            // extension; with no separator that bound is -1 and any dot counts.
            int extIndex = path.LastIndexOf('.');
            // No dot in the file name, or a dot as the last character, gives an empty extension.
            if ((extIndex > path.LastIndexOf(PathSeparator)) && ((extIndex + 1) < path.Length))
            {
                ext = path.Substring(extIndex + 1);
            }

            return ext;
        }
    }
}
