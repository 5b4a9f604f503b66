/*
 * Provides an attached property that makes a ScrollViewer scroll by touch drag. Setting it true
 * enables manipulation and subscribes the handlers, and setting it false removes them. The
 * starting handler limits gestures to translation. Each delta moves the offsets opposite to the
 * finger, scaled down during inertia and clamped to the scrollable range. On Loaded, the visual
 * tree is walked to switch off manipulation on nested DataGrids and on the viewers inside them, so
 * the outer viewer receives the gesture.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NordaNex.Helpers
{
    public static class TouchScrollHelper
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(TouchScrollHelper),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // On any element other than a ScrollViewer, the property is stored but has no effect.
            if (!(d is ScrollViewer scrollViewer)) return;

            if ((bool)e.NewValue)
            {
                scrollViewer.IsManipulationEnabled = true;
                scrollViewer.ManipulationDelta += OnManipulationDelta;
                scrollViewer.ManipulationStarting += OnManipulationStarting;
                scrollViewer.ManipulationInertiaStarting += OnManipulationInertiaStarting;
                // Template children exist only after loading, so the DataGrid walk waits for
                // Loaded and runs again on every later Loaded.
                scrollViewer.Loaded += OnScrollViewerLoaded;
            }
            else
            {
                scrollViewer.IsManipulationEnabled = false;
                scrollViewer.ManipulationDelta -= OnManipulationDelta;
                scrollViewer.ManipulationStarting -= OnManipulationStarting;
                scrollViewer.ManipulationInertiaStarting -= OnManipulationInertiaStarting;
                scrollViewer.Loaded -= OnScrollViewerLoaded;
            }
        }

        private static void OnScrollViewerLoaded(object sender, RoutedEventArgs e)
        {
            DisableDataGridInnerManipulation(sender as ScrollViewer);
        }

        /// <summary>
        /// Recursive depth-first walk that visits every descendant of the ScrollViewer.
        /// </summary>
        private static void DisableDataGridInnerManipulation(DependencyObject parent)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                
                if (child is DataGrid dataGrid)
                {
                    dataGrid.IsManipulationEnabled = false;
                }
                
                if (child is ScrollViewer scv && child != parent)
                {
                    // A viewer with a DataGrid ancestor loses both manipulation and panning, so
                    // touch input on the grid reaches the outer viewer instead. The search climbs
                    // the full visual tree, so if the outer viewer itself sits inside a DataGrid,
                    // every inner viewer is disabled.
                    if (FindParent<DataGrid>(scv) != null)
                    {
                        scv.IsManipulationEnabled = false;
                        scv.PanningMode = PanningMode.None;
                    }
                }

                DisableDataGridInnerManipulation(child);
            }
        }

        /// <summary>
        /// Climbs the tree through GetParent and returns the nearest ancestor of type T, or null
        /// once the root is passed.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            if (parentObject == null) return null;

            if (parentObject is T parent)
                return parent;

            return FindParent<T>(parentObject);
        }

        private static void OnManipulationStarting(object sender, ManipulationStartingEventArgs e)
        {
            // Only translation is reported, so pinch and rotate produce no deltas. Handled stops
            // ancestors from starting their own manipulation.
            e.Mode = ManipulationModes.Translate;
            e.Handled = true;
        }

        private static void OnManipulationInertiaStarting(object sender, ManipulationInertiaStartingEventArgs e)
        {
            // The deceleration is in device-independent pixels per millisecond squared, so this
            // small value gives a long glide.
            e.TranslationBehavior.DesiredDeceleration = 0.001;
            e.Handled = true;
        }

        private static void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // Negated so content follows the finger: dragging up by 30 (Y = -30) adds 30 to the
            // offset.
            double deltaY = -e.DeltaManipulation.Translation.Y;
            double deltaX = -e.DeltaManipulation.Translation.X;

            if (e.IsInertial)
            {
                // Inertial steps are scaled to 5 percent, so a 40-pixel inertial delta scrolls 2
                // pixels.
                deltaY *= 0.05;
                deltaX *= 0.05;
            }

            if (scrollViewer.ScrollableHeight > 0)
            {
                double newOffset = scrollViewer.VerticalOffset + deltaY;
                // Clamped to the range 0 to ScrollableHeight. With offset 90, delta 30 and
                // ScrollableHeight 100, the result is 100.
                newOffset = Math.Max(0, Math.Min(scrollViewer.ScrollableHeight, newOffset));
                scrollViewer.ScrollToVerticalOffset(newOffset);
            }

            if (scrollViewer.ScrollableWidth > 0)
            {
                double newOffset = scrollViewer.HorizontalOffset + deltaX;
                newOffset = Math.Max(0, Math.Min(scrollViewer.ScrollableWidth, newOffset));
                scrollViewer.ScrollToHorizontalOffset(newOffset);
            }

            // Marked handled so enclosing elements do not also act on the same delta.
            e.Handled = true;
        }
    }
}
