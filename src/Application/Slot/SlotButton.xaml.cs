/*
 * Slot button that draws its image from Cache according to the Slot control it sits in. On Loaded,
 * outside the designer, it finds that Slot two parents up; until then OnRender draws nothing. In
 * import context the image follows the enabled and Selected state. In export context it follows
 * whether the slot is occupied and whether Exporting is set, and the tooltip is updated too.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Media;
using GALMEDOR.Resources;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for SlotButton.xaml
    /// </summary>
    public partial class SlotButton : Button
    {
        private Slot Controller;

        private bool _Selected = false;

        public SlotButton()
        {
            InitializeComponent();
        }

        protected override void OnRender(DrawingContext context)
        {
            if (Controller == null)
                return;

            ImageSource Image = null;

            if (Controller.Context == SlotContext.Import)
            {
                Image = ((IsEnabled)
                        ? ((Selected)
                           ? Cache.ImportSlotButtonSelected
                           : Cache.ImportSlotButtonEnabled)
                        : Cache.ImportSlotButtonDisabled);
            }
            else
            {
                // Example: occupied with Exporting non-null gives the filled-loaded image; empty
                // with Exporting null gives the plain empty image.
                Image = (Controller.Occupied)
                        ? ((Controller.Exporting != null)
                           ? Cache.ExportSlotButtonFilledLoaded
                           : Cache.ExportSlotButtonFilled)
                        : ((Controller.Exporting != null)
                           ? Cache.ExportSlotButtonEmptyLoaded
                           : Cache.ExportSlotButtonEmpty);
                // Set during rendering, so the tooltip tracks Occupied only as often as the button
                // redraws.
                ToolTip = Controller.Occupied ? "Overwrite Loop" : "Add Loop";
            }

            if (Image != null)
            {
                base.OnRender(context);
                context.DrawImage(Image, new System.Windows.Rect(0, 0, Width, Height));
            }
        }

        /* Mouse Up / Down Effect */
        protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            Console.WriteLine("down");
            base.OnMouseDown(e);
            InvalidateVisual();
        }

        protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            Console.WriteLine("up");
            base.OnMouseUp(e);
            InvalidateVisual();
        }

        /* Selection State Accessor */

        public bool Selected
        {
            get => _Selected;
            set
            {
                // Setting redraws right away, so the selected image appears without waiting for a
                // mouse event.
                _Selected = value;
                InvalidateVisual();
            }
        }

        /* In Designer Property Resolver */

        private bool InDesigner => (bool)System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.ComponentModel.DesignerProperties.IsInDesignModeProperty, typeof(FrameworkElement)).Metadata.DefaultValue;

        /// <summary>
        /// Requires the button to sit directly in a Grid whose direct parent is a Slot; otherwise
        /// an as-cast yields null and reading Parent throws.
        /// </summary>
        private void Button_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            /* Find Slot Controller */
            if (InDesigner == false)
                Controller = ((sender as Button).Parent as Grid).Parent as Slot;

            this.InvalidateVisual();
        }
    }
}
