using System;
using System.IO;
using Base;

namespace Eldelin
{
	/// <summary>
	/// Detects the host NAS brand once, from marker files, in the static constructor. At most one
	/// of the flags is true, checked in the order QNAP, Synology, Asustor.
	/// </summary>
	public static class NasUtils
	{
		static bool _isqnap;
		public static bool IsQnap { get { return _isqnap; } }

		static bool _issynology;
		public static bool IsSynology { get { return _issynology; } }

		static bool _isasustor;
		public static bool IsAsustor { get { return _isasustor; } }

		public static bool IsNas { get { return IsQnap || IsSynology || IsAsustor; } }

		static string _model;
		public static string Model { get { return _model; } }

		static NasUtils() 
		{
			if (isqnap()) {
				_isqnap = true;
				_issynology = false;
				_isasustor = false;

				string result, error;
				// Only the QNAP branch fills Model; on other brands and non-NAS hosts it stays
				// null. On failure it is the empty string.
				if (Utils.RunProcess ("getsysinfo", "model", out result, out error) != 0) {
					Log.WriteWarning ("[nasutils] error in getsysinfo: " + error);
                    _model = string.Empty;
                    return;
				}
				_model = result;
			} else if (issynology ()) {
				_isqnap = false;
				_issynology = true;
				_isasustor = false;
			} else if (isasustor ()) {
				_isqnap = false;
				_issynology = false;
				_isasustor = true;
			} else {
				_isqnap = false;
				_issynology = false;
                _isasustor = false;
			}
		}

		public static bool isqnap()
		{
			try {
				// The catch blocks turn any file-system exception into "not this brand" rather
				// than a failed type initializer.
				return File.Exists ("/etc/config/qpkg.conf");
			} catch { 
				return false;
			}
		}

		public static bool issynology()
		{
			try {
				return File.Exists ("/etc/synoinfo.conf");
			} catch { 
				return false;
			}
		}

		public static bool isasustor()
		{
			try {
				return File.Exists ("/etc/nas.conf");
			} catch {
				return false;
			}
		}
	}

	/// <summary>
	/// Get various querable information
	/// </summary>
	public static class QnapInfo {

		static readonly string _serial;
		/// <summary>
		/// Returns the Qnap HW serialnumber or empty string if unable to determine.
		/// 
		/// Mostly used to generate html5 uuids.
		/// 
		/// Note: Before running on QNAP you should use IsQnap
		/// </summary>
		public static string Serial { get { return _serial; } }

		static readonly string _model;
		public static string Model { get { return _model; } }

		static readonly string _version;
		public static string Version { get { return _version; } }

		/// <summary>
		/// Get various querable information
		/// </summary>
		static QnapInfo()
		{
			string result, error;
			// The field is readonly and must be set on both branches; an empty string means
			// unknown.
			if (Utils.RunProcess ("get_hwsn", "", out result, out error) != 0) {
				Log.WriteWarning ("[nasutils] error in get_hwsn: " + error);
				_serial = string.Empty;
			} else {
				_serial = result;
			}

			// Get the device model
			if (Utils.RunProcess ("getsysinfo", "model", out result) != 0) {
				// This overload gives no error output, so error still holds the get_hwsn stderr
				// here and below.
				Log.WriteWarning ("[nasutils] error in getsysinfo: " + error);
				_model = string.Empty;
			} else {
				_model = result;
			}

			// Get the device version
			if (Utils.RunProcess ("/sbin/getcfg", "system version", out result) != 0) {
				Log.WriteWarning ("[nasutils] error in getcfg: " + error);
				_version = string.Empty;
			} else {
				_version = result;
			}
		}
	}

	/// <summary>
	/// Get various querable information
	/// </summary>
	public static class SynologyInfo
	{
		static readonly string _serial;

		/// <summary>
		/// Returns the Synology HW serialnumber or empty string if unable to determine.
		/// 
		/// Mostly used to generate uuids.
		/// 
		/// Note: Before running on Synology you should use IsSynology
		/// </summary>
		public static string Serial { get { return _serial; } }

