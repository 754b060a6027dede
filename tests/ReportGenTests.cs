/*
 * Builds ReportGen through its internal constructor with fixed facts and made-up device ids. It
 * then checks which devices count as controllers and what each output contains. Each device's name
 * is "Device " plus its id.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;
using Xunit;

namespace Spycheck.Tests
{
    public class ReportGenTests
    {
        const string TitanRidge = @"PCI\VEN_8086&DEV_15EB&SUBSYS_<0>&REV_06\4&1";
        const string TigerLake = @"PCI\VEN_8086&DEV_9A1B&SUBSYS_00000000&REV_01\3&2";

        /// <summary>
        /// Both tests read labels from the English file, so they depend on LanguageTests finding
        /// the source folder.
        /// </summary>
        static readonly Hashtable english = LanguageTests.LoadStrings("English");

        static ReportGen Report(bool otherPorts, params string[] deviceIds)
        {
            var facts = new Dictionary<string, string>
            {
                { "Caption", "Windows 10 Pro" }, { "Version", "10.0.19045" }, { "OSArchitecture", "64-bit" },
                { "Manufacturer", "Maker" }, { "Model", "Laptop 13" }, { "SMBIOSBIOSVersion", "1.2.3" }
            };
            var devices = new List<KeyValuePair<string, string>>();
            foreach (string id in deviceIds)
                devices.Add(new KeyValuePair<string, string>(id, "Device " + id));
            return new ReportGen(english, otherPorts, facts, devices);
        }

        [Fact]
        public void ReportListsEachControllerInEveryOutput()
        {
            // Only the two table ids count: DEV_A370 has the right vendor but no family entry, and
            // the USB id fails the PCI prefix. The two controllers keep their input order in the
            // JSON.
            ReportGen report = Report(false, @"PCI\VEN_8086&DEV_A370&SUBSYS_1\3&1", TitanRidge, @"USB\ROOT_HUB30\4&1", TigerLake);

            string exposed = english["ReportExposed"].ToString();
            Assert.Contains(exposed, report.ReportOutputPlain);
            Assert.Contains("Titan Ridge, Device ID 15EB, " + TitanRidge, report.ReportOutputPlain);
            Assert.Contains("Tiger Lake, Device ID 9A1B, " + TigerLake, report.ReportOutputPlain);
            Assert.Contains(exposed, report.ReportOutputHtml);
            Assert.Contains(WebUtility.HtmlEncode(TitanRidge), report.ReportOutputHtml);
            // The raw id contains & and < characters, so its absence shows the HTML output is
            // encoded.
            Assert.DoesNotContain(TitanRidge, report.ReportOutputHtml);
            Assert.Contains(WebUtility.HtmlEncode(TigerLake), report.ReportOutputHtml);
            Assert.Contains("Model: Laptop 13", report.SysInfo);

            var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(report.ReportOutputJson);
            var controllers = (ArrayList)json["Controllers"];
            Assert.Equal(2, controllers.Count);
            Assert.Equal(TitanRidge, ((Dictionary<string, object>)controllers[0])["PnpDeviceId"]);
            Assert.Equal("Tiger Lake", ((Dictionary<string, object>)controllers[1])["Family"]);
            Assert.Equal(exposed, json["Verdict"]);
        }

        [Fact]
        public void NoControllerThrowsOnlyWhenTheUserSaidThereAreThunderboltPorts()
        {
            // The second id has device 15EB from the table but vendor 1022, so neither counts as a
            // controller.
            string[] others = { @"PCI\VEN_8086&DEV_A370&SUBSYS_1\3&1", @"PCI\VEN_1022&DEV_15EB&SUBSYS_1\3&1" };

            Assert.Throws<NoTbControllersFoundException>(() => Report(false, others));

            ReportGen report = Report(true, others);
            Assert.Contains(english["ReportNotExposed"].ToString(), report.ReportOutputPlain);
            // With no controller lines, the "Device ID" label never appears.
            Assert.DoesNotContain("Device ID", report.ReportOutputPlain);
            Assert.Contains(english["ReportNotExposed"].ToString(), report.ReportOutputHtml);
        }
    }
}
