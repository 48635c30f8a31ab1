/*
 * Describes one web method row: its HTTP method, its URL mapping and the permissions it requires.
 * The Display attributes take their column labels from StringLibrary resources by key. The
 * permission set is turned into comma-separated text once, when the constructor assigns it, and
 * PermissionsString returns that cached text.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text;

namespace WebServicesManagement.Models
{
    using Resources = WebServicesManagement.Localization.StringLibrary;

    public class WebMethod
    {
        private string _PermissionsString = "";

        [Display(ResourceType = typeof(Resources), Name = "HttpMethodColumnLabel")]
        public string HttpMethod { get; set; }
        [Display(ResourceType = typeof(Resources), Name = "MappingColumnLabel")]
        public UrlMapping Mapping { get; set; }

        private HashSet<string> _Permissions;
        public HashSet<string> Permissions
        {
            get
            {
                return _Permissions;
            }
            // The setter is private and runs only from the constructor, so PermissionsString
            // reflects the set given there. Adding to the returned HashSet later does not update
            // the string.
            private set
            {
                _Permissions = value;
                // Turn the collection into a comma separated string and cache it
                StringBuilder permissionsStrBuilder = new StringBuilder();
                foreach (string permission in _Permissions)
                    permissionsStrBuilder.Append(permission).Append(", ");
                // Drops the trailing ", ". For example, {Read, Write} builds "Read, Write, " and
                // ends as "Read, Write", in enumeration order, while an empty set stays "".
                if (permissionsStrBuilder.Length > 0)
                    permissionsStrBuilder.Remove(permissionsStrBuilder.Length - 2, 2);
                this._PermissionsString = permissionsStrBuilder.ToString();
            }
        }
        [Display(ResourceType = typeof(Resources), Name = "PermissionsColumnLabel")]
        public string PermissionsString
        {
            get
            {
                return _PermissionsString;
            }
        }

        public WebMethod(string httpMethod, string urlMappingString, HashSet<string> permissions)
        {
            this.HttpMethod = httpMethod;
            this.Mapping = new UrlMapping(urlMappingString);
            this.Permissions = permissions;
        }
    }
}
