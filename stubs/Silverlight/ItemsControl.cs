// Stand-in for the Silverlight runtime and its toolkit: items controls and the tree view, which keep
// their items, expansion and selection and raise their events when these change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Markup;

namespace System.Windows
{
    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }
}

namespace System.Windows.Controls
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    /// <summary>The items of an items control: an element among them gets the control as its parent.</summary>
    public class ItemCollection : ObservableCollection<object>
    {
        private readonly FrameworkElement _owner;

        internal ItemCollection(FrameworkElement owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, object item)
        {
            base.InsertItem(index, item);
            (item as FrameworkElement)?.SetParent(_owner);
        }

        protected override void RemoveItem(int index)
        {
            (this[index] as FrameworkElement)?.SetParent(null);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (FrameworkElement item in this.OfType<FrameworkElement>())
            {
                item.SetParent(null);
            }
            base.ClearItems();
        }
    }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public ItemsControl()
        {
            Items = new ItemCollection(this);
        }

        public ItemCollection Items { get; private set; }

        internal override IEnumerable<UIElement> ElementChildren
        {
            get { return Items.OfType<UIElement>(); }
        }
    }

    public class HeaderedItemsControl : ItemsControl
    {
        private object _header;

        public object Header
        {
            get { return _header; }
            set
            {
                (_header as FrameworkElement)?.SetParent(null);
                _header = value;
                (_header as FrameworkElement)?.SetParent(this);
            }
        }

        internal override IEnumerable<UIElement> ElementChildren
        {
            get { return (_header is UIElement header ? new[] { header } : Enumerable.Empty<UIElement>()).Concat(base.ElementChildren); }
        }
    }

    public class TreeView : ItemsControl
    {
        public object SelectedItem { get; private set; }

        public event RoutedPropertyChangedEventHandler<object> SelectedItemChanged;

        /// <summary>An item of this tree became selected: the one selected before is no longer.</summary>
        internal void Select(TreeViewItem item)
        {
            object old = SelectedItem;
            if (old == item)
            {
                return;
            }
            SelectedItem = item;
            if (old is TreeViewItem oldItem)
            {
                oldItem.IsSelected = false;
            }
            SelectedItemChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<object>(old, item) { OriginalSource = this });
        }
    }

    public class TreeViewItem : HeaderedItemsControl
    {
        private bool _isExpanded;
        private bool _isSelected;

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    RoutedEventHandler handler = value ? Expanded : Collapsed;
                    handler?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    if (value)
                    {
                        Tree?.Select(this);
                    }
                }
            }
        }

        public event RoutedEventHandler Expanded;
        public event RoutedEventHandler Collapsed;

        private TreeView Tree
        {
            get
            {
                DependencyObject parent = Parent;
                while (parent is TreeViewItem item)
                {
                    parent = item.Parent;
                }
                return parent as TreeView;
            }
        }
    }

    /// <summary>The toolkit's tree view helpers.</summary>
    public static class TreeViewExtensions
    {
        /// <summary>Expands the items of a path from the root down.</summary>
        public static void ExpandPath(this TreeView view, params object[] items)
        {
            foreach (TreeViewItem item in items.OfType<TreeViewItem>())
            {
                item.IsExpanded = true;
            }
        }

        public static void SelectItem(this TreeView view, object item)
        {
            TreeViewItem treeItem = item as TreeViewItem;
            if (treeItem != null)
            {
                treeItem.IsSelected = true;
            }
        }
    }
}
