/*
 * Button that draws its own bitmap from Cache, picking the image by its Name and by its enabled,
 * hover and pressed state. The mouse overrides keep the Hovering and Down flags current and call
 * InvalidateVisual, so OnRender runs again with the new state. A change of IsEnabled also forces a
 * redraw.
 */
using System.Windows.Controls;

using System.Windows.Media;
using System.Windows.Input;
using System.Windows;

using GALMEDOR.Resources;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for LowerButton.xaml
    /// </summary>
    public partial class LowerButton : Button
    {
        private bool Hovering = false;
        private bool Down = false;

        public LowerButton()
        {
            InitializeComponent();

            IsEnabledChanged += Button_IsEnabledChanged;
        }

        protected override void OnRender(DrawingContext context)
        {
            // For EraseButton, ImportButton and ExportButton, a disabled button always shows its
            // disabled image, and the pressed image needs both Hovering and Down; e.g. enabled,
            // hovering and not down gives the hover image. CancelButton ignores IsEnabled and
            // checks Down before Hovering, so a press shows even without hover. Any other Name
            // yields null and nothing is drawn.
            var Image = (Name == "EraseButton")
                ? ((IsEnabled)
                    ? ((Hovering)
                        ? ((Down)
                            ? Cache.EraseButtonPress
                            : Cache.EraseButtonHover)
                        : Cache.EraseButtonEnabled)
                    : Cache.EraseButtonDisabled)
                : ((Name == "ImportButton")
                    ? ((IsEnabled)
                        ? ((Hovering)
                            ? ((Down)
                                ? Cache.ImportButtonPress
                                : Cache.ImportButtonHover)
                            : Cache.ImportButtonEnabled)
                        : Cache.ImportButtonDisabled)
                    : ((Name == "ExportButton")
                        ? ((IsEnabled)
                            ? ((Hovering)
                                ? ((Down)
                                    ? Cache.ExportButtonPress
                                    : Cache.ExportButtonHover)
                                : Cache.ExportButtonEnabled)
                            : Cache.ExportButtonDisabled)
                        : ((Name == "CancelButton")
                            ? ((Down)
                                ? Cache.CancelButtonPress
                                : ((Hovering)
                                    ? Cache.CancelButtonHover
                                    : Cache.CancelButtonEnabled))
                            : null)));

            if (Image != null)
                context.DrawImage(Image, new Rect(0, 0, Width, Height));
        }

        /// <summary>
        /// IsEnabled is not tracked by a field here, so a change needs an explicit redraw to swap
        /// to or from the disabled image.
        /// </summary>
        private void Button_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            InvalidateVisual();
        }


        /* Mouse Up / Down Effect */

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            // For the first three names, Down only affects the image while Hovering is also true.
            Down = true;
            InvalidateVisual();
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);

            Down = false;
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
