/*
 * A user control that reports a hit for every point tested against it, whether or not anything is
 * drawn there.
 */
using System.Windows;
using System.Windows.Controls;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for ClickOpaqueRegion.xaml
    /// </summary>
    public partial class ClickOpaqueRegion : UserControl
    {
        public ClickOpaqueRegion()
        {
            this.InitializeComponent();
        }

        protected override System.Windows.Media.HitTestResult HitTestCore(System.Windows.Media.PointHitTestParameters parameters)
        {
            // No check of drawn content or background is made, so empty or transparent areas still
            // receive mouse input.
            return new System.Windows.Media.PointHitTestResult(this, parameters.HitPoint);
        }
    }
}
