/*
 * DataGrid that copies its SelectedItems into the SelectedItemsList dependency property, so the
 * current selection can be bound. On every SelectionChanged the list is cleared and then refilled
 * from SelectedItems.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace WebServicesManagement.Controls
{
    public class BindableDataGrid : DataGrid
    {
        public ObservableCollection<object> SelectedItemsList
        {
            get
            {
                return (ObservableCollection<object>)GetValue(SelectedItemsListProperty);
            }

            set
            {
                SetValue(SelectedItemsListProperty, value);
            }
        }

        public static readonly DependencyProperty SelectedItemsListProperty =
            DependencyProperty.Register("SelectedItemsList", typeof(ObservableCollection<object>),
                                        typeof(BindableDataGrid), new PropertyMetadata((s, e) => { }));

        public BindableDataGrid()
        {
            // Assigned per instance, so grids never share one collection. The handler reads the
            // property on each event, so a collection bound in later also receives the updates.
            SelectedItemsList = new ObservableCollection<object>();

            SelectionChanged += (sender, e) =>
                {
                    SelectedItemsList.Clear();

                    foreach (var item in SelectedItems)
                        SelectedItemsList.Add(item);
                };
        }
    }

}
