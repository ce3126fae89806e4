/*
 * X button laid over a Slot. It draws only when that Slot is in export context, and swaps to a
 * hover image while the pointer is over it. On Loaded, outside the designer, it finds the Slot two
 * parents up, then disables itself for import and enables itself for export. In both cases it
 * starts hidden.
 */
using GALMEDOR.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for SlotX.xaml
    /// </summary>
    public partial class SlotX : Button
    {
        private Slot Controller;
        private bool Hovering = false;

        public SlotX()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns without drawing before Button_Loaded has set Controller and in import context,
        /// so the button is blank there even if shown.
        /// </summary>
        protected override void OnRender(DrawingContext context)
        {
            /* Only render when the visible button for size & click behavior is exportable */
            if (Controller == null || Controller.Context != SlotContext.Export)
                return;

            var Image = Hovering ? Cache.ExportSlotXButtonHover : Cache.ExportSlotXButton;
            if (Image != null)
            {
                base.OnRender(context);
                context.DrawImage(Image, new Rect(0, 0, Width, Height));
            }
        }

        /* Mouse Up / Down Effect */
        protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            InvalidateVisual();
        }

        protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            InvalidateVisual();
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            /* Just the X hovers, the rectangle is the clickable area */
            Hovering = true;
            // Only Hovering changes state; down and up just redraw, as there is no pressed image.
            InvalidateVisual();
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            Hovering = false;
            InvalidateVisual();
        }

        /* In Designer Property Resolver */

        private bool InDesigner => (bool)System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.ComponentModel.DesignerProperties.IsInDesignModeProperty, typeof(FrameworkElement)).Metadata.DefaultValue;
        private void Button_Loaded(object sender, RoutedEventArgs e)
        {
            /* Find Slot Controller */
            if (InDesigner == false)
            {
                /* Get Slot control, disable button if import context */
                Controller = ((sender as Button).Parent as Grid).Parent as Slot;

                // Reads Controller.Context without a null check, so the button must sit directly
                // in a Grid inside a Slot or this throws.
                if (Controller.Context == SlotContext.Import)
                {
                    IsEnabled = false;
                    Visibility = Visibility.Hidden;
                }
                else
                {
                    IsEnabled = true;
                    // Both branches leave the button Hidden; only IsEnabled depends on the
                    // context.
                    Visibility = Visibility.Hidden;
                }
            }

            this.InvalidateVisual();
        }
    }
}
