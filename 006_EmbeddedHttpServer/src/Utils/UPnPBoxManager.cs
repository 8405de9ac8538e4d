/*
 * Asks UPnP gateways on the network to forward each of the server's listening ports to this
 * machine, and removes those forwards on Stop. Start reads the ports from the server's current
 * listen list once, then subscribes to NatUtility discovery. Each DeviceFound callback creates one
 * TCP mapping per port, with the same public and private number, and records it under that device.
 * Stop ends discovery and deletes every recorded mapping. Start should therefore run after the
 * server is listening, and it is also where Logs is taken from the server.
 */
using System;
using System.Collections.Generic;
using LoadResources;
using Mono.Nat;
using logger;
using EmbeddedHttpServer;

namespace EmbeddedHttpServer.Utils
{
    /// <summary>
    /// Port mapper UPNP
    /// </summary>
    public class UPNPBoxManager
    {
        /// <summary>
        /// Le logger qui sera utilisé par le port mapper UPnP
        /// </summary>
        public logger.ULog Logs;
        private readonly HttpServer _Server;
        /// <summary>
        /// When true, a gateway mapping already on the same private port is deleted before ours is
        /// created.
        /// </summary>
        public readonly bool IsTLR;
        /// <summary>
        /// Maps each device to the mappings created on it. It is locked during callbacks and during
        /// Stop so the two never touch it at the same time.
        /// </summary>
        private Dictionary<INatDevice, List<Mapping>> _NatDevicesDetected = new Dictionary<INatDevice, List<Mapping>>();
        /// <summary>
        /// A set, so a port listened on by both an IPv4 and an IPv6 address is mapped only once.
        /// </summary>
        private HashSet<int> _Ports = new HashSet<int>();
        public readonly string ServiceName = "";
        /// <summary>
        /// Construit un gestionnaire de box
        /// </summary>
        /// <param name="server">Le serveur web à rediriger</param>
        public UPNPBoxManager(HttpServer server, bool isTLR, string serviceName)
        {
            _Server = server;
            this.ServiceName = serviceName;
            IsTLR = isTLR;
        }

        /// <summary>
        /// Démarre le gestionnaire
        /// </summary>
        public void Start()
        {
            // Logs is only assigned here, so DeviceFound and Stop rely on Start having run first.
            this.Logs = _Server.Logs;
            foreach (var item in this._Server.CurrentlyListenOn)
            {
                _Ports.Add(item.Port);
            }
            // The handler is attached before discovery starts so no early device is missed.
            NatUtility.DeviceFound += DeviceFound;
            NatUtility.StartDiscovery();
        }

        private void DeviceFound(object sender, DeviceEventArgs e)
        {
            try
            {
                string ipgateway = LoadPack.Translate("inconnu");
                try
                {
                    // The external IP is used only in log messages; if the lookup fails, the
                    // translated placeholder stays.
                    ipgateway = e.Device.GetExternalIP().ToString();
                }
                catch { }
                this.Logs.Debug("Passerelle UPnP trouvée : {0}, configuration...", ipgateway);
                lock (_NatDevicesDetected)
                {
                    List<Mapping> mappings = null;
                    // A device reported again reuses its list, so Stop still deletes every mapping
                    // made on it.
                    if (!_NatDevicesDetected.ContainsKey(e.Device))
                    {
                        mappings = new List<Mapping>();
                        _NatDevicesDetected.Add(e.Device, mappings);
                    }
                    else
                    {
                        mappings = _NatDevicesDetected[e.Device];
                    }
                    foreach (var port in _Ports)
                    {
                        try
                        {
                            if (IsTLR)
                            {
                                try
                                {
                                    // détection d'un vieux mapping
                                    Mapping m = e.Device.GetSpecificMapping(Protocol.Tcp, port);
                                    if (m != null && m.PrivatePort == port)
                                    {
                                        this.Logs.Debug("Une redirection pour le port {0} existe déjà sur la passerelle ({1}), remplacement...", port, m.Description);
                                        // The old mapping is deleted by protocol and port alone,
                                        // whatever its description says.
                                        e.Device.DeletePortMap(new Mapping(Protocol.Tcp, port, port));
                                    }
                                }
                                catch { }
                            }
                            // The last argument is the lease time. In UPnP a zero lease asks for a
                            // mapping with no expiry.
                            Mapping current = new Mapping(Protocol.Tcp, port, port, 0);
                            current.Description = LoadPack.StringFormat("Polaris ({0})", ServiceName);
                            e.Device.CreatePortMap(current);
                            // A mapping is recorded only after CreatePortMap succeeds, so Stop
                            // deletes only what was created.
                            mappings.Add(current);
                        }
                        catch (Exception ex)
                        {
                            // A failure on one port is logged and the remaining ports are still
                            // tried.
                            this.Logs.Warning(ex, "Erreur lors de la redirection du port {0} sur la passerelle {1}", port, ipgateway);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Logs.Warning(ex, "Erreur lors de la redirection des ports d'écoute sur les passerelles !");
            }
        }

        /// <summary>
        /// Supprime les redirections sur le port du serveur du gestionnaire
        /// </summary>
        public void Stop()
        {
            try
            {
                // Discovery stops first so no new device adds mappings while they are being
                // removed.
                Mono.Nat.NatUtility.StopDiscovery();
                Mono.Nat.NatUtility.DeviceFound -= DeviceFound;
                lock (this._NatDevicesDetected)
                {
                    foreach (var dev in this._NatDevicesDetected)
                    {
                        string s = LoadPack.Translate("inconnu");
                        try
                        {
                            s = dev.Key.GetExternalIP().ToString();
                        }
                        catch
                        {

                        }
                        foreach (var item in dev.Value)
                        {
                            try
                            {
                                // Each deletion is caught separately, so one failure does not
                                // leave the other mappings in place.
                                dev.Key.DeletePortMap(item);
                            }
                            catch (Exception ex)
                            {
                                this.Logs.Warning(ex, "Impossible de supprimer la redirection du port {0} de la passerelle {1}", item.PublicPort, s);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.Logs.Warning(ex, "Impossible de supprimer les redirections de ports sur les passerelles ! ");
            }
        }
    }
}
