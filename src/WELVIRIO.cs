/*
 * Drives one WinUSB device found by a fixed interface GUID, using vendor control requests for
 * status and commands and bulk in/out pipes for loop audio and firmware. Initialize binds a
 * delegate and a WPF window to a USBNotifier for arrival and removal, captures the caller's
 * SynchronizationContext, and starts a timer that polls Deep status every few seconds and reports
 * changes on that context. The public import, export, erase and flash calls check Busy(), then
 * start a background task that sets Operation, takes the shared lock, walks the requested items
 * while polling the Cancel flag, and calls the completion callbacks. Every lock statement locks
 * the same interned string literal "WELVIRIO", so all of them form one process-wide monitor; it is
 * reentrant on one thread, which lets the nested helpers lock again. Flashing can span a
 * reconnection: from the main program the device is sent ERASEFIRMWARE and Flash is kept, and a
 * later arrival that reports the bootloader stage finishes the transfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.IO;
using System.Threading;
using MadWizard.WinUSBNet;
using GALMEDOR.Misc;

namespace GALMEDOR
{
    /// <summary>
    /// Singleton reached through Looper; instance state lives in the fields declared further down,
    /// and the static members hold the shared instance, the notifier, the captured UI context and
    /// the shutdown flag.
    /// </summary>
    public class WELVIRIO
    {
        /// <summary>
        /// Interface GUID used both to open the device with GetSingleDevice and to register the
        /// USBNotifier, so arrival events and the opened device refer to the same interface.
        /// </summary>
        private const string GUID = "{c157d42c-e8d1-475c-bb06-8e81a81c5939}";
        private const Boolean STEREOLOCK = true;

        /// <summary>
        /// Endpoint selectors for ResetPipe: EP1 picks the interface's in pipe and any other value
        /// its out pipe, so EP2 aborts the out pipe used by exports.
        /// </summary>
        private const Byte EP0 = 0;
        private const Byte EP1 = 1;
        private const Byte EP2 = 2;

        private const Byte CONTROL = 0;
        private const Byte READ = 1;
        private const Byte WRITE = 2;

        /// <summary>
        /// Loop byte counts are rounded up to a multiple of this value; 600 bytes becomes (600 +
        /// 63) / 64 * 64 = 640, the amount actually read during an import.
        /// </summary>
        private const Byte PAGESIZE = 64;

        /// <summary>
        /// Command codes passed as the first argument of every ControlRequest; the device replies
        /// with an ACK1440 record or a data block.
        /// </summary>
        private const Byte HELLO = 0xE9;
        private const Byte DELTA = 0xE8;
        private const Byte BASICDEVICESTATUS = 0xEA;
        private const Byte FIRSTLOOPGROUP = 0xEB;
        private const Byte SECONDLOOPGROUP = 0xEC;
        private const Byte IMPORTLOOP = 0xE1;
        private const Byte EXPORTLOOP = 0xE2;
        private const Byte EXPORTLOOPSIZE = 0xE3;
        private const Byte BOOTLOADERHEREWECOME = 0xE4;
        private const Byte BOOTLOADERLETSFLASH = 0xE7;
        /// <summary>
        /// ERASEFIRMWARE has the same value, 0xE4, as BOOTLOADERHEREWECOME, so both names send the
        /// identical code.
        /// </summary>
        private const Byte ERASEFIRMWARE = 0xE4;
        private const Byte FIRMWARETRANSFERCOMPLETE = 0xE5;
        private const Byte CANCEL = 0xEF;
        private const Byte ERASELOOP = 0xED;

        /// <summary>
        /// Poll period and lower bound, in seconds. The next delay is STATUSFREQUENCY minus the
        /// time the poll took, but never under the minimum: a 1.5 s poll gives 3.5 s, and a 6 s
        /// poll gives max(-1, 1) = 1 s.
        /// </summary>
        private const Byte MINIMUMSTATUSFREQUENCY = 1;
        private const Byte STATUSFREQUENCY = 5;
        /// <summary>
        /// Bulk chunk size in bytes for imports and exports; progress is reported once per chunk.
        /// </summary>
        private const Int32 TRANSFERWIDTH = 1024;

        /// <summary>
        /// Set by Shutdown; the next Timer call sees it and exits the process on the main thread
        /// instead of polling.
        /// </summary>
        private static Boolean _Shutdown;

        /// <summary>
        /// Reply to a short control request. The four-argument ControlRequest fills it from the
        /// start of an ACK1440.Size buffer: a four-character name, the ack code, the device stage
        /// and an autoincrement byte.
        /// </summary>
        private class ACK1440
        {
            public String Name;
            public EHXACK Ack;
            public GALMEDORStage Stage;
            public Byte Autoincrement;
            public Byte Unused;

            /// <summary>
            /// Byte length requested from the device for every ack reply.
            /// </summary>
            public static ushort Size { get { return 8; } }
        }

        /// <summary>
        /// Size 36 equals a 4-byte length plus a 32-byte SHA-256 hash, the same layout
        /// CompleteFirmwareUpdate writes into its trailer buffer.
        /// </summary>
        private struct FirmwareDigest1440
        {
            public UInt32 Length;
            public GALMEDORData Hash;

            public static ushort Size{ get { return 36; } }
        }

        /// <summary>
        /// Pending firmware image and its callback, held in the Flash field from FlashFirmware
        /// until CompleteFirmwareUpdate takes it.
        /// </summary>
        private class GALMEDORFlash
        {
            public FlashCompletion Completion;
            public GALMEDORData Firmware;

            private GALMEDORFlash()
            {
            }

            /// <summary>
            /// The only way to build an instance, since the constructor is private; returns null
            /// unless both the image and the callback are non-null.
            /// </summary>
            public static GALMEDORFlash Create(GALMEDORData firmware, FlashCompletion completion)        
            {
                if (firmware != null && completion != null)
                {
                    GALMEDORFlash flash;

                    if ((flash = new GALMEDORFlash()) != null)
                    {
                        flash.Firmware = firmware;
                        flash.Completion = completion;

                        return flash;
                    }
                }
                return null;
            }

            /// <summary>
            /// New holder built through Create with the same Firmware and Completion references, so
            /// it shares both objects; null if either is null.
            /// </summary>
            public GALMEDORFlash Copy
            {
                get
                {
                    GALMEDORFlash flash;

                    if ((flash = Create(Firmware, Completion)) != null)
                        return flash;
                    return null;
                }
            }
        }

        /// <summary>
        /// Kind of background work in progress; Busy reports true for any value other than Idle,
        /// which blocks new operations and timer polls.
        /// </summary>
        private enum GALMEDOROperation
        {
            Idle,
            Flashing,
            Importing,
            Exporting,
            Erasing,
        }

        /// <summary>
        /// Version is refreshed by every successful Status call. Status keeps the last Deep status
        /// the timer reported and is the baseline for StatusChanged.
        /// </summary>
        private class GALMEDORCache
        {
            public String Version;
            public Dictionary<String, Object> Status;
        }

        /// <summary>
        /// Shallow reads only the BASICDEVICESTATUS block; Deep also reads both groups of ten loop
        /// records.
        /// </summary>
        private enum GALMEDORStatusDepth
        {
            Shallow,
            Deep,
        }

        private static Boolean INBOOTLOADER(ACK1440 ack)
        {
            return (ack.Stage == GALMEDORStage.Bootloader);
        }

        private static Boolean INMAINPROGRAM(ACK1440 ack)
        {
            return (ack.Stage == GALMEDORStage.Main1440);
        }

        private static Boolean ISACK(ACK1440 ack)
        {
            return (ack.Ack == EHXACK.ACK);
        }

        /// <summary>
        /// Callers treat a NAK the same as a null ack, which means the control transfer failed or
        /// no device is open.
        /// </summary>
        private static Boolean ISNAK(ACK1440 ack)
        {
            return (ack.Ack == EHXACK.NAK);
        }

        /// <summary>
        /// Returns true when either dictionary is null, so the first poll with an empty cache
        /// always counts as a change. Otherwise it compares "meta" with Equals, then the loop
        /// counts, then each cached key against the latest entry; equal counts plus every cached
        /// key matching means the two loop sets are the same.
        /// </summary>
        private static Boolean StatusChanged(Dictionary<String,Object> cached,Dictionary<String,Object> latest)
        {
            if (cached != null && latest != null)
            {
                Meta1440 cmeta = (Meta1440)cached["meta"];
                Meta1440 lmeta = (Meta1440)latest["meta"];
                if (!cmeta.Equals(lmeta))
                    return true;
                Dictionary<Int32,Object> cloops = (Dictionary<Int32,Object>)cached["loops"];
                Dictionary<Int32,Object> lloops = (Dictionary<Int32,Object>)latest["loops"];
                if (cloops.Count != lloops.Count)
                    return true;
                foreach (KeyValuePair<Int32,Object> kvp in cloops)
                {
                    Loop1440 cloop = (Loop1440)kvp.Value;
                    // A key missing from the latest set reads as null. Cached keys {1,2} against
                    // latest {1,3} have equal counts, but key 2 gives a null lloop, so the method
                    // returns true.
                    Loop1440 lloop = lloops.ContainsKey(kvp.Key) ? (Loop1440)lloops[kvp.Key] : null;
                    if ((cloop == null && lloop != null) || (cloop != null && lloop == null) || (cloop != null && !cloop.Equals(lloop)))
                        return true;
                }
                return false;
            }
            return true;
        }

        public delegate void RemainingSamplesCompletion(UInt32 remaining);

        public delegate void GetLoopsCompletion(Dictionary<Int32,Object> loops);

        /// <summary>
        /// accumulated is the running byte total across every loop in one batch, not per loop;
        /// number is the one-based loop number the bytes belong to.
        /// </summary>
        public delegate void TransferProgress(UInt32 accumulated,Byte number);

        /// <summary>
        /// wave is null when that loop's import failed or was cancelled.
        /// </summary>
        public delegate void ImportPartialCompletion(GALMEDORData wave,Byte number);

        public delegate void ExportPartialCompletion(UInt32 exported,Byte number);

        /// <summary>
        /// Receives how many items in the batch succeeded, including on cancel, where only the
        /// items finished so far are counted.
        /// </summary>
        public delegate void TransferCompletion(Byte transferred);

        public delegate void EraseCompletion(Byte erased);

        public delegate void FlashCompletion(Boolean success);

        /// <summary>
        /// One-shot poll with no rescheduling; it bypasses the Busy check and reports any non-null
        /// status, even an unchanged one.
        /// </summary>
        public static void Refresh()
        {
            Timer(false);
        }

        /// <summary>
        /// Elapsed-style handler handed to GALMEDORTimer; each firing runs a poll that schedules
        /// the next one.
        /// </summary>
        private static void Timer(Object source,System.Timers.ElapsedEventArgs e)
        {
            Timer(true);
        }

        /// <summary>
        /// Polls on a pool task. With reschedule set, it always arranges exactly one next timer:
        /// inside the UI post when the status changed, or through the Send at the end otherwise.
        /// </summary>
        private static void Timer(Boolean reschedule)
        {
            // Shutdown path: the exit runs synchronously on the captured UI context, and no poll
            // or new timer follows.
            if (_Shutdown)
            {
                lock ("WELVIRIO")
                {
                    MainThreadContext.Send((state) =>
                    {
                        System.Environment.Exit(0);
                    }, null);
                }
                return;
            }

            // Start time in seconds, used to subtract the poll's own duration from the next delay.
            Double started = DateTime.Now.Ticks / (Double)TimeSpan.TicksPerSecond;

            Task.Factory.StartNew(() =>
            {
                Boolean changed = false;

                // Timer polls are skipped while the device is busy. Busy may itself send a DELTA
                // request, and with no open device the failed request makes it return true, so
                // polling pauses until a device is connected.
                if (!reschedule || !Shared.Busy())
                {
                    lock ("WELVIRIO")
                    {
                        WELVIRIO looper = Looper;

                        Dictionary<String,Object> status = looper.Status(GALMEDORStatusDepth.Deep);

                        // A rescheduling poll reports only a status that differs from the cached
                        // one; Refresh reports any successful read.
                        if (status != null && (!reschedule || StatusChanged(status, looper.Cache.Status)))
                        {
                            looper.Cache.Status = status;
                            changed = true;

                            // The delegate is notified on the UI context, and the next timer is
                            // scheduled after that call returns, so the delay is measured from the
                            // poll start but applied after notification.
                            MainThreadContext.Post((state) =>
                            {
                                looper.Delegate.LooperInternalStateChanged(status);

                                Double now = DateTime.Now.Ticks / (Double)TimeSpan.TicksPerSecond;
                                Double interval = Math.Max(STATUSFREQUENCY - (now - started), MINIMUMSTATUSFREQUENCY);

                                if (reschedule) GALMEDOR.Misc.GALMEDORTimer.Timer(interval, Timer, false);
                            }, null);
                        }
                    }
                }

                // No change, a busy device or a failed read all end here, so polling continues at
                // the same cadence.
                if (reschedule && !changed)
                {
                    MainThreadContext.Send((state) =>
                    {
                        Double now = DateTime.Now.Ticks / (Double)TimeSpan.TicksPerSecond;
                        Double interval = Math.Max(STATUSFREQUENCY - (now - started), MINIMUMSTATUSFREQUENCY);

                        GALMEDOR.Misc.GALMEDORTimer.Timer(interval, Timer, false);
                    }, null);
                }
            });
        }

        /// <summary>
        /// The device stage kept in State; it is Disconnected until a HELLO reply sets it.
        /// </summary>
        public GALMEDORStage Stage { get { lock ("WELVIRIO") { return State.Stage; } } set { lock ("WELVIRIO") { State.Stage = value; } } }

        /// <summary>
        /// Null after Decore until a later Status read refills it.
        /// </summary>
        public String Version { get { lock ("WELVIRIO") { return Cache.Version; } } }

        /// <summary>
        /// Remaining count from a Shallow status read. Returns 0 both when the device reports 0 and
        /// when the read fails, so callers cannot tell the two apart.
        /// </summary>
        public UInt32 Remaining()
        {
            lock ("WELVIRIO")
            {
                Dictionary<String,Object> status = Status(GALMEDORStatusDepth.Shallow);

                return (status != null) ? ((Meta1440)status["meta"]).Remaining : 0;
            }
        }

        /// <summary>
        /// Runs the read on a pool task and calls the completion there while holding the lock.
        /// Returns false only for a null completion.
        /// </summary>
        public Boolean Remaining(RemainingSamplesCompletion completion)
        {
            if (completion != null)
            {
                Task.Factory.StartNew(() =>
                {
                    lock ("WELVIRIO")
                    {
                        UInt32 remaining = Remaining();
                        completion(remaining);
                    }
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Completion runs on a pool task inside the lock and may receive null when the status read
        /// fails.
        /// </summary>
        public Boolean Loops(GetLoopsCompletion completion)
        {
            if (completion != null)
            {
                Task.Factory.StartNew(() =>
                {
                    lock ("WELVIRIO")
                    {
                        Dictionary<Int32,Object> lpdict = Loops();
                        completion(lpdict);
                    }
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deep status loops keyed by one-based loop number 1 to 20; only records whose Valid flag
        /// is set appear.
        /// </summary>
        private Dictionary<Int32,Object> Loops()
        {
            lock ("WELVIRIO")
            {
                Dictionary<String,Object> status = Status(GALMEDORStatusDepth.Deep);

                if (status != null)
                    return (Dictionary<Int32,Object>)status["loops"];
                return null;
            }
        }

        /// <summary>
        /// Convenience overload that discards the dirty flag.
        /// </summary>
        public Boolean Busy()
        {
            Boolean dirty = false;
            return Busy(ref dirty);
        }

        /// <summary>
        /// Busy when a background operation is running. In bootloader stage it returns false
        /// without contacting the device. Otherwise a DELTA request decides: a failed or NAKed
        /// reply means busy.
        /// </summary>
        public Boolean Busy(ref Boolean dirty)
        {
            switch (Operation)
            {
                case GALMEDOROperation.Flashing:
                case GALMEDOROperation.Importing:
                case GALMEDOROperation.Exporting:
                case GALMEDOROperation.Erasing:
                    return true;
                default:
                    break;
            }

            if (Stage == GALMEDORStage.Bootloader)
                return false;

            ACK1440 ack = ControlRequest(DELTA);

            if (ack == null || ISNAK(ack))
            {
                // dirty is true only when a reply arrived and its autoincrement byte differs from
                // the stored Autoincrement; with a null reply it stays false.
                dirty = (ack != null && ack.Autoincrement != Autoincrement);
                return true;
            }

            dirty = (ack.Autoincrement != Autoincrement);
            return false;
        }

        /// <summary>
        /// Bootloader stage is reported as a blank device.
        /// </summary>
        public Boolean FactoryBlank { get { return (Stage == GALMEDORStage.Bootloader); } }

        public Boolean Disconnected { get { return (Stage == GALMEDORStage.Disconnected); } }

        /// <summary>
        /// Holds only the stage in the shown code, accessed through the locked Stage property.
        /// </summary>
        GALMEDORState State = new GALMEDORState();

        GALMEDORCache Cache = new GALMEDORCache();

        /// <summary>
        /// The lazily created singleton returned by Looper; Timer and Refresh always go through it.
        /// </summary>
        private static WELVIRIO Shared;

        private static MadWizard.WinUSBNet.USBNotifier Notifier;
        /// <summary>
        /// Captured once in Initialize from the calling thread. Status, Timer and the transfer
        /// progress callbacks Post or Send through it, so Initialize must run on a thread whose
        /// SynchronizationContext.Current is set.
        /// </summary>
        private static SynchronizationContext MainThreadContext;

            /// <summary>
            /// Pending firmware. It is non-null while a flash waits for the bootloader, and Plugged
            /// checks it to resume the update.
            /// </summary>
            GALMEDORFlash Flash;

            /// <summary>
            /// Open device, or null when disconnected; every transfer helper reads it under the
            /// lock and fails when it is null.
            /// </summary>
            private USBDevice Device;

            private WELVIRIODelegate Delegate;

            /// <summary>
            /// Set by each background task before it takes the lock and reset to Idle on every exit
            /// path of the shown operations.
            /// </summary>
            private GALMEDOROperation Operation = GALMEDOROperation.Idle;

            /// <summary>
            /// Compared with the ack's autoincrement byte in Busy to produce the dirty flag.
            /// </summary>
            private Byte Autoincrement;

            private Byte Delta;

            private WELVIRIO() { }

            /// <summary>
            /// Returns the existing instance without locking; on first use it creates one under the
            /// lock, starting in the Disconnected stage.
            /// </summary>
            public static WELVIRIO Looper
            {
                get
                {
                    if (Shared != null)
                        return Shared;
                    lock ("WELVIRIO")
                    {
                        WELVIRIO looper;

                        if ((looper = new WELVIRIO()) != null)
                        {
                            looper.Stage = GALMEDORStage.Disconnected;

                            return (Shared = looper);
                        }
                        return null;
                    }
                }
            }

            /// <summary>
            /// Releases the device handle and forgets the cached version; does nothing when no
            /// device is open.
            /// </summary>
            private void Decore()
            {
                lock ("WELVIRIO")
                {
                    if (Device != null)
                    {
                        Device.Dispose();
                        Device = null;

                        Cache.Version = null;
                    }
                }
            }

            /// <summary>
            /// Arrival handler. Core reopens the device, and a HELLO reply sets the stage; a failed
            /// open, a failed HELLO or a stage other than bootloader or main program returns
            /// without notifying the delegate.
            /// </summary>
            private void Plugged(Object sender, USBEvent ignore)
            {
                lock ("WELVIRIO")
                {
                    if (!Core())
                    {
                        return;
                    }
                    ACK1440 ack = ControlRequest(HELLO);

                    if (ack == null)
                        return;
                    Stage = ack.Stage;
                    if (Stage != GALMEDORStage.Bootloader && Stage != GALMEDORStage.Main1440)
                        return;
                    if (Stage == GALMEDORStage.Bootloader)
                    {
                        // Resumes a flash left pending by BeginFirmwareUpdate. The task blocks on
                        // the shared lock until this handler returns and the delegate has been
                        // told of the connection.
                        Task.Factory.StartNew(() =>
                        {
                            GALMEDORFlash flash = Flash;

                            if (flash != null)
                            {
                                CompleteFirmwareUpdate();
                            }
                        });
                    }
                    Delegate.LooperIsConnected(this);
                }
            }

            /// <summary>
            /// Removal handler: closes the handle, marks the stage Disconnected and notifies the
            /// delegate, in that order, all under the lock.
            /// </summary>
            private void Unplugged(Object sender, USBEvent ignore)
            {
                lock ("WELVIRIO")
                {
                    Decore();
                    Stage = GALMEDORStage.Disconnected;

                    Delegate.LooperHasBeenDisconnected();
                }
            }

            /// <summary>
            /// Does nothing unless both arguments are non-null. It first connects to a device that
            /// is already present, then registers for arrival and removal on the window's handle
            /// and starts the status timer, so a device plugged in later is picked up by Plugged.
            /// </summary>
            public static void Initialize(WELVIRIODelegate xdelegate,Window listener)
            {
                if (xdelegate != null && listener != null)
                {
                    WELVIRIO looper = Looper;

                    if (looper != null)
                    {
                        if ((looper.Delegate = xdelegate) != null)
                        {
                            lock ("WELVIRIO")
                            {
                                // Core disposes the handle opened here and opens its own, so
                                // Device ends up as the one Core configured.
                                if ((looper.Device = USBDevice.GetSingleDevice(GUID)) != null && looper.Core())
                                {
                                    ACK1440 ack = looper.ControlRequest(HELLO);

                                    if (ack != null)
                                        looper.Stage = ack.Stage;
                                    if (looper.Stage == GALMEDORStage.Bootloader)
                                    {
                                        Task.Factory.StartNew(() =>
                                        {
                                            GALMEDORFlash flash = looper.Flash;
                                        });
                                    }
                                    // The delegate hears about an initial connection only for the
                                    // two known stages, the same rule Plugged applies.
                                    if (looper.Stage == GALMEDORStage.Bootloader || looper.Stage == GALMEDORStage.Main1440)
                                        looper.Delegate.LooperIsConnected(looper);
                                }

                                WindowInteropHelper windowHelper;

                                if ((windowHelper = new WindowInteropHelper(listener)) != null)
                                {
                                    // EnsureHandle creates the native window handle if the window
                                    // has not been shown yet, which USBNotifier needs for device
                                    // messages.
                                    IntPtr windowHandle = windowHelper.EnsureHandle();

                                    Notifier = new USBNotifier(windowHandle, GUID);

                                    if (Notifier != null)
                                    {
                                        Notifier.Arrival += new USBEventHandler(looper.Plugged);
                                        Notifier.Removal += new USBEventHandler(looper.Unplugged);

                                        Console.WriteLine("initialize main thread = {0}", !Thread.CurrentThread.IsBackground);

                                        // Captured only on the first Initialize, so later calls
                                        // keep the original context.
                                        if (MainThreadContext == null)
                                            MainThreadContext = SynchronizationContext.Current;

                                        // First poll fires after STATUSFREQUENCY seconds; each
                                        // poll then schedules the next through Timer.
                                        GALMEDOR.Misc.GALMEDORTimer.Timer(STATUSFREQUENCY, Timer, false);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Reopens the device and requires the first interface to expose both an in and an out
            /// pipe. It sets 1000 ms timeouts on the control and bulk pipes and enables automatic
            /// stall clearing. On false, Device may still hold an opened handle when only the
            /// interfaces or pipes are missing.
            /// </summary>
            private Boolean Core()
            {
                lock ("WELVIRIO")
                {
                    Decore();

                    if ((Device = USBDevice.GetSingleDevice(GUID)) != null)
                    {
                        USBInterfaceCollection uinterfaces;

                        if ((uinterfaces = Device.Interfaces) != null && uinterfaces.Count() >= 1)
                        {
                            USBPipe iPipe;

                            if ((iPipe = uinterfaces[0].InPipe) != null)
                            {
                                USBPipe oPipe;

                                if ((oPipe = uinterfaces[0].OutPipe) != null)
                                {
                                    Device.ControlPipeTimeout = 1000;
                                    iPipe.Policy.PipeTransferTimeout = 1000;
                                    iPipe.Policy.AutoClearStall = true;
                                    oPipe.Policy.PipeTransferTimeout = 1000;
                                    oPipe.Policy.AutoClearStall = true;
                                    return true;
                                }
                            }
                        }
                    }

                    return false;
                }
            }

            /// <summary>
            /// Builds a dictionary with "meta" (Meta1440) and "loops" (loop number to Loop1440). A
            /// HELLO probe must succeed first. Any failed request or reader makes the whole result
            /// null, so callers never get a partial loop set.
            /// </summary>
            private Dictionary<String,Object> Status(GALMEDORStatusDepth depth)
            {
                lock ("WELVIRIO")
                {
                    if (ControlRequest(HELLO) != null)
                    {
                        Meta1440 meta;

                        Dictionary<String,Object> status = new Dictionary<String,Object>();

                        if (status != null)
                        {
                            GALMEDORData data = ControlRequest(BASICDEVICESTATUS, 42, 1, 0, Meta1440.Size);

                            if (data != null)
                            {
                                BinaryReader reader = data.Reader;

                                if (reader != null)
                                {
                                    if ((meta = new Meta1440()) != null)
                                    {
                                        // The status block starts with a UInt32 remaining count
                                        // followed by four version characters.
                                        meta.Remaining = reader.ReadUInt32();
                                        meta.Version = new String(reader.ReadChars(4));
                                        Cache.Version = meta.Version;
                                        // Each successful read, Shallow ones included, posts the
                                        // version to the delegate on the UI context.
                                        MainThreadContext.Post((context) => {
                                            Delegate.LooperVersionRefresh(meta.Version);
                                        }, null);

                                        status.Add("meta", meta);

                                        Dictionary<Int32,Object> lpdict = new Dictionary<Int32,Object>();

                                        if (lpdict != null)
                                        {
                                            status.Add("loops", lpdict);

                                            if (depth == GALMEDORStatusDepth.Deep)
                                            {
                                                // Two requests of ten records each; offset 0 covers
                                                // device slots 0 to 9, and offset 10 covers slots 10
                                                // to 19.
                                                List<Dictionary<String,Byte>> groups = new List<Dictionary<String, Byte>> {
                                                    new Dictionary<String, Byte> {
                                                        { "code", FIRSTLOOPGROUP },
                                                        { "offset", 0 }
                                                    },
                                                    new Dictionary<String, Byte> {
                                                        { "code", SECONDLOOPGROUP },
                                                        { "offset", 10 }
                                                    } };

                                                foreach (Dictionary<String,Byte> group in groups)
                                                {
                                                    Byte code = group["code"];
                                                    Byte offset = group["offset"];

                                                    // Asks for ten records in one transfer and reads
                                                    // them in sequence from one reader.
                                                    data = ControlRequest(code, 42, 1, 0, unchecked((UInt16)(10 * Loop1440.Size)));

                                                    if (data != null)
                                                    {
                                                        reader = data.Reader;

                                                        if (reader != null)
                                                        {
                                                            for (Int32 k = 0; k < 10; k++)
                                                            {
                                                                Loop1440 loop;

                                                                if ((loop = new Loop1440()) != null)
                                                                {
                                                                    // Each sample is counted as channelBytes times
                                                                    // bytesPerSample bytes: 1000 samples give 1000 * 2 *
                                                                    // 3 = 6000 bytes, aligned to (6000 + 63) / 64 * 64 =
                                                                    // 6016.
                                                                    Byte channelBytes = 2;
                                                                    UInt32 bytesPerSample = 3;

                                                                    // Address is the zero-based device slot, while the
                                                                    // dictionary key is slot + 1, so slot 12 is loop
                                                                    // number 13.
                                                                    loop.Address = unchecked((Byte)(offset + k));
                                                                    loop.Samples = reader.ReadUInt32();
                                                                    loop.Tempo = reader.ReadByte();
                                                                    loop.Channel = reader.ReadByte();

                                                                    UInt32 loopBytes = loop.Samples * channelBytes * bytesPerSample;

                                                                    loop.AlignedBytes = ((loopBytes + (PAGESIZE - 1)) / PAGESIZE) * PAGESIZE;
                                                                    loop.Bytes = loopBytes;

                                                                    // Invalid records are skipped, so the dictionary may
                                                                    // have fewer than 20 entries and gaps in its
                                                                    // numbering.
                                                                    if (loop.Valid)
                                                                        lpdict.Add(offset + k + 1, loop);
                                                                }
                                                                else
                                                                    return null;
                                                            }
                                                        }
                                                        else
                                                            return null;
                                                    }
                                                    else
                                                        return null;
                                                }
                                            }
                                            return status;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    return null;
                }
            }

            /// <summary>
            /// Returns the loop as stereo wave data, or null for a number outside 1 to 20, a loop
            /// missing from a fresh Deep status, a NAK, a failed read or a cancel. It reads
            /// AlignedBytes from the in pipe, then trims to the unpadded size.
            /// </summary>
            private GALMEDORData ImportLoop(Byte number,TransferProgress progress)
            {
                if (number > 0 && number <= 20 && progress != null)
                {
                    lock ("WELVIRIO")
                    {
                        Dictionary<Int32,Object> lpdict = Loops();
                        Loop1440 loop;

                        if (lpdict != null && lpdict.ContainsKey(number) && (loop = (Loop1440)lpdict[number]) != null)
                        {
                            // Selects the loop on the device by its zero-based address and channel
                            // before the bulk reads start.
                            ACK1440 ack = ControlRequest(IMPORTLOOP, loop.Address, loop.Channel);

                            if (ack != null && !ISNAK(ack))
                            {
                                UInt32 lbytes = loop.AlignedBytes;

                                GALMEDORData buffer;

                                // Capacity leaves one transfer width of room beyond the aligned
                                // size.
                                if ((buffer = new GALMEDORData((Int32)(lbytes + TRANSFERWIDTH), GALMEDORData.DataAllocationStyle.Capacity)) != null)
                                {
                                    UInt32 offset = 0;
                                    // Read returns data only when the full requested count
                                    // arrived, so the length grows by exactly each request: 2560
                                    // aligned bytes are read as 1024, 1024 and 512.
                                    while (buffer.Length < lbytes)
                                    {
                                        // Cancel is checked before each chunk; the caller then
                                        // aborts the in pipe and sends CANCEL.
                                        if (Cancel)
                                            return null;
                                        GALMEDORData chunk;

                                        if ((chunk = Read(Math.Min(TRANSFERWIDTH, (lbytes - offset)))) != null)
                                        {
                                            buffer.Append(chunk);
                                            progress((UInt32)chunk.Length, number);
                                            offset += TRANSFERWIDTH;
                                        }
                                        else
                                        {
                                            return null;
                                        }
                                    }
                                    // Drops the page padding: 6016 bytes read become the 6000 real
                                    // bytes before wave conversion.
                                    buffer.Length = (Int32)loop.Bytes;

                                    GALMEDORData wave;

                                    if ((wave = GALMEDORDataWave.Wave(buffer, GALMEDORChannelConfig.Stereo)) != null)
                                    {
                                        return wave;
                                    }
                                }
                            }
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Starts an import batch and returns true, or returns false without starting when the
            /// device is busy, the list is empty or a callback is null; numbers itself must be
            /// non-null. partialCompletion and completion run on the worker thread inside the lock,
            /// and progress runs on the UI context.
            /// </summary>
            public Boolean ImportLoops(List<Byte> numbers,TransferProgress progress,ImportPartialCompletion partialCompletion,TransferCompletion completion)
            {
                if (!Busy() && numbers.Count > 0 && progress != null && partialCompletion != null && completion != null)
                {
                    // Cleared before the task starts, so a CancelTransfer from an earlier batch
                    // does not stop this one.
                    Cancel = false;

                    Task.Factory.StartNew(() =>
                    {
                        Operation = GALMEDOROperation.Importing;

                        lock ("WELVIRIO")
                        {
                            UInt32 accumulated = 0;

                            Byte transferred = 0;

                            foreach (Byte nb in numbers)
                            {
                                // Cancel path, repeated after each loop: abort the in pipe so no
                                // stale bulk data stays queued, tell the device to cancel, go
                                // Idle, then report the count finished so far.
                                if (Cancel)
                                {
                                    ResetPipe(EP1);
                                    ControlRequest(CANCEL);

                                    Operation = GALMEDOROperation.Idle;
                                    completion(transferred);
                                    return;
                                }

                                GALMEDORData wave = ImportLoop(nb, (UInt32 bytes, Byte ignore) =>
                                {
                                    if (Cancel)
                                        return;
                                    // accumulated is changed only inside these posts, so all
                                    // increments run on the UI thread and the running total keeps
                                    // growing across loops in the batch.
                                    MainThreadContext.Post((state) =>
                                    {
                                        accumulated += bytes;
                                        progress(accumulated, nb);
                                    }, null);
                                });
                                partialCompletion(wave, nb);
                                // Counts only loops that produced a wave; failed numbers still get
                                // a partialCompletion call with null.
                                transferred += (Byte)((wave != null)?(1):(0));
                                if (Cancel)
                                {
                                    ResetPipe(EP1);
                                    ControlRequest(CANCEL);

                                    Operation = GALMEDOROperation.Idle;
                                    completion(transferred);
                                    return;
                                }
                            }
                            Operation = GALMEDOROperation.Idle;
                            completion(transferred);
                        }
                    });
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Written by CancelTransfer from any thread and polled between chunks and between
            /// items; each batch start clears it.
            /// </summary>
            private Boolean Cancel;

            public void CancelTransfer()
            {
                Cancel = true;
            }

            /// <summary>
            /// Loads the file at info.Source, converts it to LPCM and streams it to slot
            /// Destination - 1 in chunks of up to TRANSFERWIDTH bytes. Returns the bytes written,
            /// or 0 on an empty conversion, a NAK, a failed write, a cancel or any exception.
            /// </summary>
            private UInt32 ExportLoop(ExportInfo info,TransferProgress progress)
            {
                if (info != null && progress != null)
                {
                    lock ("WELVIRIO")
                    {
                        try
                        {
                            GALMEDORData source;

                            if ((source = GALMEDORData.DataWithContentsOfURL(info.Source)) != null)
                            {
                                GALMEDORData wave;

                                if ((wave = GALMEDORDataWave.Lpcm(source)) != null)
                                {
                                    UInt32 length = (UInt32)(wave.Length);

                                    if (length > 0)
                                    {
                                        // Second argument flags whether the destination slot is
                                        // already occupied (1) or free (0).
                                        ACK1440 ack1 = ControlRequest(EXPORTLOOP, unchecked((UInt16)(info.Destination - 1)), unchecked((UInt16)(info.Occupied ? 1 : 0)));

                                        if (ack1 != null && !ISNAK(ack1))
                                        {
                                            // The 32-bit length is sent as two 16-bit fields, low
                                            // in value and high in index: 70000 = 0x00011170 gives
                                            // low 0x1170 and high 0x0001.
                                            UInt16 lengthHigh = unchecked((UInt16)((length & 0xFFFF0000) >> 16));
                                            UInt16 lengthLow = unchecked((UInt16)(length & 0x0000FFFF));

                                            ACK1440 ack2 = ControlRequest(EXPORTLOOPSIZE, lengthLow, lengthHigh);

                                            if (ack2 != null && !ISNAK(ack2))
                                            {
                                                UInt32 lOffset = 0;

                                                UInt32 offset = 0;
                                                while (lOffset < length)
                                                {
                                                    if (Cancel)
                                                    {
                                                        return 0;
                                                    }
                                                    // The last chunk takes what is left: 2500 bytes go
                                                    // out as 1024, 1024 and 452.
                                                    GALMEDORData chunk = wave.SubdataWithRange(GALMEDORRange.Range(offset, Math.Min(TRANSFERWIDTH, (length - offset))));

                                                    if (chunk != null)
                                                    {
                                                        if (Write(chunk))
                                                        {
                                                            // The number passed here is the zero-based slot;
                                                            // ExportLoops' callback ignores it and reports its
                                                            // own dictionary key instead.
                                                            progress((UInt32)chunk.Length, (Byte)(info.Destination - 1));
                                                            lOffset += (UInt32)chunk.Length;
                                                            offset += TRANSFERWIDTH;
                                                        }
                                                        else
                                                        {
                                                            return 0;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        return 0;
                                                    }
                                                }
                                                return lOffset;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return 0;
            }

            /// <summary>
            /// Export counterpart of ImportLoops with the same preconditions and callback threads.
            /// Items run in the dictionary's enumeration order, and the keys are the numbers
            /// reported to partialCompletion and progress.
            /// </summary>
            public Boolean ExportLoops(Dictionary<Byte,ExportInfo> loops,TransferProgress progress,ExportPartialCompletion partialCompletion,TransferCompletion completion)
            {
                if (!Busy() && loops.Count > 0 && progress != null && partialCompletion != null && completion != null)
                {
                    Cancel = false;

                    Task.Factory.StartNew(() =>
                    {
                        Operation = GALMEDOROperation.Exporting;

                        lock ("WELVIRIO")
                        {
                            UInt32 accumulated = 0;

                            Byte transferred = 0;

                            foreach (KeyValuePair<Byte,ExportInfo> kvp in loops)
                            {
                                Byte number = kvp.Key;
                                ExportInfo info = kvp.Value;

                                if (Cancel)
                                {
                                    // Aborts the out pipe, the one used by exports, before sending
                                    // CANCEL.
                                    ResetPipe(EP2);
                                    ControlRequest(CANCEL);

                                    Operation = GALMEDOROperation.Idle;
                                    completion(transferred);
                                    return;
                                }

                                UInt32 exported = ExportLoop(info, (UInt32 bytes, Byte ignore) =>
                                {
                                    if (Cancel)
                                        return;
                                    MainThreadContext.Post((state) =>
                                    {
                                        accumulated += bytes;
                                        progress(accumulated, number);
                                    }, null);
                                });
                                partialCompletion(exported, number);
                                // Counts a loop as exported when at least one byte was written.
                                transferred += (Byte)((exported > 0)?(1):(0));
                                if (Cancel)
                                {
                                    ResetPipe(EP2);
                                    ControlRequest(CANCEL);

                                    Operation = GALMEDOROperation.Idle;
                                    completion(transferred);
                                    return;
                                }
                            }
                            Operation = GALMEDOROperation.Idle;
                            completion(transferred);
                        }
                    });
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Erases one loop, numbered 1 to 20, by sending its zero-based slot; an accepted
            /// request is followed by a 25 ms pause inside the lock before returning true.
            /// </summary>
            private Boolean EraseLoop(Byte number)
            {
                if (number >= 1 && number <= 20)
                {
                    lock ("WELVIRIO")
                    {
                        ACK1440 ack = ControlRequest(ERASELOOP, unchecked((ushort)(number - 1)), 0);

                        if (ack != null && !(ISNAK(ack)))
                        {
                            System.Threading.Thread.Sleep(25);

                            return true;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Same batch pattern as the transfers, but with no progress callback; a cancel sends
            /// CANCEL without aborting a pipe because erasing moves no bulk data.
            /// </summary>
            public Boolean EraseLoops(List<Byte> numbers,EraseCompletion completion)
            {
                if (!Busy() && numbers.Count > 0 && completion != null)
                {
                    Cancel = false;

                    Task.Factory.StartNew(() =>
                    {
                        Operation = GALMEDOROperation.Erasing;

                        lock ("WELVIRIO")
                        {
                            Byte erased = 0;

                            foreach (Byte nb in numbers)
                            {
                                if (Cancel)
                                {
                                    ControlRequest(CANCEL);

                                    Operation = GALMEDOROperation.Idle;
                                    completion(erased);
                                    return;
                                }

                                Boolean success = EraseLoop(nb);
                                erased += (Byte)((success)?(1):(0));
                                if (Cancel)
                                {
                                    ControlRequest(CANCEL);

                                    Operation = GALMEDOROperation.Idle;
                                    completion(erased);
                                    return;
                                }
                            }

                            Operation = GALMEDOROperation.Idle;
                            completion(erased);
                        }
                    });
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Returns true once the background flash is started; success or failure is reported
            /// only through completion, which may fire much later if the device must first
            /// reconnect in bootloader stage.
            /// </summary>
            public Boolean FlashFirmware(GALMEDORData firmware,FlashCompletion completion)
            {
                if (!Busy() && firmware != null && completion != null)
                {
                    GALMEDORFlash flash;

                    if ((flash = GALMEDORFlash.Create(firmware, completion)) != null)
                    {
                        Task.Factory.StartNew(() =>
                        {
                            Operation = GALMEDOROperation.Flashing;

                            lock ("WELVIRIO")
                            {
                                // Stored before BeginFirmwareUpdate, which reads it back from the
                                // field.
                                Flash = flash;

                                BeginFirmwareUpdate();
                            }
                        });
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// In bootloader stage it sends BOOTLOADERLETSFLASH and finishes the transfer at once.
            /// In the main program it sends ERASEFIRMWARE and returns with Flash still set and
            /// Operation still Flashing, leaving CompleteFirmwareUpdate to the next arrival that
            /// reports the bootloader. Each failure clears Flash, goes Idle and reports false.
            /// </summary>
            private Boolean BeginFirmwareUpdate()
            {
                lock ("WELVIRIO")
                {
                    GALMEDORFlash flash = Flash;

                    if (flash == null)
                    {
                        Operation = GALMEDOROperation.Idle;
                        return false;
                    }

                    if (Stage == GALMEDORStage.Bootloader)
                    {
                        ACK1440 ack = ControlRequest(BOOTLOADERLETSFLASH);

                        if (ack == null || ISNAK(ack))
                        {
                            Flash = null;
                            Operation = GALMEDOROperation.Idle;
                            flash.Completion(false);

                            return false;
                        }
                        CompleteFirmwareUpdate();
                    }
                    else
                    {
                        ACK1440 ack = ControlRequest(ERASEFIRMWARE);

                        if (ack == null || ISNAK(ack))
                        {
                            Flash = null;
                            Operation = GALMEDOROperation.Idle;
                            flash.Completion(false);

                            return false;
                        }
                    }

                    return true;
                }
            }

            /// <summary>
            /// Transfers the firmware: ERASEFIRMWARE, an 8 s wait, the whole image in one bulk
            /// write, a 1 s wait, FIRMWARETRANSFERCOMPLETE, then a trailer of the UInt32 length and
            /// its SHA-256 digest. Every failure clears Flash, goes Idle and reports false;
            /// completion runs on the calling worker thread with the lock held.
            /// </summary>
            private Boolean CompleteFirmwareUpdate()
            {
                lock ("WELVIRIO")
                {
                    GALMEDORFlash flash = Flash.Copy;

                    if (flash == null)
                    {
                        Flash = null;
                        Operation = GALMEDOROperation.Idle;
                        return false;
                    }

                    // Cleared before any device traffic, so a reconnection during the transfer
                    // does not start a second copy.
                    Flash = null;

                    UInt32 size = (UInt32)flash.Firmware.Length;

                    if (size == 0)
                    {
                        Flash = null;
                        Operation = GALMEDOROperation.Idle;
                        flash.Completion(false);
                        return false;
                    }

                    GALMEDORData digest;

                    if ((digest = GALMEDORDataChecksum.SHA256(flash.Firmware)) == null)
                    {
                        Flash = null;
                        Operation = GALMEDOROperation.Idle;
                        flash.Completion(false);
                        return false;
                    }
                    GALMEDORData @base;

                    // Trailer sized to hold the 4-byte length followed by the digest bytes.
                    if ((@base = new GALMEDORData(digest.Length + 4, GALMEDORData.DataAllocationStyle.Length)) == null)
                    {
                        Flash = null;
                        Operation = GALMEDOROperation.Idle;
                        flash.Completion(false);
                        return false;
                    }
                    BinaryWriter writer;

                    if ((writer = @base.Writer) == null)
                    {
                        Flash = null;
                        Operation = GALMEDOROperation.Idle;
                        flash.Completion(false);
                        return false;
                    }
                    // BinaryWriter writes little-endian, so an image of 40000 bytes (0x9C40)
                    // starts the trailer with 40 9C 00 00.
                    writer.Write(size);
                    writer.Write(digest.Bytes, 0, digest.Length);
                    writer.Close();

                    ACK1440 ack = ControlRequest(ERASEFIRMWARE);

                    if (ack == null || ISNAK(ack))
                    {
                        Flash = null;
                        Operation = GALMEDOROperation.Idle;
                        flash.Completion(false);
                        return false;
                    }

                    // Blocks for 8 s while holding the shared lock, so polls and other calls wait
                    // until the transfer ends.
                    System.Threading.Thread.Sleep(8000);

                    if (ISNAK(ack) || (Write(flash.Firmware) == false))
                    {
                        Flash = null;
                        Operation = GALMEDOROperation.Idle;
                        flash.Completion(false);
                        return false;
                    }

                    System.Threading.Thread.Sleep(1000);
                    ack = ControlRequest(FIRMWARETRANSFERCOMPLETE);

                    if (ack == null || ISNAK(ack))
                    {
                        Flash = null;
                        Operation = GALMEDOROperation.Idle;
                        flash.Completion(false);
                        return false;
                    }

                    // The trailer goes out only after the device accepted
                    // FIRMWARETRANSFERCOMPLETE.
                    if (Write(@base) == false)
                    {
                        Flash = null;
                        Operation = GALMEDOROperation.Idle;
                        flash.Completion(false);
                        return false;
                    }

                    Operation = GALMEDOROperation.Idle;
                    flash.Completion(true);
                    return true;
                }
            }

            /// <summary>
            /// Aborts pending transfers on the in pipe for EP1 and on the out pipe otherwise; a
            /// missing device or pipe does nothing, and exceptions are swallowed.
            /// </summary>
            private void ResetPipe(Byte index)
            {
                lock ("WELVIRIO")
                {
                    try
                    {
                        USBDevice device;
                        if ((device = Device) != null)
                        {
                            USBInterfaceCollection uinterfaces;

                            if ((uinterfaces = device.Interfaces) != null && uinterfaces.Count() >= 1)
                            {
                                USBPipe pipe;

                                if ((pipe = (index == EP1) ? uinterfaces[0].InPipe : uinterfaces[0].OutPipe) != null)
                                {
                                    pipe.Abort();
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            /// <summary>
            /// Reads length bytes with ControlIn, passing type and request as its first two
            /// arguments. Returns null when no device is open or the transfer throws, otherwise the
            /// full-length buffer.
            /// </summary>
            private GALMEDORData ControlRequest(Byte type,Byte request,UInt16 value,UInt16 index,UInt16 length)
            {
                lock ("WELVIRIO")
                {
                    Boolean ok = true;

                    GALMEDORData buffer;

                    if ((buffer = new GALMEDORData(length, GALMEDORData.DataAllocationStyle.Length)) != null)
                    {
                        try
                        {
                            USBDevice device;
                            if ((device = Device) != null)
                                device.ControlIn(type, request, value, index, buffer.Bytes, length);
                            else
                                return null;
                        }
                        catch (Exception)
                        {
                            ok = false;
                        }

                        return (ok)?(buffer):(null);
                    }
                    return null;
                }
            }

            /// <summary>
            /// Short command form: request 42, value 1, index 0.
            /// </summary>
            private ACK1440 ControlRequest(Byte type)
            {
                return ControlRequest(type,42,0x0001,0x0000);
            }

            /// <summary>
            /// Command with caller-chosen value and index; the request byte is always 42.
            /// </summary>
            private ACK1440 ControlRequest(Byte type,UInt16 value,UInt16 index)
            {
                lock ("WELVIRIO")
                {
                    ACK1440 ack;

                    if ((ack = ControlRequest(type,42,value,index)) != null)
                        return ack;
                    return null;
                }
            }

            /// <summary>
            /// Reads ACK1440.Size bytes and parses them in order: name, ack code, stage and
            /// autoincrement. Null means the transfer failed or no device is open.
            /// </summary>
            private ACK1440 ControlRequest(Byte type,Byte request,UInt16 value,UInt16 index)
            {
                lock ("WELVIRIO")
                {
                    GALMEDORData data;

                    if ((data = ControlRequest(type,request,value,index,ACK1440.Size)) != null)
                    {
                        BinaryReader reader;

                        if ((reader = data.Reader) != null)
                        {
                            ACK1440 ack;

                            if ((ack = new ACK1440()) != null)
                            {
                                ack.Name = new String(reader.ReadChars(4));
                                ack.Ack = (EHXACK) reader.ReadChar();
                                ack.Stage = (GALMEDORStage) reader.ReadChar();
                                ack.Autoincrement = reader.ReadByte();

                                return ack;
                            }
                        }
                    }
                    return null;
                }
            }

            /// <summary>
            /// Reads exactly size bytes from the in pipe. A zero size, a missing device or pipe, a
            /// short read or an exception gives null; exceptions are also written to the console.
            /// </summary>
            private GALMEDORData Read(UInt32 size)
            {
                if (size > 0)
                {
                    lock ("WELVIRIO")
                    {
                        GALMEDORData data;

                        if ((data = new GALMEDORData((Int32)size, GALMEDORData.DataAllocationStyle.Length)) != null)
                        {
                            Boolean ok = true;

                            try
                            {
                                USBDevice device;
                                if ((device = Device) != null)
                                {
                                    USBInterfaceCollection uinterfaces;

                                    if ((uinterfaces = device.Interfaces) != null && uinterfaces.Count() >= 1)
                                    {
                                        USBPipe pipe;

                                        if ((pipe = uinterfaces[0].InPipe) != null)
                                        {
                                            if (pipe.Read(data.Bytes, 0, (Int32)size) != size)
                                                return null;
                                        }
                                        else
                                            return null;
                                    }
                                    else
                                        return null;
                                }
                                else
                                    return null;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("EXCEPTION :: {0}",ex.Message);
                                ok = false;
                            }

                            return (ok)?(data):(null);
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Sends the whole buffer in one call to the out pipe; a zero-length buffer, no device
            /// or pipe, or an exception gives false. data must be non-null because its length is
            /// read first.
            /// </summary>
            private Boolean Write(GALMEDORData data)
            {
                if (data.Length > 0)
                {
                    lock ("WELVIRIO")
                    {
                        USBDevice device;
                        if ((device = Device) != null)
                        {
                            USBInterfaceCollection uinterfaces;

                            if ((uinterfaces = device.Interfaces) != null && uinterfaces.Count() >= 1)
                            {
                                USBPipe pipe;

                                if ((pipe = uinterfaces[0].OutPipe) != null)
                                {
                                    try
                                    {
                                        pipe.Write(data.Bytes, 0, data.Length);
                                        return true;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
                return false;
            }

        /// <summary>
        /// Only raises the flag; the process exits at the next Timer call, when the status timer
        /// fires or Refresh runs.
        /// </summary>
        public void Shutdown()
        {
            _Shutdown = true;
        }
    }
}
