/*
 * A WPF user control for one numbered slot that works in two modes chosen by Context: in Import it
 * is a selectable, renameable entry, and in Export it accepts dropped audio files and shows a
 * pending export. Visuals come from two paths: the State setter picks the field image and text
 * brush from an explicit SlotState, while Sync recomputes the same two from live values (focus and
 * editability, Selected, Exporting, Occupied), so whichever runs last wins. Clicks, drops and
 * export removal are only bookkept here and forwarded to Delegate. Context should be set before
 * Occupied, State or Exporting, since each of their setters branches on it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GALMEDOR.Misc;

namespace GALMEDOR
{
    /// <summary>
    /// Interaction logic for Slot.xaml
    /// </summary>
    public partial class Slot : UserControl
    {
        /// <summary>
        /// Text brushes: half-opacity white for inactive fields, opaque yellow for an export into
        /// an occupied slot, black while editing and white for selected or enabled fields.
        /// </summary>
        private System.Windows.Media.Brush SemiTransparentWhite = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));
        private System.Windows.Media.Brush Yellow = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xFF, 0xFF, 0x0));
        private System.Windows.Media.Brush Black = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
        private System.Windows.Media.Brush White = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);

        /// <summary>
        /// Must be set before the user interacts: SlotX_Click, Slot_Drop and Field_PreviewMouseUp
        /// call it directly, while SlotButton_Click skips the call when it is null.
        /// </summary>
        public SlotDelegate Delegate;

        private SlotContext _Context;
        private SlotState _State;

        public uint Samples;
        public uint Bytes;
        public uint AlignedBytes;

        /// <summary>
        /// Field's left margin and width as laid out in XAML, restored when Exporting is cleared.
        /// </summary>
        private double originalFieldFrameX;
        private double originalFieldFrameWidth;

        /// <summary>
        /// Field frame used while an export is set, placing the field 3 units right of X while
        /// keeping its right edge; computed once in the constructor.
        /// </summary>
        private double shiftedFieldFrameX;
        private double shiftedFieldFrameWidth;

        // For import, corresponds to the sample-set name on the device.
        // For export, corresponds to the file name on disk, minus extension. MUST NOT BE NULL.
        public String DefaultName;

        private bool _Occupied;
        /// <summary>
        /// In Import mode the setter enables the button and field only for an occupied slot, so
        /// vacant slots can't be selected or renamed; in both modes clearing it empties the field
        /// text. It neither calls Sync nor changes State.
        /// </summary>
        public bool Occupied
        {
            get { return _Occupied; }
            set
            {
                _Occupied = value;

                if (Context == SlotContext.Import)
                {
                    SlotButton.IsEnabled = _Occupied;

                    Field.IsEnabled = _Occupied;
                }

                if (_Occupied == false)
                {
                    Field.Text = "";
                }
            }
        }
        public SlotState State
        {
            get
            {
                return _State;
            }
            set
            {
                // Remembered so the text is selected only on entering Editing, not each time
                // Editing is assigned again.
                bool didChange = _State != value;

                _State = value;

                // Import maps each of the four states to an image and brush; Occupied and Vacant
                // look the same.
                if (Context == SlotContext.Import)
                {
                    if (_State == SlotState.Editing)
                    {
                        FieldBackground.Source = GALMEDOR.Resources.Cache.ImportSlotFieldEditable;
                        Field.Foreground = Black;

                        if (didChange)
                        {
                            Field.SelectAll();
                        }
                    }
                    else if (_State == SlotState.Selected)
                    {
                        FieldBackground.Source = GALMEDOR.Resources.Cache.ImportSlotFieldEnabled;
                        Field.Foreground = White;
                    }
                    else if (_State == SlotState.Occupied)
                    {
                        FieldBackground.Source = GALMEDOR.Resources.Cache.ImportSlotFieldDisabled;
                        Field.Foreground = SemiTransparentWhite;
                    }
                    else if (_State == SlotState.Vacant)
                    {
                        FieldBackground.Source = GALMEDOR.Resources.Cache.ImportSlotFieldDisabled;
                        Field.Foreground = SemiTransparentWhite;
                    }
                }
                else
                {
                    // Export ignores Selected and Editing: with no Exporting file the field is
                    // dimmed, otherwise Occupied gives the overwrite image with yellow text and
                    // any other state the enabled look.
                    if (Exporting == null)
                    {
                        FieldBackground.Source = GALMEDOR.Resources.Cache.ExportSlotFieldDisabled;
                        Field.Foreground = SemiTransparentWhite;
                    }
                    else
                    {
                        if (_State == SlotState.Occupied)
                        {
                            FieldBackground.Source = GALMEDOR.Resources.Cache.ExportSlotFieldOverwrite;
                            Field.Foreground = Yellow;
                        }
                        else
                        {
                            FieldBackground.Source = GALMEDOR.Resources.Cache.ExportSlotFieldEnabled;
                            Field.Foreground = White;
                        }
                    }
                }

                this.InvalidateVisual();
                FieldBackground.InvalidateVisual();
                Field.InvalidateVisual();
                X.InvalidateVisual();
            }
        }
        
        public Slot()
        {
            InitializeComponent();

            this.IsEnabledChanged += Slot_IsEnabledChanged;
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TextBox.IsReadOnlyProperty, typeof(System.Windows.Controls.TextBox)).AddValueChanged(Field, OnReadOnlyChanged);

            // Read once after InitializeComponent, so the XAML layout is captured before Exporting
            // can move the field.
            originalFieldFrameX = Field.Margin.Left;
            originalFieldFrameWidth = Field.Width;

            // Example: with Field at left 30 and width 200, and X at left 20 and width 16, the
            // shifted left is 39 and the shifted width 200 - (39 - 30) = 191, so the right edge
            // stays at 230.
            shiftedFieldFrameX = (X.Margin.Left + X.Width) + 3;
            shiftedFieldFrameWidth = originalFieldFrameWidth - (shiftedFieldFrameX - originalFieldFrameX);

            this.AllowDrop = true;

            // Transparent so the FieldBackground image behind the text box shows through.
            this.Field.Background = System.Windows.Media.Brushes.Transparent;
        }
        
        private void OnReadOnlyChanged(object sender, EventArgs e)
        {
            
        }
     
        /// <summary>
        /// Parsed from Tag on each read with Convert.ToUInt32: a null Tag gives 0, a numeric string
        /// such as "3" gives 3, and non-numeric text throws.
        /// </summary>
        public uint Number
        {
            get
            {
                return Convert.ToUInt32(this.Tag);
            }
        }

        /// <summary>
        /// Recomputes visuals from current values rather than from _State, so it follows focus and
        /// selection changes that never set State; called on load, after an edit ends and whenever
        /// Exporting changes.
        /// </summary>
        public void Sync()
        {
            if (Context == SlotContext.Import)
            {
                // Import: an editable, focused field gets the editable image and black text;
                // otherwise Selected picks white on the enabled image, else dim text on the
                // disabled image.
                FieldBackground.Source = Misc.GALMEDORTextBoxEditable.IsEditable(Field) && Field.IsKeyboardFocused
                    ? GALMEDOR.Resources.Cache.ImportSlotFieldEditable
                    : Selected
                        ? GALMEDOR.Resources.Cache.ImportSlotFieldEnabled
                        : GALMEDOR.Resources.Cache.ImportSlotFieldDisabled;

                Field.Foreground = Misc.GALMEDORTextBoxEditable.IsEditable(Field) && Field.IsKeyboardFocused
                    ? Black
                    : Selected
                        ? White
                        : SemiTransparentWhite;
            }
            else
            {
                // Export: same rule as the State setter, but reading Occupied instead of State.
                FieldBackground.Source = Exporting != null
                    ? Occupied
                        ? GALMEDOR.Resources.Cache.ExportSlotFieldOverwrite
                        : GALMEDOR.Resources.Cache.ExportSlotFieldEnabled
                    : GALMEDOR.Resources.Cache.ExportSlotFieldDisabled;

                Field.Foreground = Exporting != null
                    ? Occupied
                        ? Yellow
                        : White
                    : SemiTransparentWhite;
            }

            this.InvalidateVisual();
            this.SlotButton.InvalidateVisual();
            FieldBackground.InvalidateVisual();
            Field.InvalidateVisual();
            X.InvalidateVisual();
        }

        /// <summary>
        /// Copies the control's enabled flag to the button and field; this can re-enable those of a
        /// vacant import slot, though SlotButton_Click still ignores clicks while Occupied is
        /// false.
        /// </summary>
        private void Slot_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.SlotButton.IsEnabled = this.IsEnabled;
            Field.IsEnabled = this.IsEnabled;
        }

        /// <summary>
        /// Stored on SlotButton rather than here, so the button holds the one selection flag.
        /// </summary>
        public bool Selected
        {
            get
            {
                return this.SlotButton.Selected;
            }
            set
            {
                this.SlotButton.Selected = value;
            }
        }

        private Uri _Exporting;
        /// <summary>
        /// Setting it rewrites the field text from Name, shows or hides X, moves the field between
        /// its original and shifted frame and calls Sync; assigning null clears the export.
        /// </summary>
        public Uri Exporting
        {
            get
            {
                return _Exporting;
            }
            set
            {
                _Exporting = value;

                // _Exporting is assigned first so Name already reflects the new export; a null or
                // empty name becomes an empty field.
                String name = this.Name;
                if (name == null || name.Length == 0)
                {
                    name = "";
                }
                
                this.Field.Text = name;

                this.X.Visibility = Exporting != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

                Thickness margin = this.Field.Margin;
                if (Exporting != null)
                {
                    margin.Left = shiftedFieldFrameX;
                    this.Field.Margin = margin;
                    this.Field.Width = shiftedFieldFrameWidth;
                }
                else
                {
                    margin.Left = originalFieldFrameX;
                    this.Field.Margin = margin;
                    this.Field.Width = originalFieldFrameWidth;
                }

                this.Sync();
            }
        }

        /// <summary>
        /// Null when nothing is exported; otherwise the file URI's last path part without its
        /// extension, with percent escapes undone by Uri.UnescapeDataString so an escaped %20 comes
        /// back as a space.
        /// </summary>
        public String NameOfExport
        {
            get
            {
                Uri exporting = Exporting;
                if (exporting == null)
                {
                    return null;
                }
                return Uri.UnescapeDataString(exporting.LastPathComponent().StringByDeletingPathExtension());
            }
        }

        /// <summary>
        /// Import: a non-empty CustomImportName wins over DefaultName. Export: a pending export
        /// shows its file name, or "complete" once Exported is set; with no export, a vacant slot
        /// gives null and an occupied one DefaultName.
        /// </summary>
        public String Name
        {
            get
            {
                if (Context == SlotContext.Import)
                {
                    if (CustomImportName != null && CustomImportName.Length > 0)
                    {
                        return CustomImportName;
                    }

                    return DefaultName;
                }
                else
                {
                    if (Exporting != null)
                    {
                        if (Exported == false)
                        {
                            return NameOfExport;
                        }
                        else
                        {
                            return "complete";
                        }
                    }
                    else
                    {
                        if (Occupied == false)
                        {
                            return null;
                        }
                        else
                        {
                            return DefaultName;
                        }
                    }
                }
            }
        }

        public SlotContext Context
        {
            get
            {
                return _Context;
            }
            set
            {
                _Context = value;
            }
        }

        /// <summary>
        /// Null or a non-empty name typed by the user; Field_LostFocus stores null for an empty
        /// field.
        /// </summary>
        public String CustomImportName;

        /// <summary>
        /// While true and an export is set, Name returns "complete" instead of the file name.
        /// </summary>
        public bool Exported;

        /// <summary>
        /// Import: clicks on a vacant slot are ignored; otherwise selection toggles and the
        /// delegate is told, with false as the second argument. Export: the click is only
        /// forwarded.
        /// </summary>
        private void SlotButton_Click(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("click");

            if (Context == SlotContext.Import)
            {
                if (!Occupied)
                {
                    return;
                }

                Selected = !Selected;

                if (Delegate != null)
                {
                    Delegate.CheckboxStateChangedForImportSlot(this, false);
                }
            }
            else
            {
                if (Delegate != null)
                {
                    Delegate.ButtonClickedForExportSlot(this);
                }
            }
        }

        /// <summary>
        /// The delegate hears of the removal both before and after Exporting is cleared, so it can
        /// read the old export first and the reset slot afterwards.
        /// </summary>
        private void SlotX_Click(object sender, RoutedEventArgs e)
        {
            Delegate.ExportAboutToBeRemoved(this);

            Exporting = null;

            Delegate.ExportRemoved(this);

            this.SlotButton.InvalidateVisual();
        }

        private void Slot_Loaded(object sender, RoutedEventArgs e)
        {
            Sync();
        }

        private void Slot_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Use the forced drop file method
            Slot_DragOver(sender, e);
        }

        /// <summary>
        /// Only the first dropped path is checked: an Export slot accepts the drag as a copy when
        /// that path's lower-cased extension is in Misc.Wave.SupportedFormats; every other case,
        /// Import slots included, shows no effect. Handled is set either way so inner controls
        /// don't apply their own rules.
        /// </summary>
        private void Slot_DragOver(object sender, DragEventArgs e)
        {
            bool dataPresent = e.Data.GetDataPresent(DataFormats.FileDrop);

            if (Context == SlotContext.Export && dataPresent)
            {
                string[] droppedFiles = ((string[])e.Data.GetData(DataFormats.FileDrop));
                if (droppedFiles.Length < 1)
                {
                }
                else
                {
                    var path = droppedFiles[0];
                    if (path != null && (Misc.Wave.SupportedFormats.Contains(path.PathExtension().ToLower())))
                    {
                        e.Effects = DragDropEffects.Copy;
                        e.Handled = true;
                        return;
                    }
                }
            }

            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void Slot_Drop(object sender, DragEventArgs e)
        {
            // A drop arriving with Field as sender is ignored here.
            if (sender == this.Field)
            {
                return;
            }

            bool dataPresent = e.Data.GetDataPresent(DataFormats.FileDrop);

            if (Context == SlotContext.Export && dataPresent)
            {
                string[] droppedFiles = ((string[])e.Data.GetData(DataFormats.FileDrop));
                if (droppedFiles.Length < 1)
                {
                    return;
                }

                // Every dropped path goes to the delegate as a list; DragOver checked only the
                // first, so the rest arrive without an extension check.
                var supported = droppedFiles.OfType<string>().ToList();
                if (supported == null)
                {
                    return;
                }

                Delegate.ReceivedDroppedFilesForExportSlot(this, supported);
            }
        }

        /// <summary>
        /// A mouse-up on an import slot's field always selects it, never deselects, and tells the
        /// delegate with true as the second argument, unlike the button toggle.
        /// </summary>
        private void Field_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine("field up");
            if (Context != SlotContext.Import)
            {
                return;
            }

            Selected = true;
            Delegate.CheckboxStateChangedForImportSlot(this, true);
        }

        /// <summary>
        /// Commits an edit: non-empty text becomes CustomImportName; empty text clears it and shows
        /// DefaultName again, so Name falls back too. Example: clearing the text and tabbing away
        /// leaves CustomImportName null and the field showing DefaultName. Editing is then switched
        /// off and Sync redraws the unfocused look.
        /// </summary>
        private void Field_LostFocus(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("lost focus");

            CustomImportName = Field.Text != "" ? Field.Text : null;

            if (Field.Text == "")
            {
                Field.Text = this.DefaultName;
            }

            Misc.GALMEDORTextBoxEditable.SetEditable(Field, false);

            this.Sync();
        }

        /// <summary>
        /// Enter and Escape both move focus on, which raises LostFocus and so keeps the typed text;
        /// Escape does not restore the old name. Key.Enter and Key.Return share one value, so
        /// either test catches that key.
        /// </summary>
        private void Field_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            bool moveFocus = false;

            if (e == null)
            {
                return;
            }

            if (e.Key == Key.Enter)
            {
                moveFocus = true;
            }
            else if (e.Key == Key.Return)
            {
                moveFocus = true;
            }
            else if (e.Key == Key.Escape)
            {
                moveFocus = true;
            }

            if (moveFocus)
            {
                var request = new TraversalRequest(FocusNavigationDirection.Next);
                Field.MoveFocus(request);
            }
        }
    }
}
