/*
 * Tab button that swaps in the SimpleButtonStyle resource and draws the selected or deselected
 * Cache image for the import or export tab, chosen by Name. Setting Selected redraws it at once.
 * Mouse down and up also force a redraw, although neither changes the chosen image.
 */
using System.Windows;
using System.Windows.Controls;

using System.Windows.Media;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for TabButton.xaml
    /// </summary>
    public partial class TabButton : Button
    {
        private bool _Selected = false;

        public TabButton()
        {
            InitializeComponent();
            this.Style = FindResource("SimpleButtonStyle") as Style;
        }

        protected override void OnRender(DrawingContext context)
        {
            ImageSource Image = null;

            // Any Name other than ImportTabButton or ExportTabButton leaves Image null, so nothing
            // is drawn.
            switch (Name)
            {
                case "ImportTabButton":
                    Image = Selected
                               ? GALMEDOR.Resources.Cache.ImportTabButtonSelected
                               : GALMEDOR.Resources.Cache.ImportTabButtonDeselected;
                    break;

                case "ExportTabButton":
                    Image = Selected
                               ? GALMEDOR.Resources.Cache.ExportTabButtonSelected
                               : GALMEDOR.Resources.Cache.ExportTabButtonDeselected;
                    break;

                default:
                    break;
            }

            if (Image != null)
            {
                context.DrawImage(Image, new System.Windows.Rect(0, 0, Width, Height));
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

        /* Selection State Accessor */

        public bool Selected
        {
            get => _Selected;
            set
            {
                // Redraws on every set, even when the value is unchanged, so the tab image
                // switches without a mouse event.
                _Selected = value;
                InvalidateVisual();
            }
        }
    }
}
