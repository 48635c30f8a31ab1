// Stand-in for the Silverlight SDK's DataGrid and PagedCollectionView: rows built from the columns'
// bindings and templates, selection, editing with the column's editing template, and a sorted view.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Data;

namespace System.ComponentModel
{
    public struct SortDescription
    {
        public SortDescription(string propertyName, ListSortDirection direction)
        {
            PropertyName = propertyName;
            Direction = direction;
        }
        public string PropertyName { get; set; }
        public ListSortDirection Direction { get; set; }
    }

    public class SortDescriptionCollection : ObservableCollection<SortDescription>
    {
    }
}

namespace System.Windows.Data
{
    /// <summary>A view of a collection, sorted by its sort descriptions, that follows the collection.</summary>
    public class PagedCollectionView : IEnumerable, INotifyCollectionChanged
    {
        private readonly IEnumerable _source;

        /// <summary>
        /// This view only sorts. It has no paging, filtering, grouping or current item, which the
        /// SDK's view has. Any change to the source or to SortDescriptions raises Reset, never Add
        /// or Remove.
        /// </summary>
        public PagedCollectionView(IEnumerable source)
        {
            _source = source;
            if (source is INotifyCollectionChanged notifying)
            {
                notifying.CollectionChanged += (s, e) => Reset();
            }
            SortDescriptions.CollectionChanged += (s, e) => Reset();
        }

        public SortDescriptionCollection SortDescriptions { get; } = new SortDescriptionCollection();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public IEnumerator GetEnumerator()
        {
            IEnumerable<object> items = _source.Cast<object>().ToList();
            IOrderedEnumerable<object> sorted = null;
            foreach (SortDescription sort in SortDescriptions)
            {
                Func<object, object> key = item => TypeConversion.FindProperty(item.GetType(), sort.PropertyName)?.GetValue(item);
                bool descending = sort.Direction == ListSortDirection.Descending;
                sorted = sorted == null
                    ? (descending ? items.OrderByDescending(key, Comparer<object>.Default) : items.OrderBy(key, Comparer<object>.Default))
                    : (descending ? sorted.ThenByDescending(key, Comparer<object>.Default) : sorted.ThenBy(key, Comparer<object>.Default));
            }
            return (sorted ?? items).ToList().GetEnumerator();
        }

        private void Reset()
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}

namespace System.Windows.Controls
{
    public enum DataGridSelectionMode { Extended, Single }

    public struct DataGridLength
    {
        public DataGridLength(double value)
        {
            Value = value;
        }
        public double Value { get; private set; }
    }

    public class DataGridBeginningEditEventArgs : EventArgs
    {
        internal DataGridBeginningEditEventArgs(DataGridColumn column, DataGridRow row)
        {
            Column = column;
            Row = row;
        }
        public DataGridColumn Column { get; private set; }
        public DataGridRow Row { get; private set; }
        public bool Cancel { get; set; }
    }

    public enum DataGridEditAction { Cancel, Commit }

    public class DataGridCellEditEndedEventArgs : EventArgs
    {
        internal DataGridCellEditEndedEventArgs(DataGridColumn column, DataGridRow row, DataGridEditAction action)
        {
            Column = column;
            Row = row;
            EditAction = action;
        }
        public DataGridColumn Column { get; private set; }
        public DataGridRow Row { get; private set; }
        public DataGridEditAction EditAction { get; private set; }
    }

    public abstract class DataGridColumn : DependencyObject
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(DataGridColumn), null);

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
        public bool IsReadOnly { get; set; }
        public DataGridLength Width { get; set; }
        /// <summary>
        /// This is the number of the width that was set, not a laid-out width. DataGridLength here
        /// also lacks Silverlight's Auto, SizeToCells and star units.
        /// </summary>
        public double ActualWidth
        {
            get { return Width.Value; }
        }
        public string SortMemberPath { get; set; }

        /// <summary>The element that shows an item's cell.</summary>
        internal abstract FrameworkElement CreateCell(object item);

