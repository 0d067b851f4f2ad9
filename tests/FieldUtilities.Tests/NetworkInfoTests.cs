/*
 * Runs the built NetworkInfo tool and checks the report it writes against this machine's adapters,
 * host name, key file and DHCP lease files. Each test changes files on the machine and restores
 * them in a finally block. The report lands in a fresh temp folder because the tool is given an
 * originalpath inside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace FieldUtilities.Tests
{
    /// <summary>
    /// Runs NetworkInfo as on the device; the tests share the machine's key and lease folders, so
    /// they stay in this one class and run one at a time.
    /// </summary>
    public class NetworkInfoTests : IDisposable
    {
        const string Project = "002_FieldUtilities/src/NetworkInfo";
        /// <summary>
        /// Only this class creates and deletes this folder, and a test that uses it first asserts
        /// that it is absent.
        /// </summary>
        const string KeysParent = "/var/lib/northwind";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own empty folder, which
        /// Dispose deletes with its contents.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("networkinfo").FullName;

        string Report => Path.Combine(dir, "MMS_Network_Info.txt");

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Expects exit 0 and nothing on standard output, then reads the report that the
        /// originalpath argument placed in dir. ReadAllText throws if no report was written.
        /// </summary>
        string RunReport()
        {
            var (exitCode, output) = Tool.Run(Project, dir, null, $"originalpath={dir}/NetworkInfo.exe");
            Assert.Equal(0, exitCode);
            Assert.Equal(string.Empty, output);
            return File.ReadAllText(Report);
        }

        [Fact]
        public void WritesReportBesideOriginalPath()
        {
            string report = RunReport();

            // The GUID value may be empty, and Uptime must read like "3 days …" or "1 day …".
            Assert.Matches(@"(?m)^GUID: ", report);
            Assert.Contains($"Name: {IPGlobalProperties.GetIPGlobalProperties().HostName}\n", report);
            Assert.Matches(@"(?m)^Uptime: \d+ days? \S", report);

            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(a => a.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
            // Splitting on the adapter heading leaves the host header as the first part, which
            // Skip(1) drops. With two adapters the split gives three parts and two blocks. Blocks
            // are matched to adapters by position, so the report must follow the enumeration
            // order.
            string[] blocks = report.Split("Wired Ethernet\n==============\n").Skip(1).ToArray();
            Assert.NotEmpty(adapters);
            Assert.Equal(adapters.Count, blocks.Length);
            for (int i = 0; i < blocks.Length; i++)
            {
                // Only IPv4 addresses are checked, and each one must appear in its adapter's
                // block.
                foreach (var address in adapters[i].GetIPProperties().UnicastAddresses
                             .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    Assert.Contains($"  IP Address .............................. : {address.Address}\n", blocks[i]);
                }
                // Formats as colon-joined uppercase hex pairs, so the bytes 0x00, 0x1A become
                // "00:1A".
                string mac = string.Join(":", adapters[i].GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                Assert.Contains($"  Mac Address ............................. : {mac}\n", blocks[i]);
                Assert.Matches(@"  Configuration \.+ : (DHCP|Static)\n", blocks[i]);
            }
        }

        [Fact]
        public void GuidComesFromUniqueInstallationOfKeyFile()
        {
            // Fails instead of overwriting a real key folder.
            Assert.False(Directory.Exists(KeysParent), $"{KeysParent} belongs to this test");
            try
            {
                // With no key file, the GUID line is present but empty.
                Assert.Contains("GUID: \n", RunReport());

                Directory.CreateDirectory(Path.Combine(KeysParent, "keys"));
                // The file holds two GUID elements, and only the one under UniqueInstallation may
                // be reported.
                File.WriteAllText(Path.Combine(KeysParent, "keys/server.dlsc"),
                    "<License><UniqueInstallation><GUID>6f1c2a4e-0b7d-4c59-9e21-3a8d5f0c7b12</GUID></UniqueInstallation>" +
                    "<Product><GUID>not-this-one</GUID></Product></License>");

                Assert.Contains("GUID: 6f1c2a4e-0b7d-4c59-9e21-3a8d5f0c7b12\n", RunReport());
            }
            finally
            {
                if (Directory.Exists(KeysParent)) Directory.Delete(KeysParent, true);
            }
        }

        [Fact]
        public void ConfigurationIsDhcpOnlyWhenTheAdapterHasALease()
        {
            // The first non-loopback adapter, which is also the first block in the report.
            string adapter = NetworkInterface.GetAllNetworkInterfaces()
                .First(a => a.NetworkInterfaceType != NetworkInterfaceType.Loopback).Name;
            string leases = $"/var/lib/dhcp/dhclient.{adapter}.leases";
            string FirstAdapter(string report) => report.Split("Wired Ethernet\n==============\n")[1];
            // Keeps any existing lease file so that the finally block can put it back.
            byte[] saved = File.Exists(leases) ? File.ReadAllBytes(leases) : null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(leases));
                File.WriteAllText(leases, $"lease {{\n  interface \"{adapter}\";\n  fixed-address 192.0.2.2;\n  option routers 192.0.2.1;\n}}\n");
                // Both runs use the same adapter, and only the presence of the lease file differs
                // between them.
                string withLease = RunReport();
                File.Delete(leases);
                string withoutLease = RunReport();

                Assert.Matches(@"Configuration \.+ : DHCP\n", FirstAdapter(withLease));
                Assert.Matches(@"Configuration \.+ : Static\n", FirstAdapter(withoutLease));
            }
            finally
            {
                if (saved != null) File.WriteAllBytes(leases, saved);
            }
        }

        [Fact]
        public void KeepsWhatWasWrittenWhenNmcliCannotRun()
        {
            const string Nmcli = "/usr/bin/nmcli";
            // Checks the file's text before changing the mode of anything under /usr/bin.
            Assert.Contains("Stand-in", File.ReadAllText(Nmcli));
            UnixFileMode mode = File.GetUnixFileMode(Nmcli);
            try
            {
                // Clears only the three execute bits and keeps the rest of the mode.
                File.SetUnixFileMode(Nmcli, mode & ~(UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute));
                // Tool.Run captures only standard output, so the "Permission denied" text must
                // come out there. The tool still exits 0.
                var (exitCode, output) = Tool.Run(Project, dir, null, $"originalpath={dir}/NetworkInfo.exe");

                Assert.Equal(0, exitCode);
                Assert.Contains("Permission denied", output);
                // Without a multiline option, ^ anchors at the start of the file: the three header
                // lines, a blank line, then the first adapter heading.
                Assert.Matches(@"^GUID: .*\nName: .*\nUptime: .*\n\nWired Ethernet\n", File.ReadAllText(Report));
            }
            finally
            {
                File.SetUnixFileMode(Nmcli, mode);
            }
        }

        [Fact]
        public void WritesNothingWithoutOriginalPathFirst()
        {
            // No arguments, path= in place of originalpath=, and originalpath given second all
            // exit 0 silently and create no file.
            Assert.Equal((0, string.Empty), Tool.Run(Project, dir, null));
            Assert.Equal((0, string.Empty), Tool.Run(Project, dir, null, $"path={dir}/NetworkInfo.exe"));
            Assert.Equal((0, string.Empty), Tool.Run(Project, dir, null, "verbose", $"originalpath={dir}/NetworkInfo.exe"));

            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void ReplacesReadOnlyReport()
        {
            // A read-only report already exists, and the tool must replace it.
            File.WriteAllText(Report, "old report");
            File.SetAttributes(Report, FileAttributes.ReadOnly);

            string report = RunReport();

            Assert.DoesNotContain("old report", report);
            Assert.StartsWith("GUID: ", report);
        }
    }
}
