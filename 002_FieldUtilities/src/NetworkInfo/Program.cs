/*
 * Collects host network details and writes them as a text report to one or more files. Main picks
 * a platform path. On Windows it stops helper processes, opens a writer on each ready removable
 * drive, writes, then closes the writers and restarts the processes. On Unix-like hosts it writes
 * next to a path passed in the first argument. The static FileWriters list is filled by
 * CreateFileHandlers, written by WriteToFiles and closed by CloseFileHandlers, so that create,
 * write, close order must hold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml;
using FieldUtilities;

namespace NetworkInfo
{
	class Program
	{
		private static string NetworkInfoFile = "MMS_Network_Info.txt";
		private static List<StreamWriter> FileWriters;

		static void Main(string[] args)
		{
			try
			{
				if (Utils.IsLinux)
				{
					NetworkInfoLinux(args);
				}
				else
				{
					NetworkInfoWindows();
				}

				System.Threading.Thread.Sleep(200);
			}
			catch (Exception e)
			{
				// Any exception that escapes a platform path, such as an unreadable key file, ends
				// up here after the finally blocks have closed the writers.
				Console.WriteLine(string.Format("Exception: {0}", e));
			}
		}

		private static void NetworkInfoWindows()
		{
			Utils.KillWinProcesses();

			try
			{
				CreateFileHandlers();

				WriteNetworkInfo();
			}
			finally
			{
				// The writers are closed in the finally block, before processes are restarted, so
				// the report is flushed even when writing throws.
				CloseFileHandlers();

				Utils.SafeKillWinProcess(Process.GetProcessesByName("process-USB"));

				System.Threading.Thread.Sleep(1000);

				Utils.StartWinProcesses();
			}
		}

		private static void NetworkInfoLinux(string[] args)
		{
			if (args.Length > 0)
			{
				// Expects an argument like originalpath=/media/usb/run.sh. The key match ignores
				// case and only needs to contain the word, and the value is cut at a second '=' if
				// one is present. That example writes /media/usb/MMS_Network_Info.txt.
				string[] keyValue = args[0].Split('=');

				if (keyValue.Length >= 2 && keyValue[0].ToLower().Contains("originalpath"))
				{
					string filepath = keyValue[1];

					CreateFileHandlers(filepath);

					try
					{
						WriteNetworkInfo();
					}
					finally
					{
						CloseFileHandlers();
					}
				}
			}
		}

		private static void WriteNetworkInfo()
		{
			// With no writer open, for example when no removable drive is ready, nothing is
			// gathered or written.
			if (FileWriters.Count > 0)
			{
				IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
				NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

				WriteToFiles(string.Format("GUID: {0}", GetServerGuid()));
				WriteToFiles(string.Format("Name: {0}", computerProperties.HostName));
				WriteToFiles(string.Format("Uptime: {0}", GetUpTime()));

				if (networkInterfaces == null || networkInterfaces.Length < 1)
				{
					WriteToFiles("No network interfaces found.");
					return;
				}


				foreach (var adapter in networkInterfaces)
				{
					// Every non-loopback adapter gets the same heading, underlined with one '='
					// per heading character, and only IPv4 unicast addresses are listed.
					if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					{
						IPInterfaceProperties properties = adapter.GetIPProperties();
						WriteToFiles();

						string interfaceMsg = "Wired Ethernet";
						WriteToFiles(interfaceMsg);
						WriteToFiles(string.Empty.PadLeft(interfaceMsg.Length, '='));

						foreach (var address in properties.UnicastAddresses)
						{
							if (address.Address.AddressFamily == AddressFamily.InterNetwork)
							{
								WriteToFiles(string.Format("  IP Address .............................. : {0}", address.Address.ToString()));
							}
						}

						WriteToFiles(string.Format("  Mac Address ............................. : {0}", GetMacAddress(adapter)));

						foreach (var gateway in properties.GatewayAddresses)
						{
							WriteToFiles(string.Format("  Gateway ................................. : {0}", gateway.Address.ToString()));
						}

						int dnsCount = 0;
						// DNS entries are numbered from 1, giving DNS1, DNS2 and so on.
						foreach (var dns in properties.DnsAddresses)
						{
							dnsCount++;
							WriteToFiles(string.Format("  DNS{0} .................................... : {1}", dnsCount, dns.ToString()));
						}

						WriteToFiles(string.Format("  Configuration ........................... : {0}", CheckDHCP(properties, adapter.Name) ? "DHCP" : "Static"));
						WriteToFiles();
					}
				}
			}
		}

		private static string GetUpTime()
		{
			string uptime;

			try
			{
				if (!Utils.IsLinux)
				{
					using (PerformanceCounter upTime = new PerformanceCounter("System", "System Up Time"))
					{
						// The first read only primes the counter; the second returns seconds since
						// boot, so for example 93784 s becomes "1 days 2:03".
						upTime.NextValue();
						TimeSpan ts = TimeSpan.FromSeconds(upTime.NextValue());
						uptime = string.Format("{0} days {1}:{2:00}", ts.Days, ts.Hours, ts.Minutes);
					}
				}
				else
				{
					string output;
					using (Process p = new Process())
					{
						// Redirect the output stream of the child process.
						p.StartInfo = new ProcessStartInfo("/usr/bin/uptime")
						{
							UseShellExecute = false,
							RedirectStandardOutput = true
						};
						p.Start();

						// Do not wait for the child process to exit before
						// reading to the end of its redirected stream.
						// Read the output stream first and then wait.
						output = p.StandardOutput.ReadToEnd();
						p.WaitForExit(60000);
					}

					// For output " 10:15 up 3 days,  4:05,  2 users" this gives "3 days 4:05".
					// Under a day, " 10:15 up  4:05,  2 users" has "user" in the second part and
					// gives "0 days  4:05". Any launch or parse failure yields an empty string.
					string[] parts = output.Split(',');
					uptime = (parts[1].Contains("user") ? "0 days " : string.Empty) + parts[0].Substring(parts[0].IndexOf("up") + 3)
					         + (parts[1].Contains("user") ? string.Empty : string.Format(" {0}", parts[1].Trim()));
				}
			}
			catch
			{
				uptime = string.Empty;
			}

			return uptime;
		}

		private static bool CheckDHCP(IPInterfaceProperties properties, string name)
		{
			bool result;
			if (Utils.IsLinux)
			{
				string output;
				using (Process p = new Process())
				{
					// Redirect the output stream of the child process.
					p.StartInfo = new ProcessStartInfo("/usr/bin/nmcli", "-t -f DHCP4 dev list iface " + name)
					{
						UseShellExecute = false,
						RedirectStandardOutput = true
					};
					p.Start();

					// Do not wait for the child process to exit before
					// reading to the end of its redirected stream.
					// Read the output stream first and then wait.
					output = p.StandardOutput.ReadToEnd();
					p.WaitForExit(60000);
				}

				// Any nmcli output for the adapter counts as DHCP.
				result = !String.IsNullOrEmpty(output);
			}
			else
			{
				result = properties.GetIPv4Properties().IsDhcpEnabled;
			}

			return result;
		}

		private static void CreateFileHandlers(string filepath = null)
		{
			List<string> listOfUsbFiles = new List<string>();

			// A given path contributes only its directory, and FileWriters is replaced on every
			// call.
			if (filepath != null)
			{
				listOfUsbFiles.Add(Path.Combine(Path.GetDirectoryName(filepath), NetworkInfoFile));
			}
			else
			{
				foreach (var drive in DriveInfo.GetDrives())
				{
					if (drive.DriveType == DriveType.Removable && drive.IsReady)
					{
						listOfUsbFiles.Add(Path.Combine(drive.RootDirectory.FullName, NetworkInfoFile));
					}
				}
			}

			FileWriters = new List<StreamWriter>();

			foreach (string usbFile in listOfUsbFiles)
			{
				if (System.IO.File.Exists(usbFile))
				{
					// The read-only attribute is cleared first because File.Delete throws on a
					// read-only file, and the report is always written fresh rather than appended.
					if ((System.IO.File.GetAttributes(usbFile) & FileAttributes.ReadOnly)
						== FileAttributes.ReadOnly)
					{
						System.IO.File.SetAttributes(usbFile, FileAttributes.Normal);
					}

					System.IO.File.Delete(usbFile);
				}

				FileWriters.Add(new StreamWriter(usbFile));
			}
		}

		/// <summary>
		/// With no argument it writes an empty line, which separates the adapter blocks.
		/// </summary>
		private static void WriteToFiles(string str = "")
		{
			foreach (var fileWriter in FileWriters)
			{
				try
				{
					fileWriter.WriteLine(str);
				}
				catch 
				{
					// suppress writing exceptions as we do not want a single 
					// problem writing to one drive to stop the others
				}
			}
		}

		private static void CloseFileHandlers()
		{
			foreach (var fileWriter in FileWriters)
			{
				try
				{
					fileWriter.Close();
				}
				catch
				{
					// as in WriteToFiles, a drive that fails does not keep the others from being closed
				}
			}
		}

		private static string GetServerGuid()
		{
			string serverGuid = string.Empty;
			string dlscFileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Northwind Systems\keys");

			// Use Linux paths
			if (Utils.IsLinux)
			{
				dlscFileDirectory = @"/var/lib/northwind/keys";
			}

			if (!Directory.Exists(dlscFileDirectory))
			{
				return serverGuid;
			}

			// Only the first match is read; GetFiles already returns full paths, so the Combine
			// call leaves that path unchanged.
			string[] dlscFiles = Directory.GetFiles(dlscFileDirectory, "*.dlsc");

			if (dlscFiles.Length <= 0)
			{
				return serverGuid;
			}

			string dlscFile = Path.Combine(dlscFileDirectory, dlscFiles[0]);
			XmlDocument dlscDoc = new XmlDocument();
			dlscDoc.Load(dlscFile);
			XmlNodeList serverGuidNodes = dlscDoc.GetElementsByTagName("GUID");

			if (serverGuidNodes != null)
			{
				// If several GUID elements sit under UniqueInstallation, the last one wins. A
				// missing directory or key file gives an empty string.
				foreach (XmlNode guidNode in serverGuidNodes)
				{
					if (guidNode.ParentNode.Name == "UniqueInstallation")
					{
						serverGuid = guidNode.InnerText;
					}
				}
			}

			return serverGuid;
		}

		private static string GetMacAddress(NetworkInterface adapter)
		{
			string macAddress = string.Empty;
			int i = 0;
			byte[] macAddressBytes = adapter.GetPhysicalAddress().GetAddressBytes();
			// Bytes become two-digit uppercase hex joined by colons, so 00 1A 2B gives "00:1A:2B";
			// an adapter with no physical address gives an empty string.
			foreach (byte macAddressByte in macAddressBytes)
			{
				macAddress += macAddressByte.ToString("X2");
				if (i < macAddressBytes.Length - 1)
				{
					macAddress += ":";
				}

				i++;
			}

			return macAddress;
		}
	}
}
