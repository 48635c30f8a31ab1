// Stand-in for the Silverlight runtime: the controls that pick one of several items (combo box,
// tab control, radio button) and the password box.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace System.Windows.Controls
{
    /// <summary>A list of items of which one is selected, by item or by index.</summary>
    public class Selector : ItemsControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(Selector), new PropertyMetadata((d, e) => ((Selector)d).OnItemsSourceChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(Selector), new PropertyMetadata((d, e) => ((Selector)d).OnSelectedItemChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(Selector), new PropertyMetadata(-1, (d, e) => ((Selector)d).OnSelectedIndexChanged((int)e.NewValue)));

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

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>The items to choose from: the bound source, else the items added.</summary>
        internal IList<object> Choices
        {
            get { return ItemsSource != null ? ItemsSource.Cast<object>().ToList() : Items.ToList(); }
        }

        private void OnItemsSourceChanged(object oldSource, object newSource)
        {
            if (oldSource is INotifyCollectionChanged oldNotifying)
            {
                oldNotifying.CollectionChanged -= SourceChanged;
            }
            if (newSource is INotifyCollectionChanged newNotifying)
            {
                newNotifying.CollectionChanged += SourceChanged;
            }
            SourceChanged(this, null);
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SelectedIndex = Choices.IndexOf(SelectedItem);
        }

        private void OnSelectedItemChanged(object oldItem, object newItem)
        {
            SelectedIndex = Choices.IndexOf(newItem);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(oldItem == null ? new object[0] : new[] { oldItem }, newItem == null ? new object[0] : new[] { newItem }) { OriginalSource = this });
        }

        private void OnSelectedIndexChanged(int index)
        {
            IList<object> choices = Choices;
            SelectedItem = index >= 0 && index < choices.Count ? choices[index] : null;
        }
    }

    public class ComboBox : Selector
    {
    }

    public class ComboBoxItem : ContentControl
    {
    }

    public class TabControl : Selector
    {
    }

    public class TabItem : ContentControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(TabItem), null);

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
    }

    public class PasswordBox : Control
    {
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register("Password", typeof(string), typeof(PasswordBox), new PropertyMetadata(""));

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }
    }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }
    }
}
