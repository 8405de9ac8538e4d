// Stand-in for the Mono.Nat library (port mapping on a UPnP router), which no package registry serves.
using System;

namespace Mono.Nat
{
    public class DeviceEventArgs : EventArgs
    {
        public readonly INatDevice Device;

        public DeviceEventArgs(INatDevice device)
        {
            Device = device;
        }
    }
}
