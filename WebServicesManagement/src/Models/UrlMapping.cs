/*
 * Parses a slash-separated URL pattern into plain text segments and named terminals, which are
 * marked by a leading colon, and can rebuild a URL from it. The constructor builds the segment
 * list once. CreateTerminalsList turns the terminals into editable name/value pairs, and
 * GetURLFromTerminalValues puts the edited values back in pattern order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using WebServicesManagement.Localization;

namespace WebServicesManagement.Models
{
    public class UrlMapping
    {
        public class Terminal
        {
            [Display(ResourceType = typeof(StringLibrary), Name = "TerminalParameterColumnHeader")]
            public string TerminalName
            {
                get;
                set;
            }
            [Display(ResourceType = typeof(StringLibrary), Name = "TerminalValueColumnHeader")]
            public string Value
            {
                get;
                set;
            }
        }

        private enum NodeType
        {
            TEXT,
            TERMINAL
        }
        private class Node
        {
            public NodeType Type { get; private set; }

            public string Text { get; private set; }

            private Node() { }
            
            public Node(NodeType type, string value)
            {
                this.Type = type;    
                this.Text = value;
            }
        }

        private string _originalString;
        private List<Node> _components;

        /// <summary>
        /// Yields one Terminal per terminal segment, in pattern order, each starting with the same
        /// initialValue; a name that appears twice in the pattern gives two entries.
        /// </summary>
        public List<Terminal> CreateTerminalsList(String initialValue)
        {
            return new List<Terminal>(from r in _components
                    where r.Type == NodeType.TERMINAL
                    select new Terminal()
                    {
                        TerminalName = r.Text, Value = initialValue
                    });
        }

        private UrlMapping()
        {
            throw new NotImplementedException();
        }
        public UrlMapping(string urlMappingString)
        {
            _originalString = urlMappingString;
            // Empty entries are dropped, so leading, trailing and doubled slashes vanish:
            // "/a//:id/" gives only the segments "a" and ":id".
            string[] splitString = urlMappingString.Split(new char[] {'/'}, StringSplitOptions.RemoveEmptyEntries);
            _components = new List<Node>();
            foreach(string stri in splitString)
            {
                // A lone ":" has length 1, so it stays plain text rather than becoming a terminal
                // with an empty name.
                if (stri.StartsWith(":") && stri.Length > 1)
                {
                    _components.Add(new Node(NodeType.TERMINAL, stri.Substring(1, stri.Length - 1)));
                }
                else
                {
                    _components.Add(new Node(NodeType.TEXT, stri));
                }
            }
        }

        public string GetURLFromTerminalValues(IEnumerable<Terminal> terminals)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            
            foreach (Node n in _components)
            {
                if (n.Type == NodeType.TEXT)
                {
                    result.Append(n.Text);
                }
                else // TERMINAL
                {
                    // Names are matched exactly and case-sensitively; if several terminals share a
                    // name, the first one's value is used.
                    var selected = from r in terminals
                                            where r.TerminalName == n.Text
                                            select r.Value;

                    if (selected.Count() > 0)
                    {
                        result.Append(selected.First());
                    }
                    else
                    {
                        // With no matching terminal, the name itself, without its colon, is
                        // written in its place.
                        result.Append(n.Text);
                    }
                }
                // Every segment is followed by a slash, so "/:id/x" with id = 5 becomes "5/x/",
                // with a trailing slash and no leading one.
                result.Append('/');
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns the pattern exactly as given to the constructor, not a rebuilt URL.
        /// </summary>
        public override string ToString()
        {
            return this._originalString;
        }
    }
}
