/*
 * Supplies the constructor for a partial WPF UserControl, loading the layout declared in its XAML
 * markup.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Interop;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for Warning.xaml
    /// </summary>
    public partial class Warning : UserControl
    {
        public Warning()
        {
            // Builds the control's elements from the XAML, so named elements exist only after this
            // call returns.
            InitializeComponent();
        }
    }
}
