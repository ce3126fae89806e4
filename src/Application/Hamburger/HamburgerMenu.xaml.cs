/*
 * Menu panel whose entries forward to MainWindow to open the about window, check for software
 * updates, or update firmware. Holding Shift and Alt turns the firmware entry into a file picker
 * for a .bin image. If a Windows key is also held while WELVIRIO.Looper.FactoryBlank is true, the
 * factory flag is passed on to InstallFirmware. CheckForAndHandleEasterEgg relabels that entry to
 * match the held keys, and the label is reset whenever the menu becomes visible.
 */
using System;
using System.Windows;
using System.Windows.Input;

using System.Windows.Controls;
using System.Diagnostics;

using Microsoft.Win32;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for HamburgerMenu.xaml
    /// </summary>
    public partial class HamburgerMenu : UserControl
    {
        public HamburgerMenu()
        {
            InitializeComponent();

            IsVisibleChanged += Menu_VisibilityChanged;
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).OpenAbout();
        }

        private void Software_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow).CheckForSoftwareUpdates();
        }

        /// <summary>
        /// Refuses while WELVIRIO.Looper.Busy() is true; otherwise lets the user pick one .bin file
        /// and hands its file URI and the factory flag to MainWindow.InstallFirmware. Cancelling
        /// the dialog ends here with no install.
        /// </summary>
        public void SelectFirmwareFromDisk(bool factory = false)
        {
            if (WELVIRIO.Looper.Busy())
            {
                MessageBox.Show("Device is busy. Try again later.", "", MessageBoxButton.OK);
                return;
            }

            var Binary = new OpenFileDialog();
            if (Binary == null)
                return;

            Binary.Multiselect = false;
            Binary.Filter = "BIN files (*.bin)|*.bin";
            if (Binary.ShowDialog() == false)
                return;

            var Filepath = Binary.FileName;
            if (Filepath == null)
                return;

            // An absolute Windows path becomes a file: URI here.
            var FilepathUri = new Uri(Filepath);
            if (FilepathUri == null)
                return;

            (Application.Current.MainWindow as MainWindow).InstallFirmware(FilepathUri, factory);
        }


        /// <summary>
        /// Uses the same key and FactoryBlank tests as CheckForAndHandleEasterEgg, so the label
        /// shown and the action taken stay in step; change both together.
        /// </summary>
        private void Firmware_Click(object sender, RoutedEventArgs e)
        {
            /* Check for Easter Egg Modifiers */
            if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                && (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)))
            {
                /* Handle Factory Blank Modifier */
                if ((Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin))
                     && WELVIRIO.Looper.FactoryBlank == true)
                    SelectFirmwareFromDisk(true);
                else
                    /* Hacker mode */
                    SelectFirmwareFromDisk();
            }
            /* Interact With Device */
            else
                (Application.Current.MainWindow as MainWindow).OpenFirmwareUpdater();
        }

        private void Link_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.manufacturer.example/");
        }

        public void CheckForAndHandleEasterEgg()
        {
            /* Check for Shift and Option */
            bool IsShiftAndAltDown = (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                                   && (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt));

            /* Check for command and shift and option and factory blank */
            bool IsFactoryMode = IsShiftAndAltDown
                              && (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin))
                              && WELVIRIO.Looper.FactoryBlank == true;

            // No modifiers gives "Firmware Update...", Shift+Alt gives "Select Firmware...", and
            // Shift+Alt+Windows with FactoryBlank true gives "FACTORY MODE...".
            Firmware.Content = IsShiftAndAltDown
                               ? (IsFactoryMode ? "FACTORY MODE..." : "Select Firmware...")
                               : "Firmware Update...";
        }

        private void Menu_VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            /* Restore Firmware Update Menu When Shown */
            if ((bool)e.NewValue == true)
            {
                // Reset on becoming visible, since modifier keys held earlier may no longer be
                // down.
                Firmware.Content = "Firmware Update...";
            }
        }
    }
}
