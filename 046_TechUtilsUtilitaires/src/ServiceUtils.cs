/*
 * Finds the replication service through WMI by its executable path, then stops or starts it with a
 * service controller, waiting up to two minutes each time for the target state.
 */
using System;
using System.Management;
using System.ServiceProcess;

namespace TechUtils.Utilitaires
{
    /// <summary>
    /// Le service Windows de réplication (le programme PolarisRepService.exe) : le trouver, l'arrêter, le relancer.
    /// </summary>
    public static class ServiceUtils
    {
        /// <summary>
        /// WaitForStatus throws a timeout exception once this delay passes, so a service stuck in a
        /// pending state makes the call fail.
        /// </summary>
        private static readonly TimeSpan _Delai = TimeSpan.FromMinutes(2);

        /// <summary>Nom du service installé pour le programme du service de réplication</summary>
        public static string GetRepService()
        {
            // The match is on the lowercased image path, and the first service whose path contains
            // the program name wins; its service name is returned, not its display name.
            using (ManagementObjectSearcher Recherche = new ManagementObjectSearcher("SELECT name, pathname FROM Win32_Service"))
                foreach (ManagementObject Service in Recherche.Get())
                    if (Service["pathname"] != null && Service["pathname"].ToString().ToLower().Contains("polarisrepservice.exe"))
                        return Service["name"].ToString();
            throw new InvalidOperationException(LoadResources.LoadPack.Translate("Le service de réplication n'est pas installé sur ce poste"));
        }

        public static void StopService(string ServiceName)
        {
            using (ServiceController Sc = new ServiceController(ServiceName))
            {
                // Stop is requested only when the service is neither stopped nor stopping; a
                // service that is already stopping is just waited for.
                if (Sc.Status != ServiceControllerStatus.Stopped && Sc.Status != ServiceControllerStatus.StopPending) Sc.Stop();
                Sc.WaitForStatus(ServiceControllerStatus.Stopped, _Delai);
            }
        }

        public static void StartService(string ServiceName)
        {
            using (ServiceController Sc = new ServiceController(ServiceName))
            {
                // A service that is still stopping cannot be started, so the stop is awaited
                // first.
                if (Sc.Status == ServiceControllerStatus.StopPending) Sc.WaitForStatus(ServiceControllerStatus.Stopped, _Delai);
                // Start is skipped when the service is already running or starting; the wait that
                // follows then covers the start in progress.
                if (Sc.Status != ServiceControllerStatus.Running && Sc.Status != ServiceControllerStatus.StartPending) Sc.Start();
                Sc.WaitForStatus(ServiceControllerStatus.Running, _Delai);
            }
        }
    }
}
