/*
 * Keeps the raw bytes of a text rule file, found by adding ".acl" to the guarded file's name. It
 * decides whether a client, known by IP address and/or a unified id, may read or write.
 * CheckAccess reads the lines lowercased, and the first allow/deny rule that matches decides. If
 * no rule matches, the default comes from the last "order" line. HasExpired scans the same bytes
 * for an "expires at" line. LoadFrom must run before the checks, and SaveTo writes the bytes back
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using EmbeddedHttpServer.Core;

namespace EmbeddedHttpServer.Utils
{
    public class ACLHandler
    {
        /// <summary>
        /// Null until LoadFrom succeeds. While null, CheckAccess refuses and SaveTo does nothing.
        /// </summary>
        private byte[] _Data = null;

        public static ACLHandler LoadForFile(string FileHandled)
        {
            ACLHandler result = new ACLHandler();
            // Because File.Open uses FileMode.Open, a missing .acl file throws instead of giving
            // an empty rule set.
            result.LoadFrom(FileHandled + ".acl");
            return result;
        }

        public void LoadFrom(string filename)
        {
            using (Stream tempACL = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                this.LoadFrom(tempACL);
            }
        }
        public void LoadFrom(Stream sourceStream)
        {
            using (MemoryStream tempMem = new MemoryStream())
            {
                // Copies from the stream's current position to its end. Later checks use only this
                // buffer, never the source.
                sourceStream.CopyTo(tempMem);
                tempMem.Flush();
                _Data = tempMem.ToArray();
            }
        }
        public void SaveTo(string filename)
        {
            if (_Data == null)
            {
                return;
            }
            using (MemoryStream tempMem = new MemoryStream(_Data))
            {
                // FileMode.Create truncates an existing file before the bytes are written.
                using (Stream toFile = System.IO.File.Open(filename, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                {
                    tempMem.CopyTo(toFile);
                }
            }
        }
        public bool HasExpired()
        {
            DateTime now = DateTime.UtcNow;
            string expiration = "expires at";
            using (StreamReader reader = new StreamReader(new System.IO.MemoryStream(_Data)))
            {
                while (!reader.EndOfStream)
                {
                    // The line is lowercased, so "Expires At ..." matches too. The rest after the
                    // prefix is parsed with DateTime.TryParse, and text that fails to parse is
                    // ignored.
                    string texttemp = reader.ReadLine().Trim().ToLower();
                    DateTime exp;
                    if (texttemp.StartsWith(expiration))
                    {
                        // One past date is enough to report expiry; later lines are not read.
                        if (DateTime.TryParse(texttemp.Substring(expiration.Length), out exp) && now > exp)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        public bool CheckAccess(FileAccess rightsWanted, IPAddress currentAddress = null, string currentUnifiedId = null)
        {
            if (_Data == null)
            {
                return false;
            }
            // ReadWrite is granted only if Read and Write each pass, with a full scan for each.
            if (rightsWanted == FileAccess.ReadWrite)
            {
                if (!CheckAccess(FileAccess.Read, currentAddress, currentUnifiedId))
                {
                    return false;
                }
                return CheckAccess(FileAccess.Write, currentAddress, currentUnifiedId);
            }

            bool serverAccess = true;
            using (StreamReader reader = new StreamReader(new System.IO.MemoryStream(_Data)))
            {
                while (!reader.EndOfStream)
                {
                    string texttemp = reader.ReadLine().Trim().ToLower();
                    if (texttemp == "order deny,allow")
                    {
                        serverAccess = true;
                    }
                    else if (texttemp == "order allow,deny")
                    {
                        serverAccess = false;
                    }
                    else
                    {
                        string[] aclTemp = texttemp.Split(new char[] { ' ' }, 4);
                        if (aclTemp.Length > 3)
                        {
                            // Any verb other than "allow" counts as deny.
                            bool allowed = false;
                            if (aclTemp[0] == "allow")
                            {
                                allowed = true;
                            }
                            else if (aclTemp[0] == "deny")
                            {
                                allowed = false;
                            }
                            string accessfield = aclTemp[1].ToLower();
                            // A right of "all" matches both Read and Write requests.
                            if (accessfield == "all" || (accessfield == "read" && rightsWanted == FileAccess.Read) || (accessfield == "write" && rightsWanted == FileAccess.Write))
                            {
                                switch (aclTemp[2].ToLower())
                                {
                                    case "from":
                                        // IPSubnet accepts CIDR, a bare IP, or
                                        // any/all/none/localhost. Malformed text throws
                                        // ArgumentException out of CheckAccess.
                                        IPSubnet sn = new IPSubnet(aclTemp[3]);
                                        if ((currentAddress != null) && sn.IsOnSubnet(currentAddress))
                                        {
                                            return allowed;
                                        }
                                        break;
                                    case "for":
                                        // The rule value was lowercased with the whole line, so it
                                        // can only equal an id written in lowercase.
                                        if ((currentUnifiedId != null) && (currentUnifiedId == aclTemp[3]))
                                        {
                                            return allowed;
                                        }
                                        break;
                                    default:
                                        // Any other kind word becomes an id prefix. For example
                                        // "allow write group admins" matches the id
                                        // "group:admins".
                                        string type = aclTemp[2].ToLower() + ":";
                                        if ((currentUnifiedId != null) && currentUnifiedId.StartsWith(type) && (currentUnifiedId.Substring(type.Length) == aclTemp[3]))
                                        {
                                            return allowed;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            // Trace: with no order line, or after "order deny,allow", serverAccess stays true and
            // an unmatched request is refused. After "order allow,deny" it is granted.
            return !serverAccess;
        }
    }
}
