// Stand-in for the WinUSBNet library (MadWizard.WinUSBNet), which no registry here serves: only the members that
// WELVIRIO.cs calls. Every device it hands out is a handle onto the one simulated 1440 looper in Looper1440.cs.
using System;
using System.Collections;
using System.Collections.Generic;

namespace MadWizard.WinUSBNet
{
    public class USBDevice : IDisposable
    {
        public USBInterfaceCollection Interfaces { get; private set; }

        public int ControlPipeTimeout { get; set; }

        private USBDevice()
        {
            Interfaces = new USBInterfaceCollection(new USBInterface());
        }

        // The simulated looper is plugged in for as long as the process lasts, whatever interface it is asked for.
        public static USBDevice GetSingleDevice(string guid)
        {
            return new USBDevice();
        }

        public void ControlIn(byte requestType, byte request, int value, int index, byte[] buffer, int length)
        {
            byte[] reply = Looper1440.Control(requestType, value, index);

            Array.Copy(reply, buffer, Math.Min(length, reply.Length));
        }

        public void Dispose()
        {
            // The simulated looper keeps nothing open for a handle: there is nothing to release.
        }
    }

    public class USBInterfaceCollection : IEnumerable<USBInterface>
    {
        private readonly List<USBInterface> Interfaces;

        internal USBInterfaceCollection(params USBInterface[] interfaces)
        {
            Interfaces = new List<USBInterface>(interfaces);
        }

        public USBInterface this[int index] { get { return Interfaces[index]; } }

        public IEnumerator<USBInterface> GetEnumerator()
        {
            return Interfaces.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class USBInterface
    {
        public USBPipe InPipe { get; private set; }
        public USBPipe OutPipe { get; private set; }

        internal USBInterface()
        {
            InPipe = new USBPipe();
            OutPipe = new USBPipe();
        }
    }

    public class USBPipePolicy
    {
        public int PipeTransferTimeout { get; set; }
        public bool AutoClearStall { get; set; }
    }

    public class USBPipe
    {
        public USBPipePolicy Policy { get; private set; }

        internal USBPipe()
        {
            Policy = new USBPipePolicy();
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            return Looper1440.Read(buffer, offset, length);
        }

        public void Write(byte[] buffer, int offset, int length)
        {
            Looper1440.Write(buffer, offset, length);
        }

        public void Abort()
        {
            // Transfers with the simulated looper complete within Read and Write: none is ever pending to abort.
        }
    }
}
