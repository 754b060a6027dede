/*
 * Collects operating system, computer and BIOS facts, plus every plug-and-play device, through
 * WMI. It then picks out the PCI devices whose vendor is 8086 and whose device id is in a known
 * family table. The public constructor reads the live system, while the internal one takes
 * prepared facts and devices. Both hand off to Build, which fills SysInfo and the plain, HTML and
 * JSON reports in one pass. All labels come from uiStrings, and a key it lacks yields null, so the
 * following ToString call throws. When nothing matches and otherPorts is false, Build throws
 * instead of producing reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Spycheck
{
    public class ReportGen
    {
        // Intel Thunderbolt host controller (NHI) device ids and their families.
        static readonly Dictionary<string, string> controllerFamilies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "1513", "Light Ridge" },
            { "151A", "Eagle Ridge" },
            { "1547", "Cactus Ridge" },
            { "1548", "Cactus Ridge" },
            { "1549", "Port Ridge" },
            { "1566", "Redwood Ridge" },
            { "1568", "Redwood Ridge" },
            { "156A", "Falcon Ridge" },
            { "156C", "Falcon Ridge" },
            { "157D", "Win Ridge" },
            { "1575", "Alpine Ridge" },
            { "1577", "Alpine Ridge" },
            { "15BF", "Alpine Ridge LP" },
            { "15D2", "Alpine Ridge" },
            { "15D9", "Alpine Ridge" },
            { "15E8", "Titan Ridge" },
            { "15EB", "Titan Ridge" },
            { "8A0D", "Ice Lake" },
            { "8A17", "Ice Lake" },
            { "9A1B", "Tiger Lake" },
            { "9A1D", "Tiger Lake" },
            { "9A1F", "Tiger Lake" },
            { "9A21", "Tiger Lake" }
        };

        /// <summary>
        /// Holds one matched controller; its public fields are what JavaScriptSerializer writes for
        /// each entry of the Controllers array.
        /// </summary>
        class TbController
        {
            public string Family;
            public string DeviceId;
            public string PnpDeviceId;
        }

        public string SysInfo { get; private set; }
        public string ReportOutputPlain { get; private set; }
        public string ReportOutputHtml { get; private set; }
        public string ReportOutputJson { get; private set; }

        /// <summary>
        /// Queries WMI on the running machine, so it needs Windows with WMI access; the internal
        /// constructor takes fixed data instead.
        /// </summary>
        public ReportGen(IDictionary uiStrings, bool otherPorts)
        {
            var facts = new Dictionary<string, string>();
            var devices = new List<KeyValuePair<string, string>>();
            ReadSystem(facts, devices);
            Build(uiStrings, otherPorts, facts, devices);
        }

        /// <summary>
        /// facts holds the WMI properties read by ReadSystem under their own names; each device is
        /// its PNPDeviceID with its Name.
        /// </summary>
        internal ReportGen(IDictionary uiStrings, bool otherPorts, Dictionary<string, string> facts, List<KeyValuePair<string, string>> devices)
        {
            Build(uiStrings, otherPorts, facts, devices);
        }

        /// <summary>
        /// Each query selects every column of one WMI class and copies the listed properties into
        /// facts under their own names. If a class returns several instances, the last one's values
        /// win, and null properties become empty strings through Convert.ToString.
        /// </summary>
        static void ReadSystem(Dictionary<string, string> facts, List<KeyValuePair<string, string>> devices)
        {
            string[][] queries =
            {
                new[] { "Win32_OperatingSystem", "Caption", "Version", "OSArchitecture" },
                new[] { "Win32_ComputerSystem", "Manufacturer", "Model" },
                new[] { "Win32_BIOS", "SMBIOSBIOSVersion" }
            };

            foreach (string[] query in queries)
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM " + query[0]))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        // Starts at 1 because query[0] is the class name, not a property.
                        for (int i = 1; i < query.Length; i++)
                            facts[query[i]] = Convert.ToString(item[query[i]]);
                    }
                }
            }

            // Devices keep WMI enumeration order, which fixes the order controllers appear in
            // every report.
            using (var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity"))
            {
                foreach (ManagementBaseObject item in searcher.Get())
                    devices.Add(new KeyValuePair<string, string>(Convert.ToString(item["PNPDeviceID"]), Convert.ToString(item["Name"])));
            }
        }

        void Build(IDictionary uiStrings, bool otherPorts, Dictionary<string, string> facts, List<KeyValuePair<string, string>> devices)
        {
            var sysInfo = new StringBuilder();
            // Each fact name read here must be in facts, or the Dictionary indexer throws
            // KeyNotFoundException.
            sysInfo.AppendLine(uiStrings["SysInfoOs"].ToString() + ": " + facts["Caption"]);
            sysInfo.AppendLine(uiStrings["SysInfoOsVersion"].ToString() + ": " + facts["Version"]);
            sysInfo.AppendLine(uiStrings["SysInfoArchitecture"].ToString() + ": " + facts["OSArchitecture"]);
            sysInfo.AppendLine(uiStrings["SysInfoManufacturer"].ToString() + ": " + facts["Manufacturer"]);
            sysInfo.AppendLine(uiStrings["SysInfoModel"].ToString() + ": " + facts["Model"]);
            sysInfo.AppendLine(uiStrings["SysInfoBiosVersion"].ToString() + ": " + facts["SMBIOSBIOSVersion"]);

            var controllers = new List<TbController>();
            foreach (KeyValuePair<string, string> device in devices)
            {
                // Anchored at the start, so only PCI ids with vendor 8086 match, and group 1 is
                // the four hex digits of the device id. For example PCI\VEN_8086&DEV_15EB&...
                // yields 15EB, found as Titan Ridge, while a USB id or vendor 1022 with the same
                // device id does not match.
                Match match = Regex.Match(device.Key, @"^PCI\\VEN_8086&DEV_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                string family;
                if (match.Success && controllerFamilies.TryGetValue(match.Groups[1].Value, out family))
                {
                    // Because both the regex and the table ignore case, lowercase ids match too;
                    // ToUpperInvariant stores them uppercase, so dev_9a1b becomes 9A1B.
                    controllers.Add(new TbController { Family = family, DeviceId = match.Groups[1].Value.ToUpperInvariant(), PnpDeviceId = device.Key });
                    sysInfo.AppendLine(uiStrings["SysInfoController"].ToString() + ": " + device.Value + " (" + device.Key + ")");
                }
            }
            sysInfo.AppendLine();
            SysInfo = sysInfo.ToString();

            // An empty controller list is only an error when otherPorts is false; with otherPorts
            // true the reports go on with the not-exposed verdict.
            if (controllers.Count == 0 && !otherPorts)
                throw new NoTbControllersFoundException();

            // The exposed verdict applies as soon as at least one controller matched.
            string verdict = uiStrings["ReportExposed"].ToString();
            if (controllers.Count == 0)
                verdict = uiStrings["ReportNotExposed"].ToString();
            var plain = new StringBuilder(verdict + Environment.NewLine);
            // The verdict and every controller line are HTML-encoded, since PnP ids contain & and
            // other markup characters.
            var html = new StringBuilder("<html><body><p>" + WebUtility.HtmlEncode(verdict) + "</p><ul>");
            foreach (TbController controller in controllers)
            {
                string line = controller.Family + ", " + uiStrings["ReportDeviceId"].ToString() + " " + controller.DeviceId + ", " + controller.PnpDeviceId;
                plain.AppendLine(line);
                html.Append("<li>" + WebUtility.HtmlEncode(line) + "</li>");
            }
            html.Append("</ul><p><a href=\"https://project.example/#spycheck-report\">" + WebUtility.HtmlEncode(uiStrings["ReportMoreInformation"].ToString()) + "</a></p></body></html>");

            ReportOutputPlain = plain.ToString();
            ReportOutputHtml = html.ToString();
            // Serializes facts as an object, the controllers as an array in match order, and the
            // verdict string.
            ReportOutputJson = new JavaScriptSerializer().Serialize(new { Facts = facts, Controllers = controllers, Verdict = verdict });
        }
    }
}
