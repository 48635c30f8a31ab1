// Stand-in for the Silverlight runtime: keyboard, mouse and focus. The host runner presses the keys.
using System;

namespace System.Windows.Input
{
    public enum Key { None, Back, Tab, Enter, Shift, Ctrl, Alt, Escape, Space, Delete, F2, A, C, V, X, Unknown }

    [Flags]
    public enum ModifierKeys { None = 0, Alt = 1, Control = 2, Shift = 4 }

    public static class Keyboard
    {
        /// <summary>
        /// Modifiers is set from inside this stub and keeps whatever was set; in Silverlight it is
        /// read-only and reports the modifier keys actually held down.
        /// </summary>
        public static ModifierKeys Modifiers { get; internal set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key)
        {
            Key = key;
        }
        public Key Key { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public class MouseEventArgs : RoutedEventArgs
    {
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }

    public static class FocusManager
    {
        private static object _focused;

        internal static void SetFocus(UIElement element)
        {
            if (_focused == element)
            {
                return;
            }
            UIElement old = _focused as UIElement;
            _focused = element;
            old?.RaiseLostFocus();
            element?.RaiseGotFocus();
        }
    }
}
