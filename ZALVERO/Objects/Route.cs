/*
 * One routing-table entry with destination, mask, gateway and metric; uptime, protocol and type
 * are stored through DataTypes wrappers exposed as long or enum properties with ...String()
 * methods.
 */
using ZALVERO.Net;

namespace ZALVERO.Objects {
    [System.Serializable]
    public class Route {
        public IPAddress Destination;
        public IPAddress Mask;
        public IPAddress Gateway;
        public int Metric;
        private Time uptime = new Time();
        private RouteProtocol protocol = new RouteProtocol();
        private RouteType type = new RouteType();
        
        public long UpTime {
            get { return this.uptime.Value; }
            set { this.uptime.Value = value; }
        }
        public string UpTimeString() {
            return uptime.ToString();
        }
        
        public RouteProtocolEnum Protocol {
            get { return this.protocol.Value; }
            set { this.protocol.Value = value; }
        }
        public string ProtocolString() {
            return protocol.ToString();
        }

        public RouteTypeEnum Type {
            get { return this.type.Value; }
            set { this.type.Value = value; }
        }
        public string TypeString() {
            return type.ToString();
        }

        /// <summary>
        /// Only Destination is set; Mask and Gateway stay null.
        /// </summary>
        public Route(IPAddress Destination) {
            this.Destination = Destination;
        }
        
        /// <summary>
        /// Builds an entry from a gateway address text and a metric, with destination and mask both
        /// zero.
        /// </summary>
        public Route (string Gateway, ushort Metric) {
            this.Gateway = new IPAddress(Gateway);
            this.Metric = Metric;
            this.Destination = new IPAddress(0);
            this.Mask = new IPAddress(0);
        }
    }
}
