using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ComponentModel;

namespace WebServicesManagement.Models
{
    public static class PropertyDependencyTree
    {
        /// <summary>
        /// This function creates a dependency between two Nodes.
        /// </summary>
        /// <param name="dependee"></param>
        /// <param name="dependant"></param>
        public static void CreateDependency(Node dependee, Node dependant)
        {
            dependee.AddDependant(dependant);
        }

        /// <summary>
        /// This class represents a generic Node in the Property Change Event Dependency Tree. 
        /// This class is meant to be used to represent a string of dependant PropertyChanged events
        /// as it fires its PropertyChangedEvent to dependant variables.
        /// </summary>
        public class Node
        {
            /// <summary>
            /// This Node's name exactly matches the property name of this node.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Stores the children of this node.
            /// </summary>
            public HashSet<Node> Dependants {get ; set;}

            /// <summary>
            /// Instantiate a node with the given name.
            /// </summary>
            /// <param name="_Name">This name will be used to fire all related events through this tree</param>
            public Node(string _Name)
            {
                Name = _Name;
                // A node starts with no dependants, so firing it raises only its own name.
                Dependants = new HashSet<Node>();
            }

            /// <summary>
            /// Adds a dependant of this node's ChangedEventHandler.
            /// </summary>
            /// <param name="dependant"></param>
            public void AddDependant(Node dependant)
            {
                this.Dependants.Add(dependant);
            }

            /// <summary>
            /// Fire this Node's event of name, Name and continually fire all its dependant
            /// Nodes as well.
            /// </summary>
            public void FirePropertyChangedEvent(PropertyChangedEventHandler propertyChangedEventHandler)
            {
                propertyChangedEventHandler(this.Name);
                foreach (Node node in this.Dependants)
                {
                    node.FirePropertyChangedEvent(propertyChangedEventHandler);
                }
            }
        }

        public delegate void PropertyChangedEventHandler(string propertyName);

    }
}
