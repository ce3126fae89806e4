/*
 * Declares the shared vocabulary of the GALMEDOR namespace: enums for the device stage,
 * acknowledgement replies, and slot context and state, and delegate signatures for connection,
 * status and version events, slot interactions, and software and firmware installation. Members
 * given char initialisers take that character's code as their integer value.
 */
using GALMEDOR.Misc;
using GALMEDOR.Resources;

using Newtonsoft.Json;

using NetSparkleUpdater;

using System.Collections.Generic;

namespace GALMEDOR
{
    public enum GALMEDORStage
    {
        Disconnected = 0,
        Bootloader = 'b',
        Main1440 = 'p'
    }
    
    internal enum EHXACK
    {
        ACK = 'A',
        NAK = 'N'
    }

    public delegate void LooperIsConnected(WELVIRIO looper);
    public delegate void LooperHasBeenDisconnected();
    public delegate void LooperInternalStateChanged(Dictionary<string, object> status);
    public delegate void LooperVersionRefresh(string version);

    public enum SlotContext
    {
        Import, Export
    }

    public enum SlotState
    {
        Vacant, Occupied, Selected, Editing
    }

    public delegate void ButtonClickedForExportSlot(Slot slot);
    public delegate void NameEditingEndedForSlot(Slot slot);
    public delegate void NameEditingShouldBeginForSlot(Slot slot);
    public delegate void ReceivedDroppedFilesForExportSlot(Slot slot, List<string> files);
    public delegate void CheckboxStateChangedForImportSlot(Slot slot, bool focus);
    /// <summary>
    /// The only delegate here that returns something: given a slot number and a context, it yields
    /// the matching Slot.
    /// </summary>
    public delegate Slot DownstreamSlot(byte number, SlotContext context);
    public delegate void ExportAboutToBeRemoved(Slot slot);
    public delegate void ExportRemoved(Slot slot);
    
    public delegate void InstallSoftware(AppCastItem update);
    public delegate void CancelSoftwareUpdate();
    public delegate void InstallSoftwareUpdate();
    public delegate void InstallFirmware();


}
