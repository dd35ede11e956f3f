using System;
using System.Windows;
using System.Windows.Controls;

namespace wellevia.WPF
{
    /// <summary>
    /// Service class that is registered to all 'TextBlock' instances.
    /// Class checks for every instance of 'TextBlock' if text is trimmed when mouse is over that particular instance.
    /// </summary>
    public class TextBlockService
    {
        /// <summary>
        /// Key for read only 'IsTextTrimmed' attached property.
        /// </summary>
        public static readonly DependencyPropertyKey IsTextTrimmedKey =
            DependencyProperty.RegisterAttachedReadOnly("IsTextTrimmed", typeof(bool), typeof(TextBlockService), new PropertyMetadata(false));

        /// <summary>
        /// 'IsTextTrimmed' attached property.
        /// </summary>
        public static readonly DependencyProperty IsTextTrimmedProperty = IsTextTrimmedKey.DependencyProperty;

        /// <summary>
        /// Static constructor that registers all 'TextBlock' instances handler for 'MouseEnter' event.
        /// </summary>
        static TextBlockService()
        {
            EventManager.RegisterClassHandler(typeof(TextBlock), 
                UIElement.MouseEnterEvent, new RoutedEventHandler(TextBlockService.OnTextBlockMouseEnter), true);
        }

        /// <summary>
        /// Gets 'IsTextTrimmed' attached property of the specified 'TextBlock'.
        /// </summary>
        /// <param name="target"> 'TextBlock' instance. </param>
        /// <returns>Value indicating if 'TextBlock' has trimmed content.</returns>
        [AttachedPropertyBrowsableForType(typeof(TextBlock))]
        public static Boolean GetIsTextTrimmed(TextBlock target) => (Boolean)target.GetValue(IsTextTrimmedProperty);

        /// <summary>
        /// Sets 'IsTextTrimmed' attached property of the specified 'TextBlock'.
        /// </summary>
        /// <param name="target"> 'TextBlock' instance. </param>
        /// <param name="value"> Indicating if 'TextBlock' has trimmed content. </param>
        static void SetIsTextTrimmed(DependencyObject target, Boolean value) =>
            target.SetValue(IsTextTrimmedKey, value);

        /// <summary>
        /// Event handler for 'MouseEnter' event on 'TextBlock' instances. Updates 'IsTextTrimmed' property value.
        /// </summary>
        /// <param name="sender"> 'TextBlock' instance that raised the 'MouseEnter' event. </param>
        /// <param name="e"> Event arguments. </param>
        public static void OnTextBlockMouseEnter(Object sender, EventArgs e)
        {
            // Any sender other than a TextBlock is ignored and the flag keeps its last value.
            TextBlock targetControl = sender as TextBlock;

            if (targetControl != null)
            {
                // An unlimited size makes DesiredSize hold the full width and height the text
                // would need with no trimming.
                targetControl.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                // The rule is that rendered height greater than the untrimmed height means not
                // trimmed, with no width comparison.
                if (targetControl.DesiredSize.Height < targetControl.ActualHeight)
                {
                    SetIsTextTrimmed(targetControl, false);
                    return;
                }

                // With ActualWidth 80, desired width 95 and left margin 5, the test is 80 < 90,
                // which sets the flag to true. With desired width 85 it is 80 < 80, which gives
                // false.
                Boolean isTrimmed = 
                    targetControl.ActualWidth < targetControl.DesiredSize.Width - targetControl.Margin.Left;
                SetIsTextTrimmed(targetControl, isTrimmed);
            }
        }
    }
}
