// The host runner: loads a module as the shell does (its App as Application.Current, then its
// Startup or the page START), prints the screen as text and carries out the user's commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using NationalInstruments.Security.Authentication.Client;

namespace Host
{
    public class Runner : IDisposable
    {
        private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(100);
        private readonly List<string> _output = new List<string>();
        private readonly Dispatcher _dispatcher = Deployment.Current.Dispatcher;
        private UIElement _root;

        /// <param name="login">User name and password of the shell's user, signed in before the module starts; or null</param>
        public Runner(Uri server, string assemblyName, string start, string[] login = null)
        {
            HostServices.Source = new Uri(server, "ClientBin/" + assemblyName + ".xap");
            HostServices.Output = Print;
            // Module start runs on the dispatcher thread, like UI code in the browser. The Settle
            // that follows lets the requests the module starts, such as the WebServers load,
            // finish.
            _dispatcher.Invoke(() =>
            {
                Assembly assembly = Assembly.Load(new AssemblyName(assemblyName));
                Type appType = assembly.GetTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t));
                Application app = appType != null ? (Application)Activator.CreateInstance(appType) : new Application();
                if (login != null)
                {
                    Login(login[0], login[1]);
                }
                if (start == null)
                {
                    // The host raises Startup itself and then takes the RootVisual that the
                    // handler set.
                    app.RaiseStartup();
                    _root = app.RootVisual;
                }
                else
                {
                    // First throws when no type of the module has that name or full name.
                    Type pageType = assembly.GetTypes().First(t => t.Name == start || t.FullName == start);
                    _root = (UIElement)Activator.CreateInstance(pageType);
                    Page page = _root as Page;
                    if (page != null)
                    {
                        page.RaiseNavigatedTo(new NavigationEventArgs(page, new Uri("/" + start, UriKind.Relative)));
                    }
                }
                (_root as FrameworkElement)?.RaiseLoaded();
            });
            Settle();
        }

        public void Dispose()
        {
            _dispatcher.Invoke(() =>
            {
                Application.Current?.RaiseExit();
                DispatcherTimer.StopAll();
                HostServices.OpenWindows.Clear();
                HostServices.MessageBoxAnswers.Clear();
                HostServices.FileAnswer = null;
                Application.Reset();
                NIAuthenticator.Reset();
            });
            Settle();
            HostServices.Output = Console.WriteLine;
        }

        /// <summary>Carries out one command line; answers what it printed.</summary>
        public string Execute(string line)
        {
            // The line splits into at most three parts: command, argument and the rest. For
            // example, "type Box some text" keeps "some text" whole, spaces included.
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return "";
            }
            string argument = words.Length > 1 ? words[1] : null;
            string rest = words.Length > 2 ? words[2] : "";
            switch (words[0])
            {
                case "show":
                    return Screen() + TakeOutput();
                case "wait":
                    Thread.Sleep(int.Parse(argument));
                    break;
                case "login":
                    Login(argument, rest);
                    break;
                case "logout":
                    SignIn(auth => auth.LogoutAsync());
                    break;
                case "file":
                    HostServices.FileAnswer = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
                    break;
                case "answer":
                    HostServices.MessageBoxAnswers.Enqueue((MessageBoxResult)Enum.Parse(typeof(MessageBoxResult), argument, true));
                    break;
                case "click":
                case "check":
                case "uncheck":
                case "expand":
                case "dblclick":
                    // The name may be a text that the element shows, spaces and all.
                    string whole = line.Trim().Substring(words[0].Length).Trim();
                    _dispatcher.Invoke(() => Act(words[0], whole, ""));
                    break;
                default:
                    _dispatcher.Invoke(() => Act(words[0], argument, rest));
                    break;
            }
            Settle();
            return TakeOutput();
        }

        private void Act(string command, string name, string text)
        {
            Arrange();
            FrameworkElement element = Find(name);
            if (element == null)
            {
                Print("no element " + name + " on the screen");
                return;
            }
            if (element is TreeViewItem treeItem && treeItem.Header is ButtonBase header && command != "expand" && command != "select")
            {
                // A tree item's check box is the item's header.
                element = header;
            }
            if (!IsEnabled(element))
            {
                Print(name + " is disabled");
                return;
            }
            switch (command)
            {
                case "click":
                    ((ButtonBase)element).PerformClick();
                    break;
                case "type" when element is PasswordBox password:
                    password.Password = text;
                    break;
                case "type":
                    ((TextBox)element).Text = text.Replace("\\n", "\n");
                    break;
                case "check":
                    ((ToggleButton)element).IsChecked = true;
                    break;
                case "uncheck":
                    ((ToggleButton)element).IsChecked = false;
                    break;
                case "expand":
                    ((TreeViewItem)element).IsExpanded = true;
                    break;
                case "select":
                    ((Control)element).Focus();
                    Select(element, text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    break;
                case "dblclick":
                    element.RaiseMouseLeftButtonDown(new MouseButtonEventArgs());
                    element.RaiseMouseLeftButtonUp(new MouseButtonEventArgs());
                    element.RaiseMouseLeftButtonDown(new MouseButtonEventArgs());
                    element.RaiseMouseLeftButtonUp(new MouseButtonEventArgs());
                    break;
                case "edit":
                    DataGrid grid = (DataGrid)element;
                    if (grid.Editor != null || grid.BeginEdit())
                    {
                        ((TextBox)Find(grid.Editor, e => e is TextBox)).Text = text;
                        grid.CommitEdit();
                    }
                    break;
                case "key":
                    ((Control)element).Focus();
                    string[] keys = text.Split(' ');
                    // Only "ctrl" is read as a modifier. For example, in "key Grid Delete ctrl",
                    // keys[0] is Delete and Control is held for that one key press.
                    Keyboard.Modifiers = keys.Contains("ctrl") ? ModifierKeys.Control : ModifierKeys.None;
                    element.RaiseKeyDown(new KeyEventArgs((Key)Enum.Parse(typeof(Key), keys[0], true)));
                    Keyboard.Modifiers = ModifierKeys.None;
                    break;
                default:
                    Print("unknown command " + command);
                    break;
            }
        }

        private void Login(string user, string password)
        {
            SignIn(auth =>
            {
                auth.Username = user;
                auth.Password = password;
                auth.LoginAsync(null);
            });
        }

        /// <summary>Signs in or out through the shell's sign-in client and waits for its answer.</summary>
        private void SignIn(Action<NIAuthenticator> action)
        {
            NIAuthenticator auth = null;
            _dispatcher.Invoke(() => auth = NIAuthenticator.Instance);
            if (_dispatcher.CheckAccess())
            {
                action(auth);
                // On the dispatcher thread it waits instead until no request of the sign-in client
                // is pending, for up to ten seconds.
                SpinWait.SpinUntil(() => NIAuthHttpWebRequest.Pending == 0, TimeSpan.FromSeconds(10));
                return;
            }
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                NIAuthenticator.PermissionsChangedEventHandler handler = (s, e) => done.Set();
                NIAuthenticator.LoginCompletedEventHandler failed = (s, e) => done.Set();
                auth.PermissionsChanged += handler;
                auth.LoginCompleted += failed;
                action(auth);
                // Either PermissionsChanged or LoginCompleted ends the wait. After ten seconds it
                // goes on without an answer.
                done.Wait(TimeSpan.FromSeconds(10));
                auth.PermissionsChanged -= handler;
                auth.LoginCompleted -= failed;
            }
        }

        /// <summary>Waits until the UI thread and the web requests have been quiet for a moment.</summary>
        public void Settle()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // After 20 seconds it returns without a message, so a step that never settles shows
            // only in what the next screen prints.
            while (watch.Elapsed < TimeSpan.FromSeconds(20) && !(NIAuthHttpWebRequest.Pending == 0 && _dispatcher.IsIdleFor(Quiet)))
            {
                Thread.Sleep(10);
            }
        }

        public string TakeOutput()
        {
            lock (_output)
            {
                string text = string.Concat(_output.Select(line => line + "\n"));
                _output.Clear();
                return text;
            }
        }

        private void Print(string line)
        {
            lock (_output)
            {
                _output.Add(line);
            }
        }

        /// <summary>Brings what layout does up to date, as the browser does before it draws.</summary>
        private void Arrange()
        {
            foreach (UIElement top in TopElements().ToArray())
            {
                top.UpdateLayout();
            }
        }

        /// <summary>The screen as text: a line an element that is shown.</summary>
        public string Screen()
        {
            StringBuilder screen = new StringBuilder();
            _dispatcher.Invoke(() =>
            {
                Arrange();
                foreach (UIElement top in TopElements())
                {
                    Describe(top, 0, screen);
                }
            });
            return screen.ToString();
        }

        private IEnumerable<UIElement> TopElements()
        {
            IEnumerable<UIElement> windows = HostServices.OpenWindows;
            return _root == null ? windows : new[] { _root }.Concat(windows);
        }

        private static void Describe(UIElement element, int depth, StringBuilder screen)
        {
            if (element.Visibility == Visibility.Collapsed)
            {
                return;
            }
            string indent = new string(' ', depth * 2);
            FrameworkElement framework = element as FrameworkElement;
            screen.Append(indent).Append(element.GetType().Name);
            if (framework != null && !string.IsNullOrEmpty(framework.Name))
            {
                screen.Append(" #").Append(framework.Name);
            }
            string text = TextOf(element);
            if (text != null)
            {
                screen.Append(" \"").Append(text.Replace("\r", "").Replace("\n", "\n" + indent + "  | ")).Append('"');
            }
            ToggleButton toggle = element as ToggleButton;
            if (toggle != null)
            {
                screen.Append(toggle.IsChecked == true ? " [x]" : " [ ]");
            }
            if (framework != null && !IsEnabled(framework))
            {
                screen.Append(" (disabled)");
            }
            foreach (ValidationError error in Validation.GetErrors(element))
            {
                screen.Append(" (error: ").Append(error.ErrorContent).Append(')');
            }
            if (element is DataGridRow row && ((DataGrid)row.Parent).SelectedItems.Contains(row.Item))
            {
                screen.Append(" [selected]");
            }
            if (element is TabItem tabItem && ((TabControl)tabItem.Parent).SelectedItem == tabItem)
            {
                screen.Append(" [selected]");
            }
            if (element is TreeViewItem treeItem && treeItem.Header is ToggleButton headerToggle)
            {
                screen.Append(headerToggle.IsChecked == true ? " [x]" : " [ ]");
            }
            if (element is TreeViewItem selectedTreeItem && selectedTreeItem.IsSelected)
            {
                screen.Append(" [selected]");
            }
            screen.Append('\n');
            foreach (UIElement child in Shown(element))
            {
                Describe(child, depth + 1, screen);
            }
        }

        private static string TextOf(UIElement element)
        {
            switch (element)
            {
                case TextBlock block:
                    return block.Text;
                case TextBox box:
                    return box.Text;
                case ContentControl content when content.Content != null && !(content.Content is UIElement):
                    return content.Content.ToString();
                case Page page when page.Title != null:
                    return page.Title;
                case TabItem tab:
                    return tab.Header?.ToString();
                case Selector selector when !(selector is TabControl):
                    return ItemText(selector, selector.SelectedItem);
                case ItemsControl list when list.ItemsSource != null && !list.GeneratesContainers:
                    return string.Join(" | ", list.ItemsSource.Cast<object>().Select(item => ItemText(list, item)));
                case ChildWindow window:
                    return window.Title?.ToString();
                case TreeViewItem item:
                    return item.Header as string ?? (item.Header is UIElement header ? FirstText(header) : null);
                case DataGridRow row:
                    return string.Join(" | ", row.Cells.Select(FirstText));
            }
            return null;
        }

        /// <summary>The text an item of a list shows.</summary>
        private static string ItemText(ItemsControl list, object item)
        {
            if (item != null && !string.IsNullOrEmpty(list.DisplayMemberPath))
            {
                foreach (string step in list.DisplayMemberPath.Split('.'))
                {
                    item = item?.GetType().GetProperty(step)?.GetValue(item);
                }
            }
            return item is UIElement element ? FirstText(element) : item?.ToString();
        }

        /// <summary>The first text shown in an element or below it.</summary>
        private static string FirstText(UIElement element)
        {
            return TextOf(element) ?? Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(element))
                .Select(i => FirstText((UIElement)VisualTreeHelper.GetChild(element, i))).FirstOrDefault(text => text != null);
        }

        private static bool IsEnabled(FrameworkElement element)
        {
            for (DependencyObject e = element; e != null; e = VisualTreeHelper.GetParent(e))
            {
                if (e is Control control && !control.IsEnabled)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The named element that is shown, in the top window first.</summary>
        private FrameworkElement Find(string name)
        {
            // Names win over texts. A control or tree item is matched by the text it shows only
            // when no shown element has that name. Windows are searched topmost first, since open
            // windows follow the root and the list is reversed.
            return TopElements().Reverse().Select(top => Find(top, e => e.Name == name)).FirstOrDefault(found => found != null)
                ?? TopElements().Reverse().Select(top => Find(top, e => (e is Control || e is TreeViewItem) && TextOf(e) == name)).FirstOrDefault(found => found != null);
        }

        private static FrameworkElement Find(UIElement element, Func<FrameworkElement, bool> match)
        {
            if (element.Visibility == Visibility.Collapsed)
            {
                return null;
            }
            if (element is FrameworkElement framework && match(framework))
            {
                return framework;
            }
            return Shown(element).Select(child => Find(child, match)).FirstOrDefault(found => found != null);
        }

        /// <summary>The elements below one that the screen shows: a tree item's items while it is expanded, a grid row's editor.</summary>
        private static IEnumerable<UIElement> Shown(UIElement element)
        {
            IEnumerable<UIElement> children = Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(element)).Select(i => (UIElement)VisualTreeHelper.GetChild(element, i));
            switch (element)
            {
                case TreeViewItem item:
                    return item.IsExpanded ? item.Items.OfType<UIElement>() : Enumerable.Empty<UIElement>();
                case DataGridRow row:
                    return row.IsEditing ? children : Enumerable.Empty<UIElement>();
            }
            return children;
        }

        /// <summary>Selects the rows of a grid, or the item of a tree, that show the given texts (or have those names).</summary>
        private void Select(FrameworkElement element, string[] rows)
        {
            if (element is DataGrid grid)
            {
                List<object> items = new List<object>();
                foreach (string wanted in rows)
                {
                    // A row matches when one of its cell texts equals the word, so "select Grid a
                    // b" selects two rows. If any row is missing, the grid's selection is left as
                    // it was.
                    DataGridRow row = Find(grid, e => e is DataGridRow r && (TextOf(r).Split(" | ").Contains(wanted))) as DataGridRow;
                    if (row == null)
                    {
                        Print("no row " + wanted + " in " + grid.Name);
                        return;
                    }
                    items.Add(row.Item);
                }
                grid.Select(items);
            }
            else if (element is Selector selector && !(element is TabControl))
            {
                object choice = selector.Choices.FirstOrDefault(c => ItemText(selector, c) == string.Join(" ", rows));
                if (choice == null)
                {
                    Print("no item " + rows[0] + " in " + element.Name);
                    return;
                }
                selector.SelectedItem = choice;
            }
            else
            {
                string wanted = string.Join(" ", rows);
                TreeViewItem item = (TreeViewItem)Find(element, e => e is TreeViewItem i && (i.Name == wanted || TextOf(i) == wanted));
                if (item == null)
                {
                    Print("no item " + rows[0] + " in " + element.Name);
                    return;
                }
                item.IsSelected = true;
            }
        }
    }
}
