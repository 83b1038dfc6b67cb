using System.Windows;
using System.Windows.Controls;

namespace Zalrafen.Kernel
{
    /// <summary>
    /// Column whose Width is always coerced to FixedWidth, so widths set in code or by dragging the
    /// header are replaced.
    /// </summary>
    public class FixedWidthColumn : GridViewColumn
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the FixedWidth property of  FixedWidthColumn.
        /// </summary>
        public double FixedWidth
        {
            get { return (double)GetValue(FixedWidthProperty); }
            set { SetValue(FixedWidthProperty, value); }
        }

        /// <summary>
        /// Identifies the FixedWidth dependency property.
        /// </summary>
        public static readonly DependencyProperty FixedWidthProperty =
            DependencyProperty.Register("FixedWidth", typeof(double), typeof(FixedWidthColumn),
                new FrameworkPropertyMetadata(double.NaN, new PropertyChangedCallback(OnFixedWidthChanged)));

        /// <summary>
        /// Re-runs the Width coercion so a new FixedWidth takes effect at once rather than on the
        /// next Width change.
        /// </summary>
        static void OnFixedWidthChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // because WidthProperty has metadata with the callback OnCoerceWidth, this is how
            // we inform the base type that our value changed
            var column = o as FixedWidthColumn;
            if (column != null)
                column.CoerceValue(WidthProperty);
        }

        /// <summary>
        /// Overrides the metadata for this type only; other GridViewColumn instances keep their
        /// normal width behaviour.
        /// </summary>
        static FixedWidthColumn()
        {
            // This is the price we pay for using simple properties...
            WidthProperty.OverrideMetadata(typeof(FixedWidthColumn),
                new FrameworkPropertyMetadata(null, new CoerceValueCallback(OnCoerceWidth)));
        }

        static object OnCoerceWidth(DependencyObject o, object baseValue)
        {
            var column = o as FixedWidthColumn;

            // Ignores baseValue; with the default FixedWidth of NaN the column keeps
            // GridViewColumn's auto-sizing.
            if (column != null)
                return column.FixedWidth;    // here we make sure that the width never changes

            // otherwise return the value that was set
            return baseValue;
        }

        #endregion Public Properties
    }
}
