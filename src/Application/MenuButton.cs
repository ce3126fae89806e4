/*
 * Button that swaps in the SimpleButtonStyle resource and draws the cached menu bitmap stretched
 * over its Width and Height, drawing nothing while that bitmap is null.
 */
using System.Windows.Controls;

using System.Windows.Media;
using System.Windows;

using GALMEDOR.Resources;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for MenuButton.xaml
    /// </summary>
    public partial class MenuButton : Button
    {
        public MenuButton()
        {
            InitializeComponent();
            this.Style = FindResource("SimpleButtonStyle") as Style;
        }

        protected override void OnRender(DrawingContext context)
        {
            var Image = Cache.MenuButton;
            if (Image == null) return;

            context.DrawImage(Image, new Rect(0, 0, Width, Height));
        }
    }
}
