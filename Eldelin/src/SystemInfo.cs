/*
 * Gathers machine details for reporting. Total RAM is read from the "MemTotal" line of
 * /proc/meminfo, and CPU, GPU and screen records each turn themselves into a JSON dictionary.
 * AvailableNumberOfCores sums core counts over the records GetCpuInfos returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Base;
using System.Text.RegularExpressions;

namespace Eldelin
{
	public class MachineInfo
    {
        public static long TotalRAMBytes
        {
            get
            {
                try {
                    // The pattern is anchored at the start of the line and captures the kB figure
                    // after "MemTotal:".
                    var r = new Regex("^MemTotal:\\s+(\\d+)", RegexOptions.Compiled);
                    foreach( var fc in File.ReadAllLines("/proc/meminfo") ) {
				        var m = r.Match( fc );
				        if( m.Groups[1].Success )
					        return 1024 * Convert.ToInt64(m.Groups[1].Value);
                    }
                } catch (Exception e) {
                    Log.WriteError("While querying RAM: "+e.ToString());
                }
                // Returns 0 when the file cannot be read or has no MemTotal line.
                return 0;
            }
        } 
    }

	public class CpuInfo
	{
		public string  Description;
		public long?   MaxClockSpeed;
		public long?   NumberOfCores; 
		public long?   NumberOfLogicalProcessors;     // "threads"   
		public bool?   Is64Bit;

		/// <summary>
		/// Fields left null are omitted; the clock speed becomes a string with an "MHz" suffix, so
		/// 2400 gives "2400MHz".
		/// </summary>
		public JDictionary ToJSON()
		{
			var ret = new JDictionary();
			if( Description != null )
				ret["description"]               = Description;
			if( MaxClockSpeed != null )
				ret["max_clock_speed"]           = MaxClockSpeed + "MHz";
			if( NumberOfLogicalProcessors != null )
				ret["number_of_logical_processors"]  = NumberOfLogicalProcessors;
			if( NumberOfCores != null )
				ret["number_of_cores"]           = NumberOfCores;
			if( Is64Bit != null )
				ret["is_64_bit"]                 = Is64Bit;
			return ret;
		}


		/// <summary>
		/// Records whose core count is null add nothing, so an empty list gives 0.
		/// </summary>
		public static long AvailableNumberOfCores {
			get {
				var lcpu = GetCpuInfos();
                long  n = 0;
				foreach( var cpu in lcpu ) {
					if( cpu.NumberOfCores != null )
						n += (long)cpu.NumberOfCores;
				}

				return n;
			}
		}

		public static List<CpuInfo> GetCpuInfos()
        {
			var lcpu = new List<CpuInfo>();

            return lcpu;
        }
	}

	public class GpuInfo
	{
		public string   Description;                   
		public string   VideoMode;
		public string   DriverVersion;
		public long?      AdapterRam;

		public JDictionary ToJSON()
		{
			var ret = new JDictionary();
			if( Description != null )
				ret["description"]               = Description;
			if( VideoMode != null )
				ret["video_mode"]                = VideoMode;
			if( DriverVersion != null )
				ret["driver_version"]            = DriverVersion;
			// There is a space before the unit here, so 512 gives "512 MB".
			if( AdapterRam != null )
				ret["adapter_ram"]               = AdapterRam + " MB";
			return ret;
		}

		public static List<GpuInfo> GetGpuInfos()
        {
			var lgpu = new List<GpuInfo>();

            return lgpu;
        }
    }

	public class ScreenInfo
	{
		public string    	Name;
		public bool 	    IsPrimary;
        public int          X, Y, Width, Height;

        public JDictionary ToJSON()
        {
            var r = new JDictionary();
            // All six keys are always written, even when Name is null.
            r.Add( "name", Name );
            r.Add("is_primary", IsPrimary);
            r.Add("x", X);
            r.Add("y", Y);
            r.Add("w", Width);
            r.Add("h", Height);
            return r;
        }

        public static IList<ScreenInfo> GetScreenInfos()
        {
            var lsi = new List<ScreenInfo>();

            return lsi;
        }
	}
}
