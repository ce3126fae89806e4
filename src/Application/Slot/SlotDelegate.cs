/*
 * Bundles the callbacks a slot uses to report events to its owner, so a slot raises them without
 * knowing who handles them. The set covers import checkbox changes, export button clicks, name
 * editing start and end, export removal before and after it happens, a downstream-slot callback
 * and files dropped on an export slot. The constructor only stores each callback in its matching
 * field.
 */
using System.Windows.Controls;



using Newtonsoft.Json ;

using GALMEDOR.Misc ;


namespace GALMEDOR
{
    public class SlotDelegate
    {
        public CheckboxStateChangedForImportSlot CheckboxStateChangedForImportSlot ;
        public ButtonClickedForExportSlot ButtonClickedForExportSlot ;

        public NameEditingShouldBeginForSlot NameEditingShouldBeginForSlot ;
        public NameEditingEndedForSlot NameEditingEndedForSlot ;
        
        public ExportAboutToBeRemoved ExportAboutToBeRemoved ;
        public ExportRemoved ExportRemoved ;
        public DownstreamSlot DownstreamSlot ;

        public ReceivedDroppedFilesForExportSlot ReceivedDroppedFilesForExportSlot ;

		/// <summary>
		/// The parameters come in a different order from the field declarations: the export button
		/// comes after both name-editing callbacks. Positional callers must follow this list, not
		/// the field order.
		/// </summary>
		public SlotDelegate(
            CheckboxStateChangedForImportSlot importCheckboxStateChanged,
            NameEditingShouldBeginForSlot nameEditingShouldBeginForSlot,
            NameEditingEndedForSlot nameEditingEndedForSlot,
            ButtonClickedForExportSlot exportButtonClicked,
            ExportAboutToBeRemoved exportAboutToBeRemoved,
            ExportRemoved exportRemoved,
            DownstreamSlot downstreamSlot,
            ReceivedDroppedFilesForExportSlot exportFilesDropped
        )
        {
            CheckboxStateChangedForImportSlot = importCheckboxStateChanged ;
            ButtonClickedForExportSlot = exportButtonClicked ;
            NameEditingShouldBeginForSlot = nameEditingShouldBeginForSlot ;
            NameEditingEndedForSlot = nameEditingEndedForSlot ;
            ExportAboutToBeRemoved = exportAboutToBeRemoved ;
            ExportRemoved = exportRemoved ;
            DownstreamSlot = downstreamSlot ;
            ReceivedDroppedFilesForExportSlot = exportFilesDropped ;
        }
    }
}
