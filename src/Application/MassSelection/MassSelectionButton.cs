/*
 * Select-all and deselect-all button that replaces its style with the SimpleButtonStyle resource.
 * It draws a Cache bitmap chosen by Name, enabled state and hover. Mouse enter and leave update
 * Hovering, and every mouse override calls InvalidateVisual so OnRender reflects the change.
 */
using System.Windows.Controls;

using System.Windows.Media;
using System.Windows.Input;
using System.Windows;

using GALMEDOR.Resources;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for MassSelectionButton.xaml
    /// </summary>
    public partial class MassSelectionButton : Button
    {
        private bool Hovering = false;

        public MassSelectionButton()
        {
            InitializeComponent();
            // FindResource throws if no resource with this key is reachable from the control or
            // the application.
            this.Style = FindResource("SimpleButtonStyle") as Style;
        }

        protected override void OnRender(DrawingContext context)
        {
            // No pressed image exists, so mouse down and up only redraw the same state; any name
            // other than SelectAll or DeselectAll draws nothing.
            var Image = (Name == "SelectAll")
                ? ((IsEnabled)
                    ? ((Hovering)
                        ? Cache.SelectAllButtonHover
                        : Cache.SelectAllButtonEnabled)
                    : Cache.SelectAllButtonDisabled)
                : ((Name == "DeselectAll")
                    ? ((IsEnabled)
                        ? ((Hovering)
                            ? Cache.DeselectAllButtonHover
                            : Cache.DeselectAllButtonEnabled)
                        : Cache.DeselectAllButtonDisabled)
                    : null);

            if (Image != null)
                context.DrawImage(Image, new Rect(0, 0, Width, Height));
        }

        /* Mouse Up / Down Effect */
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            InvalidateVisual();
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            InvalidateVisual();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            Hovering = true;
            InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            Hovering = false;
            InvalidateVisual();
        }
    }
}
