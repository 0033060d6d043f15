namespace ZALVERO.Objects {
	/// <summary>
	/// Process-wide settings read directly by other classes; timeouts are in milliseconds.
	/// </summary>
	public class Options {
		//Change these default values to set compile-time defaults
        public static    int  ICMPAttempts = 1;
        public static    int  ICMPTimeout = 2000;
        public static    int  DNSAttempts = 1;
        public static	 int  DNSTimeout = 2000;
        public static	 int  SNMPAttempts = 1;
        public static	 int  SNMPTimeout = 2000;
		public static	 int  WMIAttempts = 1;
		public static	 int  WMITimeout = 2000;
		public static	 string  WMIUsername = "";
		public static	 string  WMIPassword = "";
		public static	 string  WMIDomain = "";
		public static string[] SNMPStrings = {"public"};
		public static bool   RequirePing = true;
        public static bool   DiscoveryRefresh = true;
        public static bool   RouteDiscover = false;
        public static bool   ShowRouters = false;
		public static bool   IsDemoVersion = false;
		/// <summary>
		/// Upper bound on concurrently running threads.
		/// </summary>
		public static int	ThreadMax = 1000;//The absolute maximum amount of threads to spawn at any one time.
	}
}
