/*
 * Plain data holders for a Proxmox virtual machine, its configuration and a storage volume, with
 * no behaviour beyond defaults.
 */
namespace RalraVel
{
    /// <summary>
    /// Rapresent a virtual machine with only information that we really need
    /// </summary>
    public class VirtualMachine
    {
        public string vmid { get; set; }
		public string node { get; set; }
		public int pid { get; set; }
		public string Status { get; set; }
		public string Name { get; set; }
        public long Maxmem { get; set; }
        public long Mem { get; set; }
        public long disk { get; set; }
		public long maxdisk { get; set; }
		public int cpus { get; set; }
		public long uptime { get; set; }
		public long diskread { get; set; }
		public long diskwrite { get; set; }
		public long netin { get; set; }
		public long netout { get; set; }
        public decimal cpu { get; set; }

        public VirtualMachine.Configuration Config { get; set; }

        /// <summary>
        /// Strings start empty and numbers at zero, and Config is a new Configuration, so Config is
        /// not null after construction. It becomes null only if SetConfig is passed null.
        /// </summary>
        public VirtualMachine() 
		{
			node = "";
			vmid = "";
			Status = "";
			pid = 0;
			Name =  string.Empty;
			Config = new Configuration();
			Maxmem = 0;
			Mem = 0;
			disk = 0;
			maxdisk = 0;
			cpus = 0;
			uptime = 0;
			diskread = 0;
			diskwrite = 0;
			netin = 0;
			netout = 0;
			cpu = 0;
		}

		/// <summary>
		/// Replaces the reference only. The passed object is shared, so later changes to it show
		/// through Config.
		/// </summary>
		public void SetConfig(Configuration config)
		{
			Config = config;
		}

		/// <summary>
		/// Class that rapresnet the virtual machine configuration
		/// </summary>
		public class Configuration
		{
			/// <summary>
			/// Only Agent is set here. socket and memory start at zero and name at null, by the C#
			/// defaults.
			/// </summary>
			public Configuration()
			{
                Agent = 0;
			}
			public int Agent { get; set; }
			public int socket { get; set; }
			public string name { get; set; }
			public long memory { get; set; }
			
		}
	}

	public class Volume
	{
		public long Avail { get; set; }
		public string Type { get; set; }
		public long Total { get; set; }
		public long Used { get; set; }
		public string Storage { get; set; }

		/// <summary>
		/// All members keep C# defaults: strings null and longs zero.
		/// </summary>
		public Volume() { }
	}
}
