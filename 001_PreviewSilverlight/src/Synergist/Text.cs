using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Synergist
{
    /// <summary>
    /// Holds the IgnoreWhiteSpace attached property; the private constructor keeps it static-only.
    /// </summary>
    public sealed class Text
    {
        #region Constructors

        private Text() { }

        #endregion Constructors

        #region Public Static Methods

        /// <summary>
        /// Gets the value of the <see cref="IgnoreWhiteSpaceProperty"/> dependency property for the specified dependency object.
        /// </summary>
        /// <param name="source">Dependency object on which to query the dependency property value.</param>
        /// <returns>Value of the IgnoreWhiteSpaceProperty dependency property for the specified dependency object.</returns>
        public static bool GetIgnoreWhiteSpace(DependencyObject source)
        {
            // Unboxing is valid because the property is registered as bool with default false.
            return (bool)source.GetValue(IgnoreWhiteSpaceProperty);
        }

        /// <summary>
        /// Sets the value of the <see cref="IgnoreWhiteSpaceProperty"/> dependency property for the specified dependency object.
        /// </summary>
        /// <param name="source">Dependency object on which to query the dependency property value.</param>
        /// <param name="value">Value to set the dependency property to.</param>
        public static void SetIgnoreWhiteSpace(DependencyObject source, bool value)
        {
            source.SetValue(IgnoreWhiteSpaceProperty, value);
        }

        /// <summary>
        /// IgnoreWhiteSpace attached dependency property.
        /// </summary>
        public static readonly DependencyProperty IgnoreWhiteSpaceProperty =
            DependencyProperty.RegisterAttached("IgnoreWhiteSpace", typeof(bool), typeof(Text), new PropertyMetadata(false, OnPropertyChanged));

        #endregion Public Static Methods

        #region Private Static Internal Methods

        /// <summary>
        /// Runs on every value change, including a change to false, and attaches one more Loaded
        /// handler each time, so the same TextBlock can hold several.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            TextBlock textBlock = element as TextBlock;
            if (textBlock != null)
            {
                textBlock.Loaded += OnTextBlockLoaded;
                // Strips right away when the new value is true; inlines present now may differ
                // from those present once loaded.
                if ((bool)args.NewValue)
                {
                    UpdateInlines(textBlock.Inlines);
                }
            }
        }

        /// <summary>
        /// Runs again on load, since inlines can be filled after the property is set.
        /// </summary>
        private static void OnTextBlockLoaded(object sender, RoutedEventArgs e)
        {
            // Only ever attached to TextBlocks, so the cast is non-null here.
            TextBlock textBlock = sender as TextBlock;

            // Update text content only if the IgnoreWhiteSpace attached property has been set to true.
            bool ignoreWhiteSpace = (bool)textBlock.GetValue(IgnoreWhiteSpaceProperty);

            if (ignoreWhiteSpace)
            {
                UpdateInlines(textBlock.Inlines);
            }
        }

        /// <summary>
        /// Removes every Run whose text is exactly one space; e.g. runs "a", " ", "b", " " leave
        /// "a", "b". Runs with two spaces or empty text are kept.
        /// </summary>
        private static void UpdateInlines(InlineCollection inlines)
        {
            bool removedInline = false;

            // Removing an item ends the enumeration, so
            // the collection is walked again after each
            // removal of a white space inline.
            do
            {
                removedInline = false;

                foreach (Inline inline in inlines)
                {
                    Run run = inline as Run;

                    // Other inline kinds, such as LineBreak, are never removed.
                    if ((null != run) && (run.Text == " "))
                    {
                        inlines.Remove(run);
                        removedInline = true;
                        break;
                    }
                }
            }
            while (removedInline);
        }

        #endregion Private Static Internal Methods
    }
}
