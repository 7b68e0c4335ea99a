using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Caliburn.Micro;
using Microsoft.Win32;

namespace DallaNo
{
	/// <summary>
	/// The licence of this machine. verifyAndWrite is in stubs/licence: the key verifier is not in
	/// the code, so every key is refused and the status stays NotLicensed.
	/// </summary>
	static partial class Registration
	{
		static eLicenseStatus s_status;

		/// <summary>
		/// A change is published to the subscribers, such as RegistrationStatus.
		/// </summary>
		public static eLicenseStatus licenseStatus
		{
			get { return s_status; }
			private set
			{
				if (s_status == value) return;
				s_status = value;
				IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(value);
			}
		}

		public static string licensedTo { get; private set; }
	}

	/// <summary>
	/// The ids a licence is bound to, computed from this machine: v1 from the computer's name, v2
	/// also from the id Windows gives its installation.
	/// </summary>
	class MachineID
	{
		public static readonly MachineID instance = new MachineID();

		public readonly string v1, v2;

		MachineID()
		{
			var guid = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid") as string;
			v1 = id(Environment.MachineName);
			v2 = id(Environment.MachineName + "|" + guid);
		}

		/// <summary>
		/// Four groups of four hex digits from the SHA-256 of s.
		/// </summary>
		static string id(string s)
		{
			var h = SHA256.HashData(Encoding.UTF8.GetBytes(s.ToUpperInvariant()));
			return string.Join("-", Enumerable.Range(0, 4).Select(i => Convert.ToHexString(h, i * 2, 2)));
		}
	}

	static class Platform
	{
		public static readonly string platformShortName = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
	}
}
