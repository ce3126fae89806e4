/*
 * These are plain data holders for the looper's stage, metadata, loop slots and export entries,
 * plus a bundle of the four looper event callbacks. The equality overrides compare only selected
 * fields, and each matching hash code is built from those same fields.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Drawing;

namespace GALMEDOR
{
    /// <summary>
    /// Two states are equal when their stages match, and the stage's integer value is the hash
    /// code. A new state starts at Bootloader.
    /// </summary>
    class GALMEDORState
    {
        public GALMEDORStage Stage = GALMEDORStage.Bootloader;

        public override bool Equals(object other)
        {
            return other is GALMEDORState && ((GALMEDORState)other).Stage == Stage;
        }

        public override int GetHashCode()
        {
            return (int)Stage;
        }
    }

    public class Meta1440
    {
        public uint Remaining;
        public string Version;

        public static ushort Size { get { return 8; } }
        /// <summary>
        /// A fresh dictionary is built on every read, so changing it does not affect the fields.
        /// Its two keys are "remaining" and "version".
        /// </summary>
        public Dictionary<string, dynamic> Dictionary { get { return new Dictionary<string, dynamic> { { "remaining", Remaining }, { "version", Version } }; } }

        public override bool Equals(object other)
        {
            return other is Meta1440 && ((Meta1440)other).Remaining == Remaining && ((Meta1440)other).Version == Version;
        }

        public override int GetHashCode()
        {
            return (int)Remaining + Version.GetHashCode();
        }
    }

    public class Loop1440
    {
        public byte Address;
        public uint Samples;
        public byte Tempo;
        public byte Channel;
        public uint Bytes;
        public uint AlignedBytes;

        public static ushort Size { get { return 6; } }
        /// <summary>
        /// A loop is valid only when Samples, Tempo and Channel are all nonzero; Address is not
        /// checked. For example, a loop with Samples 0 is invalid whatever its tempo.
        /// </summary>
        public bool Valid { get { return Samples > 0 && Tempo > 0 && Channel > 0; } }

        /// <summary>
        /// Equality compares Address, Samples, Tempo and Channel and ignores Bytes and
        /// AlignedBytes. GetHashCode sums those same four fields.
        /// </summary>
        public override bool Equals(object other)
        {
            return other is Loop1440 && ((Loop1440)other).Address == Address && ((Loop1440)other).Samples == Samples &&
                ((Loop1440)other).Tempo == Tempo && ((Loop1440)other).Channel == Channel;
        }

        public override int GetHashCode()
        {
            return Address + (int)Samples + (int)Tempo + (int)Channel;
        }
    }

    public class ExportInfo
    {
        public Uri Source;
        public byte Destination;
        public bool Occupied;
        public uint Bytes;

        public ExportInfo(Uri source, byte destination, bool occupied, uint bytes)
        {
            Source = source;
            Destination = destination;
            Occupied = occupied;
            Bytes = bytes;
        }
    }

    /// <summary>
    /// Holds the four looper callbacks in the order the constructor receives them: connected,
    /// disconnected, internal state changed and version refresh.
    /// </summary>
    public class WELVIRIODelegate
    {
        public LooperIsConnected LooperIsConnected;
        public LooperHasBeenDisconnected LooperHasBeenDisconnected;
        public LooperInternalStateChanged LooperInternalStateChanged;
        public LooperVersionRefresh LooperVersionRefresh;

        public WELVIRIODelegate(LooperIsConnected connected, LooperHasBeenDisconnected disconnected, LooperInternalStateChanged changed, LooperVersionRefresh version)
        {
            LooperIsConnected = connected;
            LooperHasBeenDisconnected = disconnected;
            LooperInternalStateChanged = changed;
            LooperVersionRefresh = version;
        }
    }
}
