/*
 * Lays out the visible children in rows of equal-width columns, fitting as many columns of at
 * least ItemMinWidth plus ItemSpacing as the width allows and stretching them to fill it.
 * MeasureOverride stores the column count and width in two fields and sums the tallest child of
 * each row. ArrangeOverride reuses those fields, so it depends on a preceding measure pass.
 */
namespace lanvozo.controls {
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    class StretchyGrid : Panel {

        public static readonly DependencyProperty ItemMinWidthProperty =
            DependencyProperty.Register("ItemMinWidth", typeof(double), typeof(StretchyGrid), new
                FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty ItemSpacingProperty =
             DependencyProperty.Register("ItemSpacing", typeof(double), typeof(StretchyGrid), new
                FrameworkPropertyMetadata(0.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

        [System.ComponentModel.TypeConverter(typeof(LengthConverter))]
        public double ItemMinWidth {
            get { return (double) GetValue(ItemMinWidthProperty); }
            set { SetValue(ItemMinWidthProperty, value); }
        }

        [System.ComponentModel.TypeConverter(typeof(LengthConverter))]
        public double ItemSpacing {
            get { return (double) GetValue(ItemSpacingProperty); }
            set { SetValue(ItemSpacingProperty, value); }
        }

        /// <summary>
        /// Written by MeasureOverride and read by ArrangeOverride.
        /// </summary>
        private int _childrenPerLine;
        private double _childWidth;


        protected override Size MeasureOverride(Size constraint) {

            // With unbounded width, as in a horizontal scroll area, all children share one line, each taking its minimum width and a spacing
            if (double.IsInfinity(constraint.Width)) {
                constraint.Width = Children.Count * (ItemMinWidth + ItemSpacing);
            }
            // Makes n columns and n-1 gaps fit. For example, a width of 500 with ItemMinWidth 100
            // and ItemSpacing 10 gives (500+10)/(100+10) = 4.6, which truncates to 4 and is then
            // clamped between 1 and the child count.
            _childrenPerLine = (int)((constraint.Width + ItemSpacing) / (ItemMinWidth + ItemSpacing));
            if (_childrenPerLine > Children.Count) {
                _childrenPerLine = Children.Count;
            }
            if (_childrenPerLine < 1) {
                _childrenPerLine = 1;
            }
            // Splits the width left after the gaps evenly, so the example gives (500 - 3*10)/4 =
            // 117.5.
            _childWidth = (constraint.Width - (_childrenPerLine - 1) * ItemSpacing) / _childrenPerLine;

            double heightPerLine = 0, totalHeight = 0;
            int numOfVisible = 0;
            foreach (UIElement child in Children) {
                if (child.IsVisible == true) {
                    child.Measure(new Size(_childWidth, constraint.Height));
                    // A zero-height child takes no cell unless all children fit on one line.
                    // ArrangeOverride repeats this test so that the cells line up.
                    if(_childrenPerLine >= Children.Count || child.DesiredSize.Height > 0) {
                        heightPerLine = Math.Max(heightPerLine, child.DesiredSize.Height);
                        numOfVisible++;
                    }
                }
                // Once the counted children fill a row, that row's tallest height is added.
                if (numOfVisible % _childrenPerLine == 0) {
                    totalHeight = totalHeight + heightPerLine;
                    heightPerLine = 0;
                }
            }
            // Adds a final, partly filled row.
            totalHeight = totalHeight + heightPerLine;
            return new Size(constraint.Width, totalHeight);
        }


        protected override Size ArrangeOverride(Size finalSize) {

            int i = 0;
            double top = 0, maxHeight = 0;
            foreach (UIElement child in Children) {
                if (child.IsVisible == true)
                {
                    if (_childrenPerLine >= Children.Count || child.DesiredSize.Height > 0) {
                        // The column comes from the placed count, so with four columns the sixth
                        // placed child sits at x = 1 * (117.5 + 10).
                        child.Arrange(new Rect(i % _childrenPerLine * (_childWidth + ItemSpacing), top, _childWidth,
                            child.DesiredSize.Height));
                        maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
                        i++;
                    }
                }
                if (i % _childrenPerLine == 0) {
                    top = top + maxHeight;
                    maxHeight = 0;
                }
            }
            return finalSize;
        }

    }
}
