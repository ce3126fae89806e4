using System.Windows;
using System.Windows.Controls;
using NetSparkle;
using WinUSBNet;
using Microsoft.WindowsAPICodePack.Shell;
using WinUSBNet.API;
using Newtonsoft.Json;
using System.Windows.Threading;
using GALMEDOR.Slider;
using WPF.JoshSmith.ServiceProviders.UI;
using Microsoft.Win32;
using System.Windows.Interop;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GALMEDOR
{
    /// <summary>
    /// Warning.xaml 的交互逻辑
    /// </summary>
    public partial class Warning : UserControl
    {
        public Warning()
        {
            InitializeComponent();
        }
    }
}
