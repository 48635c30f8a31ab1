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
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(Selector), new PropertyMetadata((d, e) => ((Selector)d).OnSelectedItemChanged(e.OldValue, e.NewValue)));
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(Selector), new PropertyMetadata(-1, (d, e) => ((Selector)d).OnSelectedIndexChanged((int)e.NewValue)));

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

        private bool _syncing;

        protected override void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Base is not called, so a Selector here never builds containers from ItemsSource even
            // with an ItemTemplate, unlike Silverlight, and only SelectedIndex is matched again to
            // the new items.
            Sync(() => SelectedIndex = Choices.IndexOf(SelectedItem));
        }

        private void OnSelectedItemChanged(object oldItem, object newItem)
        {
            Sync(() => SelectedIndex = Choices.IndexOf(newItem));
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(oldItem == null ? new object[0] : new[] { oldItem }, newItem == null ? new object[0] : new[] { newItem }) { OriginalSource = this });
        }

        private void OnSelectedIndexChanged(int index)
        {
            IList<object> choices = Choices;
            Sync(() => SelectedItem = index >= 0 && index < choices.Count ? choices[index] : null);
        }

        /// <summary>Keeps SelectedItem and SelectedIndex in step without each setting the other back.</summary>
        private void Sync(Action action)
        {
            if (!_syncing)
            {
                _syncing = true;
                try
                {
                    action();
                }
                finally
                {
                    _syncing = false;
                }
            }
        }
    }

    public class ComboBox : Selector
    {
    }

    /// <summary>
    /// A tab control starts with nothing selected here; in Silverlight the TabControl selects its
    /// first tab when tabs are added.
    /// </summary>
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

    /// <summary>Checking a radio button unchecks the others of its group (or, without a group, of its panel).</summary>
    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        internal override void OnCheckedChanged(bool? value)
        {
            if (value == true)
            {
                DependencyObject scope = GroupName == null ? Parent : this;
                while (GroupName != null && Media.VisualTreeHelper.GetParent(scope) != null)
                {
                    scope = Media.VisualTreeHelper.GetParent(scope);
                }
                foreach (RadioButton other in Members(scope).Where(r => r != this && r.GroupName == GroupName && r.IsChecked == true))
                {
                    other.IsChecked = false;
                }
            }
            base.OnCheckedChanged(value);
        }

        private static IEnumerable<RadioButton> Members(DependencyObject scope)
        {
            for (int i = 0; i < Media.VisualTreeHelper.GetChildrenCount(scope); i++)
            {
                DependencyObject child = Media.VisualTreeHelper.GetChild(scope, i);
                if (child is RadioButton radio)
                {
                    yield return radio;
                }
                foreach (RadioButton below in Members(child))
                {
                    yield return below;
                }
            }
        }
    }

    public class ProgressBar : Control
    {
        /// <summary>
        /// Value is stored as set, even above Maximum or below zero; Silverlight's RangeBase keeps
        /// Value between Minimum and Maximum.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(ProgressBar), null);
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(ProgressBar), new PropertyMetadata(100.0));
        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register("IsIndeterminate", typeof(bool), typeof(ProgressBar), null);

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public bool IsIndeterminate
        {
            get { return (bool)GetValue(IsIndeterminateProperty); }
            set { SetValue(IsIndeterminateProperty, value); }
        }
    }
}