        /// <summary>The element that edits an item's cell, or null.</summary>
        internal abstract FrameworkElement CreateEditingCell(object item);
    }

    public class DataGridTextColumn : DataGridColumn
    {
        public Binding Binding { get; set; }

        internal override FrameworkElement CreateCell(object item)
        {
            TextBlock cell = new TextBlock();
            cell.SetBinding(TextBlock.TextProperty, Binding);
            return cell;
        }

        internal override FrameworkElement CreateEditingCell(object item)
        {
            TextBox cell = new TextBox();
            cell.SetBinding(TextBox.TextProperty, new Binding { Path = Binding.Path, Mode = BindingMode.TwoWay, ValidatesOnExceptions = true, NotifyOnValidationError = true, Converter = Binding.Converter });
            return cell;
        }
    }

    public class DataGridTemplateColumn : DataGridColumn
    {
        public DataTemplate CellTemplate { get; set; }
        public DataTemplate CellEditingTemplate { get; set; }

        internal override FrameworkElement CreateCell(object item)
        {
            return CellTemplate == null ? new TextBlock() : (FrameworkElement)CellTemplate.LoadContent();
        }

        internal override FrameworkElement CreateEditingCell(object item)
        {
            return CellEditingTemplate == null ? null : (FrameworkElement)CellEditingTemplate.LoadContent();
        }
    }

    /// <summary>A row of a data grid: a cell a column, its DataContext the row's item.</summary>
    public class DataGridRow : FrameworkElement
    {
        internal DataGridRow(DataGrid grid, object item)
        {
            Item = item;
            Cells = grid.Columns.Select(column => column.CreateCell(item)).ToList();
            foreach (FrameworkElement cell in Cells)
            {
                cell.SetParent(this);
            }
            DataContext = item;
        }

        internal object Item { get; private set; }

        internal List<FrameworkElement> Cells { get; private set; }

        internal bool IsEditing { get; set; }

        internal override IEnumerable<UIElement> ElementChildren
        {
            get { return Cells; }
        }

        internal void ReplaceCell(int index, FrameworkElement cell)
        {
            ReplaceChild(Cells[index], cell);
            Cells[index] = cell;
        }
    }

    public class DataGrid : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(DataGrid), new PropertyMetadata((d, e) => ((DataGrid)d).OnItemsSourceChanged(e.OldValue as IEnumerable, e.NewValue as IEnumerable)));
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(DataGrid), new PropertyMetadata((d, e) => ((DataGrid)d).OnSelectedItemChanged(e.NewValue)));

        private readonly List<DataGridRow> _rows = new List<DataGridRow>();
        private DataGridRow _editingRow;
        private int _editingColumn;
        private bool _selecting;

        /// <summary>
        /// Adding or removing columns after ItemsSource is set does not rebuild the rows; only a
        /// new ItemsSource or a change to the items does. Silverlight's grid shows a column as soon
        /// as it is added.
        /// </summary>
        public ObservableCollection<DataGridColumn> Columns { get; } = new ObservableCollection<DataGridColumn>();

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public IList SelectedItems { get; } = new ObservableCollection<object>();

        public DataGridSelectionMode SelectionMode { get; set; }

        /// <summary>
        /// Nothing reads this and it defaults to false. Silverlight's grid defaults to true and
        /// builds a column for each public property of the items.
        /// </summary>
        public bool AutoGenerateColumns { get; set; }

        public Size RenderSize
        {
            get { return new Size(ActualWidth, ActualHeight); }
        }

        public DataGridColumn CurrentColumn { get; set; }

        public event SelectionChangedEventHandler SelectionChanged;
        public event EventHandler<DataGridBeginningEditEventArgs> BeginningEdit;
        public event EventHandler<DataGridCellEditEndedEventArgs> CellEditEnded;

        internal override IEnumerable<UIElement> ElementChildren
        {
            get { return _rows; }
        }

        /// <summary>Opens the editor of the current column (else the first that can be edited) on the selected row.</summary>
        public bool BeginEdit()
        {
            DataGridRow row = _rows.FirstOrDefault(r => r.Item == SelectedItem);
            DataGridColumn column = CurrentColumn != null && !CurrentColumn.IsReadOnly ? CurrentColumn : Columns.FirstOrDefault(c => !c.IsReadOnly);
            if (row == null || column == null || !IsEnabled)
            {
                return false;
            }
            if (_editingRow != null)
            {
                CancelEdit();
            }
            int index = Columns.IndexOf(column);
            DataGridBeginningEditEventArgs args = new DataGridBeginningEditEventArgs(column, row);
            BeginningEdit?.Invoke(this, args);
            FrameworkElement editor = args.Cancel ? null : column.CreateEditingCell(row.Item);
            if (editor == null)
            {
                return false;
            }
            row.ReplaceCell(index, editor);
            row.IsEditing = true;
            _editingRow = row;
            _editingColumn = index;
            return true;
        }

        public bool CommitEdit()
        {
            return EndEdit(DataGridEditAction.Commit);
        }

        public bool CancelEdit()
        {
            return EndEdit(DataGridEditAction.Cancel);
        }

        /// <summary>The editor that is open, if any (the host runner types into it).</summary>
        internal FrameworkElement Editor
        {
            get { return _editingRow == null ? null : _editingRow.Cells[_editingColumn]; }
        }

        private bool EndEdit(DataGridEditAction action)
        {
            DataGridRow row = _editingRow;
            if (row == null)
            {
                return false;
            }
            // On commit the editor's values go to their sources, as Silverlight's grid does, so an
            // untouched editor is checked too. One whose value was refused stays open, as the grid
            // keeps an invalid cell.
            if (action == DataGridEditAction.Commit)
            {
                UpdateSources(Editor);
            }
            if (action == DataGridEditAction.Commit && Validation.GetHasError(Editor))
            {
                return false;
            }
            _editingRow = null;
            row.IsEditing = false;
            row.ReplaceCell(_editingColumn, Columns[_editingColumn].CreateCell(row.Item));
            CellEditEnded?.Invoke(this, new DataGridCellEditEndedEventArgs(Columns[_editingColumn], row, action));
            return true;
        }

        private static void UpdateSources(UIElement element)
        {
            foreach (BindingExpression expression in element.BindingExpressions.Where(e => e.ParentBinding.Mode == BindingMode.TwoWay).ToArray())
            {
                expression.UpdateSource();
            }
            foreach (UIElement child in element.ElementChildren)
            {
                UpdateSources(child);
            }
        }

        /// <summary>Selects the given items (the user's click, with Ctrl for more than one). An edit
        /// that is refused keeps the selection where it is.</summary>
        internal void Select(IList<object> items)
        {
            if (_editingRow != null && !CommitEdit())
            {
                return;
            }
            object[] old = SelectedItems.Cast<object>().ToArray();
            _selecting = true;
            SelectedItems.Clear();
            foreach (object item in SelectionMode == DataGridSelectionMode.Single ? items.Take(1) : items)
            {
                SelectedItems.Add(item);
            }
            SelectedItem = items.FirstOrDefault();
            _selecting = false;
            RaiseSelectionChanged(old);
        }

        private void RaiseSelectionChanged(object[] old)
        {
            object[] now = SelectedItems.Cast<object>().ToArray();
            if (!old.SequenceEqual(now))
            {
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(old.Except(now).ToList(), now.Except(old).ToList()) { OriginalSource = this });
            }
        }

        private void OnSelectedItemChanged(object item)
        {
            if (_selecting)
            {
                return;
            }
            object[] old = SelectedItems.Cast<object>().ToArray();
            SelectedItems.Clear();
            if (item != null)
            {
                SelectedItems.Add(item);
            }
            RaiseSelectionChanged(old);
        }

        /// <summary>
        /// Both arguments are ignored and nothing scrolls, since there is no layout here.
        /// </summary>
        public void ScrollIntoView(object item, DataGridColumn column)
        {
        }

        private void OnItemsSourceChanged(IEnumerable oldSource, IEnumerable newSource)
        {
            if (oldSource is INotifyCollectionChanged oldNotifying)
            {
                oldNotifying.CollectionChanged -= ItemsChanged;
            }
            if (newSource is INotifyCollectionChanged newNotifying)
            {
                newNotifying.CollectionChanged += ItemsChanged;
            }
            Rebuild();
        }

        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Dispatcher.BeginInvokeOrRun(Rebuild);
        }

        /// <summary>Builds the rows anew; the selected items that are still there stay selected.</summary>
        private void Rebuild()
        {
            _editingRow = null;
            foreach (DataGridRow row in _rows)
            {
                row.SetParent(null);
            }
            _rows.Clear();
            List<object> items = ItemsSource == null ? new List<object>() : ItemsSource.Cast<object>().ToList();
            foreach (object item in items)
            {
                DataGridRow row = new DataGridRow(this, item);
                _rows.Add(row);
                row.SetParent(this);
            }
            List<object> kept = SelectedItems.Cast<object>().Where(items.Contains).ToList();
            if (kept.Count != SelectedItems.Count)
            {
                Select(kept);
            }
        }
    }
}

namespace System.Windows
{
    public struct Size
    {
        /// <summary>
        /// Negative values are stored as given, while Silverlight's Size throws on a negative width
        /// or height.
        /// </summary>
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
