// Stand-in for the Silverlight runtime's animations: nothing is drawn here, so a storyboard sets
// its targets' properties to the last key frame at once.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Markup;

namespace System.Windows.Media.Animation
{
    [ContentProperty("Children")]
    public class Storyboard : DependencyObject
    {
        public static readonly DependencyProperty TargetNameProperty =
            DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard), null);
        public static readonly DependencyProperty TargetPropertyProperty =
            DependencyProperty.RegisterAttached("TargetProperty", typeof(string), typeof(Storyboard), null);

        /// <summary>The names of the XAML the storyboard was loaded from.</summary>
        internal Dictionary<string, object> NameScope;

        /// <summary>
        /// Only ObjectAnimationUsingKeyFrames can be added here, unlike Silverlight's Storyboard,
        /// whose Children takes any timeline.
        /// </summary>
        public Collection<ObjectAnimationUsingKeyFrames> Children { get; } = new Collection<ObjectAnimationUsingKeyFrames>();

        public void Begin()
        {
            foreach (ObjectAnimationUsingKeyFrames animation in Children)
            {
                object target;
                DiscreteObjectKeyFrame last = animation.KeyFrames.LastOrDefault();
                if (last != null && NameScope != null && NameScope.TryGetValue((string)animation.GetValue(TargetNameProperty), out target))
                {
                    DependencyProperty property = DependencyProperty.Find(target.GetType(), ((string)animation.GetValue(TargetPropertyProperty)).Trim('(', ')').Split('.').Last());
                    ((DependencyObject)target).SetValue(property, Data.TypeConversion.ConvertTo(last.Value, property.PropertyType));
                }
            }
        }
    }

    [ContentProperty("KeyFrames")]
    public class ObjectAnimationUsingKeyFrames : DependencyObject
    {
        public Collection<DiscreteObjectKeyFrame> KeyFrames { get; } = new Collection<DiscreteObjectKeyFrame>();
    }

    public class DiscreteObjectKeyFrame : DependencyObject
    {
        public object Value { get; set; }
        /// <summary>
        /// KeyTime is never read here; Silverlight sets each frame's value when its KeyTime comes.
        /// </summary>
        public string KeyTime { get; set; }
    }
}
