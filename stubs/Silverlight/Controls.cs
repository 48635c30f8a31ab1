// Stand-in for the Silverlight runtime: the controls, which keep their state and raise their events
// when it changes, without layout or drawing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Navigation;

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }
        public string Name { get; private set; }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    /// <summary>Elements held by an element: adding one makes the owner its parent.</summary>
    public class OwnedCollection<T> : ObservableCollection<T>
    {
        private readonly FrameworkElement _owner;

        internal OwnedCollection(FrameworkElement owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, T item)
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

        protected override void SetItem(int index, T item)
        {
            RemoveItem(index);
            InsertItem(index, item);
        }
    }

    /// <summary>Children of a panel.</summary>
    public class UIElementCollection : OwnedCollection<UIElement>
    {
        internal UIElementCollection(FrameworkElement owner)
            : base(owner)
        {
        }
    }

    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true, (d, e) => ((Control)d).IsEnabledChanged?.Invoke(d, e)));

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public event DependencyPropertyChangedEventHandler IsEnabledChanged;

        /// <summary>
        /// This always reports success and records the focus, even for a disabled or detached
        /// control. Silverlight's Focus returns false when the control cannot take focus.
        /// </summary>
        public bool Focus()
        {
            FocusManager.SetFocus(this);
            return true;
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), new PropertyMetadata((d, e) => ((ContentControl)d).OnContentChanged(e.OldValue, e.NewValue)));

        public object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        protected virtual void OnContentChanged(object oldContent, object newContent)
        {
            ReplaceChild(oldContent, newContent);
        }

        internal override IEnumerable<UIElement> ElementChildren
        {
            get
            {
                UIElement content = Content as UIElement;
                return content == null ? Enumerable.Empty<UIElement>() : new[] { content };
            }
        }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(UIElement), typeof(UserControl), new PropertyMetadata((d, e) => ((UserControl)d).ReplaceChild(e.OldValue, e.NewValue)));

        public UIElement Content
        {
            get { return (UIElement)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        internal override IEnumerable<UIElement> ElementChildren
        {
            get { return Content == null ? Enumerable.Empty<UIElement>() : new[] { Content }; }
        }
    }

    public class Page : UserControl
    {
        public string Title { get; set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        /// <summary>
        /// Page has nothing here that calls this override, only RaiseNavigatedTo for the other one.
        /// Silverlight's frame calls it when it navigates away from the page.
        /// </summary>
        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        internal void RaiseNavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }

        internal override IEnumerable<UIElement> ElementChildren
        {
            get { return Children; }
        }
    }

    public class StackPanel : Panel
    {
        /// <summary>
        /// This is a plain property, not a dependency property as in Silverlight, so it cannot be
        /// bound or styled.
        /// </summary>
        public Orientation Orientation { get; set; }
    }

    public class RowDefinition : DependencyObject
    {
        /// <summary>
        /// With no value set, the height is default(GridLength): zero, with unit Auto.
        /// Silverlight's RowDefinition defaults to one star.
        /// </summary>
        public GridLength Height { get; set; }
    }

    public class ColumnDefinition : DependencyObject
    {
        /// <summary>
        /// With no value set, the width is zero with unit Auto, where Silverlight's
        /// ColumnDefinition defaults to one star.
        /// </summary>
        public GridLength Width { get; set; }
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public Collection<RowDefinition> RowDefinitions { get; } = new Collection<RowDefinition>();
        public Collection<ColumnDefinition> ColumnDefinitions { get; } = new Collection<ColumnDefinition>();
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        private UIElement _child;

        public UIElement Child
        {
            get { return _child; }
            set
            {
                ReplaceChild(_child, value);
                _child = value;
            }
        }

        internal override IEnumerable<UIElement> ElementChildren
        {
            get { return _child == null ? Enumerable.Empty<UIElement>() : new[] { _child }; }
        }
    }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBlock), new PropertyMetadata(""));

        public string Text
        {
            get { return (string)GetValue(TextProperty) ?? ""; }
            set { SetValue(TextProperty, value ?? ""); }
        }
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata("", (d, e) => ((TextBox)d).OnTextChanged()));
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(TextBox), null);

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        public int SelectionStart { get; set; }

        public int SelectionLength { get; set; }

        public event TextChangedEventHandler TextChanged;

        public void Select(int start, int length)
        {
            SelectionStart = start;
            SelectionLength = length;
        }

        public void SelectAll()
        {
            Select(0, Text.Length);
        }

        /// <summary>A null text, as a binding to a null value gives, is empty.</summary>
        internal override object CoerceValue(DependencyProperty dp, object value)
        {
            return dp == TextProperty && value == null ? "" : value;
        }

        private void OnTextChanged()
        {
            SelectionStart = Math.Min(SelectionStart, Text.Length);
            TextChanged?.Invoke(this, new TextChangedEventArgs { OriginalSource = this });
        }
    }

    public class Button : ButtonBase
    {
    }

    public class CheckBox : ToggleButton
    {
    }

    public static class ToolTipService
    {
        public static readonly DependencyProperty ToolTipProperty =
            DependencyProperty.RegisterAttached("ToolTip", typeof(object), typeof(ToolTipService), null);
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(ButtonBase), new PropertyMetadata((d, e) => ((ButtonBase)d).OnCommandChanged(e.OldValue as ICommand, e.NewValue as ICommand)));
        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter", typeof(object), typeof(ButtonBase), null);

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            if (Command != null && Command.CanExecute(CommandParameter))
            {
                Command.Execute(CommandParameter);
            }
        }

        /// <summary>A click of the user's (the host runner's).</summary>
        internal void PerformClick()
        {
            // This clicks even when IsEnabled is false, since no check is made; only the command's
            // CanExecute is still asked. In Silverlight a disabled button takes no clicks.
            OnClick();
        }

        private void OnCommandChanged(ICommand oldCommand, ICommand newCommand)
        {
            if (oldCommand != null)
            {
                oldCommand.CanExecuteChanged -= CommandCanExecuteChanged;
            }
            if (newCommand != null)
            {
                newCommand.CanExecuteChanged += CommandCanExecuteChanged;
            }
            CommandCanExecuteChanged(this, EventArgs.Empty);
        }

        private void CommandCanExecuteChanged(object sender, EventArgs e)
        {
            if (Command != null)
            {
                Dispatcher.BeginInvokeOrRun(() => IsEnabled = Command == null || Command.CanExecute(CommandParameter));
            }
        }
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false, (d, e) => ((ToggleButton)d).OnIsCheckedChanged((bool?)e.NewValue)));

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;
        public event RoutedEventHandler Indeterminate;

        /// <summary>
        /// There is no IsThreeState, so a click never makes IsChecked null: true becomes false, and
        /// false or null becomes true.
        /// </summary>
        protected override void OnClick()
        {
            IsChecked = IsChecked != true;
            base.OnClick();
        }

        private void OnIsCheckedChanged(bool? value)
        {
            OnCheckedChanged(value);
        }

        internal virtual void OnCheckedChanged(bool? value)
        {
            RoutedEventHandler handler = value == true ? Checked : value == false ? Unchecked : Indeterminate;
            handler?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }
    }
}

namespace System.Windows
{
    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

    public enum GridUnitType { Auto, Pixel, Star }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }

        internal static GridLength Parse(string text)
        {
            if (text == "Auto")
            {
                return new GridLength(1, GridUnitType.Auto);
            }
            if (text.EndsWith("*"))
            {
                return new GridLength(text.Length == 1 ? 1 : double.Parse(text.TrimEnd('*'), Globalization.CultureInfo.InvariantCulture), GridUnitType.Star);
            }
            return new GridLength(double.Parse(text, Globalization.CultureInfo.InvariantCulture), GridUnitType.Pixel);
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }
        public object Content { get; private set; }
        public Uri Uri { get; private set; }
    }
}
