// Stand-in for the Silverlight runtime: types of the namespaces that the project's files import,
// kept to what the files use.
using System;

namespace System.Windows.Ink
{
    /// <summary>Ink strokes: the files import the namespace and use none of it.</summary>
    public class StrokeCollection
    {
    }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement
    {
    }
}

namespace System.Windows.Documents
{
    public class Run : DependencyObject
    {
        public string Text { get; set; }
    }
}

namespace System.Windows.Media
{
    public abstract class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }
        public Uri UriSource { get; set; }
    }
}
