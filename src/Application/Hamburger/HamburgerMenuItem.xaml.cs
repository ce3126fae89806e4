/*
 * A WPF button that paints a translucent white rectangle behind its content while the mouse is
 * over it. Mouse enter and leave flip a flag and invalidate the visual, so the next render picks
 * the highlight or transparent brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for HamburgerMenuItem.xaml
    /// </summary>
    public partial class HamburgerMenuItem : Button
    {
        bool Hovering;

        /// <summary>
        /// Alpha 43 of 255 gives white at roughly 17% opacity.
        /// </summary>
        Brush Highlight = new SolidColorBrush(Color.FromArgb(43,255,255,255));
        Brush Transparent = new SolidColorBrush(Colors.Transparent);
        public HamburgerMenuItem()
        {
            InitializeComponent();
            // FindResource throws if no reachable resource has this key.
            this.Style = FindResource("SimpleButtonStyle") as Style;

        }

        protected override void OnRender(DrawingContext context)
        {
            // This drawing sits beneath the template's child visuals, so it shows as a background.
            context.DrawRectangle(Hovering ? Highlight : Transparent, null, new Rect(new Size(this.Width, this.Height))); 
            base.OnRender(context);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            Hovering = true;
            // Forces a new render pass so OnRender sees the updated flag.
            this.InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            Hovering = false;
            this.InvalidateVisual();
        }
    }
}
