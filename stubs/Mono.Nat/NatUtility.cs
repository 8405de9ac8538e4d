// Stand-in for the Mono.Nat library (port mapping on a UPnP router), which no package registry serves.
// It does no network discovery: the routers it "finds" are the ones given to AddDevice.
using System;
using System.Collections.Generic;

namespace Mono.Nat
{
    public static class NatUtility
    {
        private static readonly List<INatDevice> _Devices = new List<INatDevice>();
        private static bool _Searching;

        /// <summary>
        /// Raised for each router while discovery runs.
        /// </summary>
        public static event EventHandler<DeviceEventArgs> DeviceFound;

        /// <summary>
        /// Puts a router on the network: found at once if discovery runs, else at the next start.
        /// </summary>
        public static void AddDevice(INatDevice device)
        {
            lock (_Devices)
            {
                _Devices.Add(device);
                if (!_Searching)
                {
                    return;
                }
            }
            _Found(device);
        }

        public static void StartDiscovery()
        {
            INatDevice[] devices;
            lock (_Devices)
            {
                _Searching = true;
                devices = _Devices.ToArray();
            }
            foreach (INatDevice device in devices)
            {
                _Found(device);
            }
        }

        public static void StopDiscovery()
        {
            lock (_Devices)
            {
                _Searching = false;
            }
        }

        private static void _Found(INatDevice device)
        {
            EventHandler<DeviceEventArgs> handler = DeviceFound;
            if (handler != null)
            {
                handler(null, new DeviceEventArgs(device));
            }
        }
    }
}
