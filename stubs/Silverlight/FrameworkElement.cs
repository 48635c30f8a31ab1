// Stand-in for the Silverlight runtime: the element tree (parents, names, resources, the inherited
// DataContext, Loaded) without layout or drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class SizeChangedEventArgs : RoutedEventArgs
    {
    }

    public class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), null);
        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));

        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        public double Opacity
        {
            get { return (double)GetValue(OpacityProperty); }
            set { SetValue(OpacityProperty, value); }
        }

        public event KeyEventHandler KeyDown;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event MouseEventHandler MouseMove;

        /// <summary>The elements below this one, in order.</summary>
        internal virtual IEnumerable<UIElement> ElementChildren
        {
            get { return Enumerable.Empty<UIElement>(); }
        }

        /// <summary>
        /// These raise the event on this element only; in Silverlight KeyDown, GotFocus, LostFocus
        /// and the mouse button events are routed events that bubble up to the parent elements.
        /// </summary>
        internal void RaiseKeyDown(KeyEventArgs e)
        {
            KeyDown?.Invoke(this, e);
        }

        internal void RaiseGotFocus()
        {
            GotFocus?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal void RaiseLostFocus()
        {
            LostFocus?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal void RaiseMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            MouseLeftButtonDown?.Invoke(this, e);
        }

        internal void RaiseMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            MouseLeftButtonUp?.Invoke(this, e);
        }

        /// <summary>There is no layout here; what it does to elements is brought up to date: the containers of items controls.</summary>
        public void UpdateLayout()
        {
            Arrange();
        }

        internal virtual void Arrange()
        {
            foreach (UIElement child in ElementChildren.ToArray())
            {
                child.Arrange();
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty =
            DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), null);
        public static readonly DependencyProperty TagProperty =
            DependencyProperty.Register("Tag", typeof(object), typeof(FrameworkElement), null);
        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register("Width", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty HeightProperty =
            DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));

        private FrameworkElement _parent;
        private bool _loaded;

        /// <summary>The names of the XAML this element was loaded from (or loaded itself).</summary>
        internal Dictionary<string, object> NameScope;

        public string Name { get; set; }

        public object DataContext
        {
            get { return GetValue(DataContextProperty); }
            set { SetValue(DataContextProperty, value); }
        }

        public object Tag
        {
            get { return GetValue(TagProperty); }
            set { SetValue(TagProperty, value); }
        }

        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        /// <summary>
        /// With no layout pass, the actual size is the set Width, or 0 when Width is unset (NaN).
        /// In Silverlight it is the size that layout computed, so a stretched element with no Width
        /// still gets a size.
        /// </summary>
        public double ActualWidth
        {
            get { return double.IsNaN(Width) ? 0 : Width; }
        }

        public double ActualHeight
        {
            get { return double.IsNaN(Height) ? 0 : Height; }
        }

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public DependencyObject Parent
        {
            get { return _parent; }
        }

        public event RoutedEventHandler Loaded;
        public event SizeChangedEventHandler SizeChanged;
        public event EventHandler<ValidationErrorEventArgs> BindingValidationError;

        public object FindName(string name)
        {
            for (FrameworkElement element = this; element != null; element = element._parent)
            {
                object found;
                if (element.NameScope != null && element.NameScope.TryGetValue(name, out found))
                {
                    return found;
                }
            }
            // Elements added by code are found by their Name below this one.
            return FindDescendant(this, name);
        }

        private static FrameworkElement FindDescendant(UIElement element, string name)
        {
            foreach (FrameworkElement child in element.ElementChildren.OfType<FrameworkElement>())
            {
                FrameworkElement found = child.Name == name ? child : FindDescendant(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public BindingExpression SetBinding(DependencyProperty dp, Binding binding)
        {
            return SetBindingExpression(dp, binding);
        }

        internal override object GetInheritedValue(DependencyProperty dp)
        {
            if (dp == DataContextProperty && _parent != null)
            {
                return _parent.DataContext;
            }
            return base.GetInheritedValue(dp);
        }

        internal override void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            base.OnValueChanged(dp, oldValue, newValue);
            if (dp == DataContextProperty)
            {
                OnDataContextChanged();
            }
        }

        /// <summary>Bindings on this element and on the elements that inherit its DataContext follow it.</summary>
        private void OnDataContextChanged()
        {
            foreach (BindingExpression expression in BindingExpressions.ToArray())
            {
                expression.OnDataContextChanged();
            }
            foreach (FrameworkElement child in ElementChildren.OfType<FrameworkElement>())
            {
                if (!child.HasLocalValue(DataContextProperty) || child.GetBindingExpressionOf(DataContextProperty) != null)
                {
                    child.OnDataContextChanged();
                }
            }
        }

        /// <summary>Puts the element under a parent (or takes it out, with null).</summary>
        internal void SetParent(FrameworkElement parent)
        {
            _parent = parent;
            OnDataContextChanged();
            if (parent != null && parent._loaded)
            {
                RaiseLoaded();
            }
        }

        /// <summary>An element that held oldChild now holds newChild instead: it is newChild's parent, no longer oldChild's.</summary>
        internal void ReplaceChild(object oldChild, object newChild)
        {
            (oldChild as FrameworkElement)?.SetParent(null);
            (newChild as FrameworkElement)?.SetParent(this);
        }

        /// <summary>Raises Loaded on this element and those below it that have not had it.</summary>
        internal void RaiseLoaded()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            // Loaded is raised at once, children before this element, when the element or its
            // parent is marked loaded; in Silverlight Loaded comes with the layout pass before the
            // element is first drawn.
            foreach (FrameworkElement child in ElementChildren.OfType<FrameworkElement>().ToArray())
            {
                child.RaiseLoaded();
            }
            Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            // SizeChanged is raised only this once, together with Loaded; later changes to Width
            // or Height raise nothing here, whereas Silverlight raises it whenever ActualWidth or
            // ActualHeight changes.
            SizeChanged?.Invoke(this, new SizeChangedEventArgs { OriginalSource = this });
        }

        /// <summary>A validation error of a binding goes up the tree until a handler marks it handled.</summary>
        internal void RaiseBindingValidationError(ValidationErrorEventArgs e)
        {
            for (FrameworkElement element = this; element != null && !e.Handled; element = element._parent)
            {
                element.BindingValidationError?.Invoke(element, e);
            }
        }
    }
}

namespace System.Windows.Media
{
    public static class VisualTreeHelper
    {
        /// <summary>
        /// The visual children here are the element's ElementChildren, with no control templates;
        /// in Silverlight a templated control's visual child is the root of its template rather
        /// than its content.
        /// </summary>
        public static int GetChildrenCount(DependencyObject reference)
        {
            UIElement element = reference as UIElement;
            return element == null ? 0 : element.ElementChildren.Count();
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((UIElement)reference).ElementChildren.ElementAt(childIndex);
        }

        public static DependencyObject GetParent(DependencyObject reference)
        {
            FrameworkElement element = reference as FrameworkElement;
            return element == null ? null : element.Parent;
        }
    }
}
