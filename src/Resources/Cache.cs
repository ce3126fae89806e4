// The images that the buttons, tabs and slots draw, each loaded once from the PNG of the same name
// compiled in as a Resource. The art is not shipped here: each PNG is a blank placeholder.
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GALMEDOR.Resources
{
    /// <summary>
    /// Every field is set by Load in the type initializer, before any field is first read. A
    /// failure in any one Load therefore surfaces as a TypeInitializationException on that first
    /// use and on every later use of Cache.
    /// </summary>
    public static class Cache
    {
        /// <summary>
        /// Buttons have up to four states, Disabled, Enabled, Hover and Press, but not all buttons
        /// have all four. Cancel has no Disabled image and the select buttons have no Press image,
        /// so code that picks an image by state must keep to those listed.
        /// </summary>
        public static readonly ImageSource CancelButtonEnabled = Load("CancelButtonEnabled");
        public static readonly ImageSource CancelButtonHover = Load("CancelButtonHover");
        public static readonly ImageSource CancelButtonPress = Load("CancelButtonPress");
        public static readonly ImageSource DeselectAllButtonDisabled = Load("DeselectAllButtonDisabled");
        public static readonly ImageSource DeselectAllButtonEnabled = Load("DeselectAllButtonEnabled");
        public static readonly ImageSource DeselectAllButtonHover = Load("DeselectAllButtonHover");
        public static readonly ImageSource EraseButtonDisabled = Load("EraseButtonDisabled");
        public static readonly ImageSource EraseButtonEnabled = Load("EraseButtonEnabled");
        public static readonly ImageSource EraseButtonHover = Load("EraseButtonHover");
        public static readonly ImageSource EraseButtonPress = Load("EraseButtonPress");
        public static readonly ImageSource ExportButtonDisabled = Load("ExportButtonDisabled");
        public static readonly ImageSource ExportButtonEnabled = Load("ExportButtonEnabled");
        public static readonly ImageSource ExportButtonHover = Load("ExportButtonHover");
        public static readonly ImageSource ExportButtonPress = Load("ExportButtonPress");
        /// <summary>
        /// The export slot button combines two flags, empty or filled and loaded or not, into four
        /// images, and its field has three states, one of them Overwrite.
        /// </summary>
        public static readonly ImageSource ExportSlotButtonEmpty = Load("ExportSlotButtonEmpty");
        public static readonly ImageSource ExportSlotButtonEmptyLoaded = Load("ExportSlotButtonEmptyLoaded");
        public static readonly ImageSource ExportSlotButtonFilled = Load("ExportSlotButtonFilled");
        public static readonly ImageSource ExportSlotButtonFilledLoaded = Load("ExportSlotButtonFilledLoaded");
        public static readonly ImageSource ExportSlotFieldDisabled = Load("ExportSlotFieldDisabled");
        public static readonly ImageSource ExportSlotFieldEnabled = Load("ExportSlotFieldEnabled");
        public static readonly ImageSource ExportSlotFieldOverwrite = Load("ExportSlotFieldOverwrite");
        public static readonly ImageSource ExportSlotXButton = Load("ExportSlotXButton");
        public static readonly ImageSource ExportSlotXButtonHover = Load("ExportSlotXButtonHover");
        /// <summary>
        /// Each tab has only a Selected and a Deselected image.
        /// </summary>
        public static readonly ImageSource ExportTabButtonDeselected = Load("ExportTabButtonDeselected");
        public static readonly ImageSource ExportTabButtonSelected = Load("ExportTabButtonSelected");
        public static readonly ImageSource ImportButtonDisabled = Load("ImportButtonDisabled");
        public static readonly ImageSource ImportButtonEnabled = Load("ImportButtonEnabled");
        public static readonly ImageSource ImportButtonHover = Load("ImportButtonHover");
        public static readonly ImageSource ImportButtonPress = Load("ImportButtonPress");
        /// <summary>
        /// Import slots use other state sets than export slots: Disabled, Enabled and Selected for
        /// the button, and Disabled, Editable and Enabled for the field.
        /// </summary>
        public static readonly ImageSource ImportSlotButtonDisabled = Load("ImportSlotButtonDisabled");
        public static readonly ImageSource ImportSlotButtonEnabled = Load("ImportSlotButtonEnabled");
        public static readonly ImageSource ImportSlotButtonSelected = Load("ImportSlotButtonSelected");
        public static readonly ImageSource ImportSlotFieldDisabled = Load("ImportSlotFieldDisabled");
        public static readonly ImageSource ImportSlotFieldEditable = Load("ImportSlotFieldEditable");
        public static readonly ImageSource ImportSlotFieldEnabled = Load("ImportSlotFieldEnabled");
        public static readonly ImageSource ImportTabButtonDeselected = Load("ImportTabButtonDeselected");
        public static readonly ImageSource ImportTabButtonSelected = Load("ImportTabButtonSelected");
        /// <summary>
        /// MenuButton is the only image with a single state.
        /// </summary>
        public static readonly ImageSource MenuButton = Load("MenuButton");
        public static readonly ImageSource SelectAllButtonDisabled = Load("SelectAllButtonDisabled");
        public static readonly ImageSource SelectAllButtonEnabled = Load("SelectAllButtonEnabled");
        public static readonly ImageSource SelectAllButtonHover = Load("SelectAllButtonHover");

        /// <summary>
        /// Load is called only from the field initializers above, once per name, so each image is
        /// decoded once and then shared.
        /// </summary>
        private static ImageSource Load(string name)
        {
            // The pack URI points into the WELVIRIO assembly rather than the calling one, so
            // "MenuButton" resolves to component/Resources/MenuButton.png there.
            var image = new BitmapImage(new Uri(string.Format("pack://application:,,,/WELVIRIO;component/Resources/{0}.png", name)));

            // Freezing makes the bitmap read-only and lets the shared static image be used from
            // any thread. After this call it can no longer be changed.
            image.Freeze();

            return image;
        }
    }
}
