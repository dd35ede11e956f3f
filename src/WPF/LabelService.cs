using System;
using System.Windows;
using System.Windows.Controls;

namespace wellevia.WPF
{
    /// <summary>
    /// Service class that is registered to all 'Label' instances.
    /// Class checks for every instance of 'Label' if text is trimmed when mouse is over that particular instance.
    /// </summary>
    public class LabelService
    {
        /// <summary>
        /// Key for read only 'IsTextTrimmed' attached property.
        /// </summary>
        public static readonly DependencyPropertyKey IsTextTrimmedKey =
            DependencyProperty.RegisterAttachedReadOnly("IsTextTrimmed", typeof(bool), typeof(LabelService), new PropertyMetadata(false));

        /// <summary>
        /// 'IsTextTrimmed' attached property.
        /// </summary>
        public static readonly DependencyProperty IsTextTrimmedProperty = IsTextTrimmedKey.DependencyProperty;

        /// <summary>
        /// Static constructor that registers all 'Label' instances handler for 'MouseEnter' event.
        /// </summary>
        static LabelService()
        {
            // Passing true means this also runs for MouseEnter events already marked handled. The
            // static constructor only runs once the class is first used, for example when the
            // property is referenced.
            EventManager.RegisterClassHandler(typeof(Label), UIElement.MouseEnterEvent, new RoutedEventHandler(LabelService.OnLabelMouseEnter), true);
        }

        /// <summary>
        /// Gets 'IsTextTrimmed' attached property of the specified 'Label'.
        /// </summary>
        /// <param name="target"> 'Label' instance. </param>
        /// <returns>Value indicating if 'Label' has trimmed content.</returns>
        [AttachedPropertyBrowsableForType(typeof(Label))]
        public static Boolean GetIsTextTrimmed(Label target) => (Boolean)target.GetValue(IsTextTrimmedProperty);

        /// <summary>
        /// Sets 'IsTextTrimmed' attached property of the specified 'Label'.
        /// </summary>
        /// <param name="target"> 'Label' instance. </param>
        /// <param name="value"> Indicating if 'Label' has trimmed content. </param>
        static void SetIsTextTrimmed(DependencyObject target, Boolean value) =>
            target.SetValue(IsTextTrimmedKey, value);

        /// <summary>
        /// Event handler for 'MouseEnter' event on 'Label' instances. Updates 'IsTextTrimmed' property value.
        /// </summary>
        /// <param name="sender"> 'Label' instance that raised the 'MouseEnter' event. </param>
        /// <param name="e"> Event arguments. </param>
        public static void OnLabelMouseEnter(Object sender, EventArgs e)
        {
            // A sender that is not a Label leaves every property unchanged.
            Label targetControl = sender as Label;

            if (targetControl != null)
            {
                // Measuring with unlimited space gives the content's untrimmed size in
                // DesiredSize.
                targetControl.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                // When the untrimmed height is below the rendered height, the label is reported as
                // not trimmed and the width is never checked.
                if (targetControl.DesiredSize.Height < targetControl.ActualHeight)
                {
                    SetIsTextTrimmed(targetControl, false);
                    return;
                }

                // With ActualWidth 100, desired width 130 and left margin 10, the test is 100 <
                // 120, which gives trimmed.
                Boolean isTrimmed = 
                    targetControl.ActualWidth < targetControl.DesiredSize.Width - targetControl.Margin.Left;
                SetIsTextTrimmed(targetControl, isTrimmed);
            }
        }
    }
}
