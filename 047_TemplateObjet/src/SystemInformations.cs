// Ecrit pour RepStream (041) par la partie réseau, en attendant celui du cœur (TemplateObjet) : à remplacer
// par le sien s'il arrive.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace TemplateObjet
{
    /// <summary>
    /// Les caractéristiques du poste
    /// </summary>
    public class SystemInformations
    {
        /// <summary>Mémoire physique en Mo</summary>
        public int PhysicalMemory;

        public static SystemInformations Collect()
        {
            SystemInformations I = new SystemInformations();
            long Octets;
            Match M = File.Exists("/proc/meminfo") ? Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+)\s*kB") : Match.Empty;
            if (M.Success)
                Octets = long.Parse(M.Groups[1].Value) * 1024;
            else
                Octets = (long)new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory;
            I.PhysicalMemory = (int)(Octets / (1024 * 1024));
            return I;
        }
    }
}
