/*
 * Builds twenty import slots and twenty export slots, hands four callbacks to WELVIRIO once the
 * window's source exists, and redraws the slots each time a status dictionary arrives through
 * LooperInternalStateChanged. Selection holds the numbers of the selected import slots and must
 * stay in step with each slot's Selected flag, which every handler that changes one also updates.
 * SyncButtons runs after each such change and derives every button's enabled state from Connected,
 * Selection and the slots. Import, erase, export and firmware flashing each start an operation on
 * WELVIRIO.Looper. A false return means nothing started, and LooperIsBusy then reports it; result
 * and completion callbacks are posted to the UI thread through Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

using GALMEDOR.Misc;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor; this class then only shows and hides them.
        /// </summary>
        private About About;
        private SoftwareUpdater SoftwareUpdater;
        private FirmwareUpdater FirmwareUpdater;
        private Progress Progress;

        /// <summary>
        /// Index k holds the slot numbered k + 1. Downstream and the import and export callbacks
        /// index with number - 1, so the order made by the constructor loop must hold.
        /// </summary>
        private List<Slot> ImportSlots = new List<Slot>();
        private List<Slot> ExportSlots = new List<Slot>();

        /// <summary>
        /// Read by SyncButtons and by the import and erase handlers. ImportSlotChanged, Fill,
        /// SelectAll_Click and DeselectAll_Click keep it matching the slots' Selected flags.
        /// </summary>
        private GALMEDORSet Selection = new GALMEDORSet();

        /// <summary>
        /// Set only by the connect and disconnect callbacks. It gates every button except
        /// DeselectAll and picks the message in OpenFirmwareUpdater.
        /// </summary>
        private bool Connected = false;

        public MainWindow()
        {
            InitializeComponent();

            // One delegate object is shared by all forty slots.
            var slotDelegate = new SlotDelegate(ImportSlotChanged, null, null, ExportSlotClicked, ExportAboutToBeRemoved, ExportRemoved, Downstream, ExportFilesDropped);

            // Each pass adds an import slot and an export slot with the same number, so both lists
            // end with 20 entries in number order.
            for (byte number = 1; number <= 20; number++)
            {
                ImportSlots.Add(MakeSlot(number, SlotContext.Import, slotDelegate, ImportSlotPanel));
                ExportSlots.Add(MakeSlot(number, SlotContext.Export, slotDelegate, ExportSlotPanel));
            }

            ImportTabButton.Selected = true;

            About = new About();
            SoftwareUpdater = new SoftwareUpdater(new SoftwareUpdaterDelegate(null));
            FirmwareUpdater = new FirmwareUpdater(new FirmwareUpdaterDelegate(InstallFirmwareUpdate));
            Progress = new Progress();

            // With nothing connected and Selection empty, this leaves every action button
            // disabled.
            SyncButtons();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Runs here rather than in the constructor because this override comes after the
            // window's Win32 source exists. The window itself is passed along with the connect,
            // disconnect, state and version callbacks.
            WELVIRIO.Initialize(new WELVIRIODelegate(LooperIsConnected, LooperHasBeenDisconnected, LooperInternalStateChanged, LooperVersionRefresh), this);
        }

        private Slot MakeSlot(byte number, SlotContext context, SlotDelegate slotDelegate, Panel panel)
        {
            // Starts unoccupied with a read-only name field; Tag and the number box both carry the
            // slot number.
            var slot = new Slot();

            slot.Context = context;
            slot.Tag = number;
            slot.Delegate = slotDelegate;
            slot.Width = 290;
            slot.Height = 30;
            slot.NumberBox.Content = number;
            slot.NumberBox.Foreground = Brushes.White;
            slot.Field.SetEditable(false);
            slot.Occupied = false;

            panel.Children.Add(slot);

            return slot;
        }

        /* Looper */

        private void LooperIsConnected(WELVIRIO looper)
        {
            Connected = true;
            Warning.Visibility = Visibility.Hidden;

            // Slots and buttons are not touched here; they change the next time
            // LooperInternalStateChanged runs.
            WELVIRIO.Refresh();
        }

        private void LooperHasBeenDisconnected()
        {
            Connected = false;
            Warning.Visibility = Visibility.Visible;

            // Filling with null empties every slot. Import slots also lose their sizes, custom
            // name and selection, so Selection empties and SyncButtons disables everything.
            foreach (var slot in ImportSlots.Concat(ExportSlots))
            {
                Fill(slot, null);
            }

            SyncButtons();
        }

        private void LooperInternalStateChanged(Dictionary<string, object> status)
        {
            // The indexer throws if "loops" is absent. A value that is not a Dictionary<int,
            // object> skips the whole update and leaves the slots as they were.
            var loops = status["loops"] as Dictionary<int, object>;
            if (loops == null)
            {
                return;
            }

            foreach (var slot in ImportSlots.Concat(ExportSlots))
            {
                object loop;
                // A missing key, or a value that is not a Loop1440, gives null and so an empty
                // slot. Example: loops {3: Loop1440} fills import and export slot 3 and empties
                // the other 38.
                loops.TryGetValue((int)slot.Number, out loop);

                Fill(slot, loop as Loop1440);
            }

            SyncButtons();
        }

        private void LooperVersionRefresh(string version)
        {
            About.Refresh(version);
        }

        private void Fill(Slot slot, Loop1440 loop)
        {
            var occupied = loop != null;

            slot.Occupied = occupied;
            slot.DefaultName = string.Format("Loop {0}", slot.Number);

            // Export slots only take Occupied and the default name. Import slots also take sizes,
            // and an empty one drops its custom name and its place in Selection.
            if (slot.Context == SlotContext.Import)
            {
                slot.Samples = occupied ? loop.Samples : 0;
                slot.Bytes = occupied ? loop.Bytes : 0;
                slot.AlignedBytes = occupied ? loop.AlignedBytes : 0;

                if (!occupied)
                {
                    slot.CustomImportName = null;
                    slot.Selected = false;
                    Selection.Remove((byte)slot.Number);
                }
            }

            // A field being edited keeps its text, so a refresh cannot overwrite a name the user
            // is typing.
            if (!slot.Field.IsEditable())
            {
                slot.Field.Text = slot.Context == SlotContext.Import && !occupied ? "" : slot.Name ?? "";
            }

            slot.Sync();
        }

        private void SyncButtons()
        {
            // SelectAll needs an occupied import slot that is still unselected. Export needs an
            // export slot with a chosen file that has not been sent yet.
            SelectAll.IsEnabled = Connected && ImportSlots.Any(slot => slot.Occupied && !slot.Selected);
            // DeselectAll ignores Connected, so a leftover selection can still be cleared.
            DeselectAll.IsEnabled = Selection.Count > 0;
            ImportButton.IsEnabled = Connected && Selection.Count > 0;
            EraseButton.IsEnabled = Connected && Selection.Count > 0;
            ExportButton.IsEnabled = Connected && ExportSlots.Any(slot => slot.Exporting != null && !slot.Exported);
        }

        /// <summary>
        /// Resets the shared Progress window; the transfer callbacks then set Percent as the
        /// fraction accumulated / total.
        /// </summary>
        private void BeginTransfer(string subtitle, uint total)
        {
            Progress.Subtitle = subtitle;
            Progress.TotalBytes = total;
            Progress.Percent = 0;
            Progress.Show();
        }

        private void LooperIsBusy()
        {
            // Hides Progress in case BeginTransfer already showed it.
            Progress.Hide();
            MessageBox.Show("Device is busy. Try again later.", "", MessageBoxButton.OK);
        }

        /* Slots */

        private Slot Downstream(byte number, SlotContext context)
        {
            var slots = context == SlotContext.Import ? ImportSlots : ExportSlots;

            // A number outside 1..Count gives null. Example: (21, Export) gives null, which ends
            // the walk in LoadExports after slot 20.
            return number >= 1 && number <= slots.Count ? slots[number - 1] : null;
        }

        private void ImportSlotChanged(Slot slot, bool focus)
        {
            // Brings Selection in line with the flag the slot already carries. A focus request
            // also makes the name field editable and focuses it.
            if (slot.Selected)
            {
                Selection.Add((byte)slot.Number);
            }
            else
            {
                Selection.Remove((byte)slot.Number);
            }

            if (focus)
            {
                slot.Field.SetEditable(true);
                slot.Field.Focus();
            }

            slot.Sync();
            SyncButtons();
        }

        private void ExportSlotClicked(Slot slot)
        {
            var dialog = new OpenFileDialog();

            dialog.Filter = Wave.SupportedFormatsFilter;
            dialog.Multiselect = true;

            // Cancelling leaves every slot as it was.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            LoadExports(slot, dialog.FileNames.ToList());
        }

        private void ExportFilesDropped(Slot slot, List<string> files)
        {
            // Keeps only files whose lower-cased extension is in Wave.SupportedFormats; a null
            // extension is compared as an empty string.
            LoadExports(slot, files.Where(file => Wave.SupportedFormats.Contains((file.PathExtension() ?? "").ToLower())).ToList());
        }

        /// <summary>
        /// Puts the files into consecutive export slots, starting at the given one, replacing what
        /// they held and marking each as not yet exported. Example, with Downstream as the lookup:
        /// three files dropped on slot 19 fill slots 19 and 20, and the third is dropped.
        /// </summary>
        private void LoadExports(Slot slot, List<string> files)
        {
            var target = slot;

            foreach (var file in files)
            {
                if (target == null)
                {
                    break;
                }

                target.Exported = false;
                target.Exporting = new Uri(file);

                // The next slot comes from the slot's delegate; a null answer stops the loop at
                // the top of the next pass.
                target = slot.Delegate.DownstreamSlot((byte)(target.Number + 1), SlotContext.Export);
            }

            SyncButtons();
        }

        private void ExportAboutToBeRemoved(Slot slot)
        {
            slot.Exported = false;
        }

        private void ExportRemoved(Slot slot)
        {
            SyncButtons();
        }

        /* Tabs and buttons */

        private void TabButton_Click(object sender, RoutedEventArgs e)
        {
            // Both tab buttons share this handler; the sender decides which tab is visible.
            var import = sender == ImportTabButton;

            ImportTabButton.Selected = import;
            ExportTabButton.Selected = !import;
            ImportTab.Visibility = import ? Visibility.Visible : Visibility.Hidden;
            ExportTab.Visibility = import ? Visibility.Hidden : Visibility.Visible;
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var slot in ImportSlots.Where(slot => slot.Occupied))
            {
                slot.Selected = true;
                Selection.Add((byte)slot.Number);
                slot.Sync();
            }

            SyncButtons();
        }

        private void DeselectAll_Click(object sender, RoutedEventArgs e)
        {
            // Only occupied slots have their flags cleared, because Fill already cleared the flags
            // of empty ones. Selection is still emptied whole.
            foreach (var slot in ImportSlots.Where(slot => slot.Occupied))
            {
                slot.Selected = false;
                slot.Sync();
            }

            Selection.RemoveAll();
            SyncButtons();
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, no dialog opens.
            var numbers = Selection.AllItemsSorted;
            if (numbers.Count == 0)
            {
                return;
            }

            var dialog = new System.Windows.Forms.FolderBrowserDialog();

            dialog.Description = "Choose the folder to import the loops into.";

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            var folder = dialog.SelectedPath;
            // Sums the selected slots' aligned byte counts as long, then casts the total to uint.
            // Example: 6,000 and 12,000 give 18,000, so 9,000 accumulated bytes show 0.5.
            var total = (uint)numbers.Sum(number => (long)ImportSlots[number - 1].AlignedBytes);
            // Changed only inside posted callbacks on the UI thread and reported by the final
            // message.
            var imported = 0;

            BeginTransfer("Importing loops...", total);

            var started = WELVIRIO.Looper.ImportLoops(numbers,
                (accumulated, number) => Progress.Percent = (double)accumulated / total,
                (wave, number) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Each wave is saved as the slot's name plus ".wav" in the chosen folder. A
                    // null wave or a failed write is simply not counted.
                    if (wave != null && wave.WriteToFile(Path.Combine(folder, ImportSlots[number - 1].Name + ".wav")))
                    {
                        imported++;
                    }
                })),
                transferred => Dispatcher.BeginInvoke(new Action(() =>
                {
                    Progress.Hide();
                    MessageBox.Show(string.Format("{0} of {1} loops were imported into {2}.", imported, numbers.Count, folder), "Import", MessageBoxButton.OK);
                })));

            // Progress is already showing at this point, and LooperIsBusy hides it.
            if (!started)
            {
                LooperIsBusy();
            }
        }

        private void EraseButton_Click(object sender, RoutedEventArgs e)
        {
            var numbers = Selection.AllItemsSorted;
            if (numbers.Count == 0)
            {
                return;
            }

            var question = string.Format("Erase {0} loop(s) from the 1440? This cannot be undone.", numbers.Count);

            if (MessageBox.Show(question, "Erase", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // The erase callback only asks for a refresh. When the erased slots come back empty,
            // Fill removes them from Selection.
            if (!WELVIRIO.Looper.EraseLoops(numbers, erased => WELVIRIO.Refresh()))
            {
                LooperIsBusy();
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // Keyed by slot number. Each value points at a converted file that DeleteConverted
            // removes later.
            var loops = new Dictionary<byte, ExportInfo>();
            var failed = new List<string>();

            // A file that fails to convert is reported by its export name and skipped, and the
            // remaining files are still sent.
            foreach (var slot in ExportSlots.Where(slot => slot.Exporting != null && !slot.Exported))
            {
                var converted = Wave.ConvertAudioFile(slot.Exporting.LocalPath);
                if (converted == null)
                {
                    failed.Add(slot.NameOfExport);
                    continue;
                }

                // Passes whether the slot already holds a loop, plus the converted file's length,
                // which also feeds the progress total.
                loops.Add((byte)slot.Number, new ExportInfo(new Uri(converted), (byte)slot.Number, slot.Occupied, (uint)new FileInfo(converted).Length));
            }

            if (failed.Count > 0)
            {
                MessageBox.Show(string.Format("These files could not be converted and will not be sent:\n{0}", string.Join("\n", failed)), "Export", MessageBoxButton.OK);
            }

            // If every conversion failed, nothing is sent and Progress never opens.
            if (loops.Count == 0)
            {
                return;
            }

            var total = (uint)loops.Values.Sum(info => (long)info.Bytes);

            BeginTransfer("Exporting loops...", total);

            var started = WELVIRIO.Looper.ExportLoops(loops,
                (accumulated, number) => Progress.Percent = (double)accumulated / total,
                (exported, number) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    var slot = ExportSlots[number - 1];

                    // A positive count marks the slot as sent. That removes it from the next
                    // export run and from the Export button's condition.
                    slot.Exported = exported > 0;
                    slot.Field.Text = slot.Name;
                    slot.Sync();
                })),
                transferred => Dispatcher.BeginInvoke(new Action(() =>
                {
                    Progress.Hide();
                    // Converted files are deleted only once the whole transfer has ended, or right
                    // away when it fails to start.
                    DeleteConverted(loops);
                    SyncButtons();

                    WELVIRIO.Refresh();
                })));

            if (!started)
            {
                DeleteConverted(loops);
                LooperIsBusy();
            }
        }

        private void DeleteConverted(Dictionary<byte, ExportInfo> loops)
        {
            foreach (var info in loops.Values)
            {
                File.Delete(info.Source.LocalPath);
            }
        }

        /* Menu */

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            Menu.Visibility = Menu.IsVisible ? Visibility.Hidden : Visibility.Visible;
        }

        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            Menu.Visibility = Visibility.Hidden;
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Closes the menu on a click outside both the menu and its button. The preview event
            // runs before any child control handles the click.
            if (Menu.IsVisible && !Menu.IsMouseOver && !MenuButton.IsMouseOver)
            {
                Menu.Visibility = Visibility.Hidden;
            }
        }

        private void Window_PreviewKey(object sender, KeyEventArgs e)
        {
            if (Menu.IsVisible)
            {
                Menu.CheckForAndHandleEasterEgg();
            }
        }

        public void OpenAbout()
        {
            About.Show();
        }

        public void CheckForSoftwareUpdates()
        {
            SoftwareUpdater.Check();
        }

        public void OpenFirmwareUpdater()
        {
            // A known update opens the updater even while no looper is connected. Otherwise the
            // message depends on Connected.
            if (FirmwareUpdater.Update != null)
            {
                FirmwareUpdater.Show();
            }
            else if (!Connected)
            {
                MessageBox.Show("No 1440 is connected.", "Firmware Update", MessageBoxButton.OK);
            }
            else
            {
                MessageBox.Show("Your 1440's firmware is up to date.", "Firmware Update", MessageBoxButton.OK);
            }
        }

        private void InstallFirmwareUpdate()
        {
            FirmwareUpdater.Hide();

            InstallFirmware(FirmwareUpdater.Update, false);
        }

        public void InstallFirmware(Uri firmware, bool factory)
        {
            // Reads the whole image from a file path or a web URI. A null, unreadable or empty
            // image stops here, before Progress begins.
            var data = GALMEDORData.DataWithContentsOfURL(firmware);
            if (data == null || data.Length == 0)
            {
                MessageBox.Show("The firmware file could not be read.", "Firmware Update", MessageBoxButton.OK);
                return;
            }

            // Every path after this point must end Progress: either the completion callback or the
            // branch below where the flash did not start.
            FirmwareUpdater.Progress.Begin();

            var started = WELVIRIO.Looper.FlashFirmware(data, success => Dispatcher.BeginInvoke(new Action(() =>
            {
                FirmwareUpdater.Progress.End();
                MessageBox.Show(success ? "The firmware was installed." : "The firmware could not be installed.", "Firmware Update", MessageBoxButton.OK);
            })));

            if (!started)
            {
                FirmwareUpdater.Progress.End();
                LooperIsBusy();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Runs on every close; this handler never cancels the close.
            WELVIRIO.Looper.Shutdown();
        }
    }
}
