/*
 * Main counts running processes with this process's name and returns without starting the
 * application if there is more than one. Otherwise it merges the shared style dictionary and opens
 * the main window.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Windows;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [STAThread()]
        [DebuggerNonUserCode()]
        static public void Main()
        {
            string thisprocessname = Process.GetCurrentProcess().ProcessName;
            if (Process.GetProcesses().Count(p => p.ProcessName == thisprocessname) > 1)
            {
                return;
            }
            App app = new App();

            app.InitializeComponent();
            app.Run();
        }
        [DebuggerNonUserCode()]
        public void InitializeComponent()
        {
            this.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new System.Uri("/WELVIRIO;component/Resources/Styles.xaml", System.UriKind.Relative) });
            this.StartupUri = new System.Uri("Application/MainWindow.xaml", System.UriKind.Relative);
        }
    }
}
