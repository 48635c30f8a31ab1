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

    /// <summary>The items of an items control.</summary>
    public class ItemCollection : OwnedCollection<object>
    {
        internal ItemCollection(FrameworkElement owner)
            : base(owner)
        {
        }
    }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), new PropertyMetadata((d, e) => ((ItemsControl)d).OnItemsSourceChanged(e.OldValue, e.NewValue)));

        public ItemsControl()
        {
            Items = new ItemCollection(this);
        }

        public ItemCollection Items { get; private set; }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate { get; set; }

        public string DisplayMemberPath { get; set; }

        public ItemContainerGenerator ItemContainerGenerator { get; } = new ItemContainerGenerator();

        /// <summary>Whether the items of ItemsSource are shown in containers of their own: the item template's content, or tree items.</summary>
        internal virtual bool GeneratesContainers
        {
            get { return ItemTemplate != null; }
        }

        internal virtual FrameworkElement CreateContainer(object item)
        {
            FrameworkElement container = (FrameworkElement)ItemTemplate.LoadContent();
            container.DataContext = item;
            return container;
        }

        private void OnItemsSourceChanged(object oldSource, object newSource)
        {
            if (oldSource is INotifyCollectionChanged oldNotifying)
            {
                oldNotifying.CollectionChanged -= SourceCollectionChanged;
            }
            if (newSource is INotifyCollectionChanged newNotifying)
            {
                newNotifying.CollectionChanged += SourceCollectionChanged;
            }
            SourceCollectionChanged(this, null);
        }

        /// <summary>Items added to a source that does not tell of them get their containers at the next layout, as in Silverlight.</summary>
        internal override void Arrange()
        {
            if (GeneratesContainers && ItemsSource != null && !ItemsSource.Cast<object>().SequenceEqual(ItemContainerGenerator.Containers.Keys))
            {
                SourceCollectionChanged(this, null);
            }
            base.Arrange();
        }

        /// <summary>The containers are made anew for the items of the source.</summary>
        protected virtual void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Without an item template nothing is generated here, so Items is left as it was;
            // Silverlight still shows the source's items in that case.
            if (!GeneratesContainers)
            {
                return;
            }
            // Items ends up holding the generated containers, not the data items; in Silverlight,
            // Items mirrors ItemsSource with the data items themselves, and containers are reached
            // through ItemContainerGenerator.
            Items.Clear();
            ItemContainerGenerator.Containers.Clear();
            foreach (object item in ItemsSource ?? new object[0])
            {
                FrameworkElement container = CreateContainer(item);
                ItemContainerGenerator.Containers[item] = container;
                Items.Add(container);
            }
        }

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
                ReplaceChild(_header, value);
                _header = value;
            }
        }

        internal override IEnumerable<UIElement> ElementChildren
        {
            get { return (_header is UIElement header ? new[] { header } : Enumerable.Empty<UIElement>()).Concat(base.ElementChildren); }
        }
    }

    public class ItemContainerGenerator
    {
        internal readonly Dictionary<object, DependencyObject> Containers = new Dictionary<object, DependencyObject>();

        public DependencyObject ContainerFromItem(object item)
        {
            DependencyObject container;
            return item != null && Containers.TryGetValue(item, out container) ? container : item as DependencyObject;
        }
    }

    /// <summary>A template whose items have items of their own.</summary>
    public class HierarchicalDataTemplate : DataTemplate
    {
        public Data.Binding ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }
    }

    public class TreeView : ItemsControl
    {
        /// <summary>A tree item for an item of ItemsSource: its header built from the template, its items from the template's ItemsSource.</summary>
        internal static TreeViewItem CreateTreeItem(object item, DataTemplate template)
        {
            TreeViewItem container = new TreeViewItem { Item = item, ItemTemplate = (template as HierarchicalDataTemplate)?.ItemTemplate ?? template };
            container.DataContext = item;
            container.Header = template == null ? item : template.LoadContent();
            if (template is HierarchicalDataTemplate hierarchical && hierarchical.ItemsSource != null)
            {
                container.SetBinding(ItemsSourceProperty, hierarchical.ItemsSource);
            }
            return container;
        }

        internal override bool GeneratesContainers
        {
            get { return true; }
        }

        internal override FrameworkElement CreateContainer(object item)
        {
            return CreateTreeItem(item, ItemTemplate);
        }

        private TreeViewItem _selectedContainer;

        public object SelectedItem { get; private set; }

        public event RoutedPropertyChangedEventHandler<object> SelectedItemChanged;

        /// <summary>An item of this tree became selected: the one selected before is no longer.</summary>
        internal void Select(TreeViewItem item)
        {
            TreeViewItem oldContainer = _selectedContainer;
            if (oldContainer == item)
            {
                return;
            }
            object old = SelectedItem;
            _selectedContainer = item;
            SelectedItem = item.Item ?? item;
            if (oldContainer != null)
            {
                oldContainer.IsSelected = false;
            }
            SelectedItemChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<object>(old, SelectedItem) { OriginalSource = this });
        }

        /// <summary>The selected item, once it has left the items, is no longer selected, as in Silverlight.</summary>
        protected override void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            base.SourceCollectionChanged(sender, e);
            if (_selectedContainer != null && _selectedContainer.Item != null && !Holds(this, SelectedItem))
            {
                object old = SelectedItem;
                _selectedContainer.IsSelected = false;
                _selectedContainer = null;
                SelectedItem = null;
                SelectedItemChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<object>(old, null) { OriginalSource = this });
            }
        }

        private static bool Holds(ItemsControl control, object item)
        {
            return control.ItemContainerGenerator.Containers.Any(pair => pair.Key == item || (pair.Value is ItemsControl child && Holds(child, item)));
        }
    }

    public class TreeViewItem : HeaderedItemsControl
    {
        /// <summary>The item of ItemsSource this item shows, if it was made for one.</summary>
        internal object Item;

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
                    // Setting IsSelected to false leaves the tree's SelectedItem as it was in this
                    // stub; in the Silverlight toolkit, clearing the selected item's IsSelected
                    // also clears TreeView.SelectedItem and raises SelectedItemChanged.
                    if (value)
                    {
                        Tree?.Select(this);
                    }
                }
            }
        }

        public event RoutedEventHandler Expanded;
        public event RoutedEventHandler Collapsed;

        internal override bool GeneratesContainers
        {
            get { return true; }
        }

        internal override FrameworkElement CreateContainer(object item)
        {
            return TreeView.CreateTreeItem(item, ItemTemplate);
        }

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
            // Only arguments that are TreeViewItem objects are expanded here and data items are
            // skipped, whereas the toolkit finds the container of each data item along the path.
            foreach (TreeViewItem item in items.OfType<TreeViewItem>())
            {
                item.IsExpanded = true;
            }
        }

        public static void SelectItem(this TreeView view, object item)
        {
            // A data item is ignored in this stub; the toolkit looks up and selects the container
            // of a data item as well.
            TreeViewItem treeItem = item as TreeViewItem;
            if (treeItem != null)
            {
                treeItem.IsSelected = true;
            }
        }
    }
}
