/*
 * Starts or stops Windows services by name or by list, one service at a time in list order. Each
 * call waits up to five minutes for the requested state.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace upgrade_db
{
    /// <summary>
    /// Arrêt et démarrage des services Windows, en attendant que chacun ait atteint l'état voulu.
    /// </summary>
    public static class ServiceUtils_Interne
    {
        /// <summary>
        /// Shared wait limit; WaitForStatus throws a timeout exception when it is reached.
        /// </summary>
        private static readonly TimeSpan Delai = TimeSpan.FromMinutes(5);

        public static void StartService(string ServiceName)
        {
            _SetStatus(ServiceName, ServiceControllerStatus.Running);
        }

        public static void StopService(string ServiceName)
        {
            _SetStatus(ServiceName, ServiceControllerStatus.Stopped);
        }

        public static void StartService(List<ServiceInfos> Services)
        {
            foreach (ServiceInfos Service in Services)
                StartService(Service.ServiceName);
        }

        public static void StopService(List<ServiceInfos> Services)
        {
            foreach (ServiceInfos Service in Services)
                StopService(Service.ServiceName);
        }

        private static void _SetStatus(string ServiceName, ServiceControllerStatus Status)
        {
            using (ServiceController sc = new ServiceController(ServiceName))
            {
                // Refresh makes the status read here current.
                sc.Refresh();
                if (sc.Status == Status) return;
                if (Status == ServiceControllerStatus.Running)
                {
                    // Un service en cours d'arrêt doit finir de s'arrêter avant d'être relancé
                    if (sc.Status == ServiceControllerStatus.StopPending)
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, Delai);
                    // A service already starting is not started again.
                    if (sc.Status != ServiceControllerStatus.Running && sc.Status != ServiceControllerStatus.StartPending)
                        sc.Start();
                }
                else if (sc.Status != ServiceControllerStatus.StopPending)
                    sc.Stop();
                // Both branches end here, so a start or stop already pending is awaited too.
                sc.WaitForStatus(Status, Delai);
            }
        }
    }
}