		static readonly string _model;
		public static string Model { get { return _model; } }

		static readonly string _version;
		public static string Version { get { return _version; } }

		//# sysctl -a
		//# /etc/synoinfo.conf"
		//# /etc/VERSION
		static SynologyInfo ()
		{
			string result, error;
			if (Utils.RunProcess ("sysctl", "-a", out result, out error) != 0) {
				Log.WriteWarning ("[nasutils] error in sysctl: " + error);
			}

			//
			//# sysctl -a
			//kernel.syno_serial = 0000XXX000000
			_serial = string.Empty;
			// Skips the sysctl failure result too. If RunProcess leaves result null this throws,
			// and the type initializer fails.
			foreach (string s in result.Split(new char[]{'\n'})) {
				if (s.Contains ("kernel.syno_serial")) {
					// Takes the text between the first and second '='. A line without '=' throws
					// IndexOutOfRange.
					_serial = s.Split (new char[]{ '=' }) [1].Trim ();
					break;
				}
			}

			//# cat /etc/synoinfo.conf"
			//camera_support_box="yes"
			//upnpmodelname="DS415+"

			_model = string.Empty;
			// A missing file throws from the static constructor; every later access then throws
			// TypeInitializationException.
			using (StreamReader sr = new StreamReader("/etc/synoinfo.conf"))
			while (sr.ReadLine() is string line) {
				if (line.Contains ("upnpmodelname")) {
					_model = line.Split (new char[]{ '=' }) [1].Trim ();
					_model = _model.Trim (new char[] { '"' });
					break;
				}
			}

			//# cat /etc/VERSION
			//productversion="6.0"

			_version = string.Empty;
			using (StreamReader sr = new StreamReader("/etc/VERSION"))
			while (sr.ReadLine() is string line) {
				if (line.Contains ("productversion")) {
					_version = line.Split (new char[]{ '=' }) [1].Trim ();
					_version = _version.Trim (new char[] { '"' });
					break;
				}
			}
		}
	}

	/// <summary>
	/// Get info about Asusor Nases
	/// </summary>
	public static class AsustorInfo {
		static readonly string _serial;
		public static string Serial { get { return _serial; } }

		static readonly string _model;
		public static string Model { get { return _model; } }

		static readonly string _version;
		public static string Version { get { return _version; } }

		//# cat /etc/nas.conf
		//[System]
		//	SerialNumber = "0000000x00000"
		//	DeviceName = "AS5010T"
		//	ModelName = "AS50"
		//	SubModelName = "T"
		//	Version = "3.0.0"
		//	Hardware-Version = "1.0"
		//	Processor*Cores = "4"
		//	Processor*Threads = "4"
		//	DeviceID = "000000000000"
		//	x86-64 = "1"

		static AsustorInfo() {

			_serial = string.Empty;
			_model = string.Empty;
			_version = string.Empty;

			using (StreamReader sr = new StreamReader("/etc/nas.conf"))
			while (sr.ReadLine() is string line) {

				// The key is trimmed because nas.conf indents entries under [System].
				var key = line.Trim ();
				// No break: for repeated keys the last match wins.
				if (key.StartsWith ("SerialNumber")) {
					_serial = line.Split (new char[]{ '=' }) [1].Trim ();
					_serial = _serial.Trim (new char[] { '"' });
				}
				if (key.StartsWith ("ModelName")) {
					_model = line.Split (new char[]{ '=' }) [1].Trim ();
					_model = _model.Trim (new char[] { '"' });
				}
				// StartsWith also matches any key that begins with "Version"; "Hardware-Version"
				// does not, because it starts differently.
				if (key.StartsWith ("Version")) {
					_version = line.Split (new char[]{ '=' }) [1].Trim ();
					_version = _version.Trim (new char[] { '"' });
				}
			}
		}
	}
}
