/*
 * Groups discovered devices into networks. Discovery keeps the device list under a reader-writer
 * lock and marks itself dirty on each change; GetNetworks then rebuilds every Network from the
 * hosts' addresses and masks, splits a range that contains the next one into halves, files each
 * device under the network its address falls in, and drops networks left empty. Callers get copies
 * of the network table, but the Network and Device objects inside are shared. RemoveNetwork and
 * RemoveDevice edit those shared objects directly and set the dirty flag so the next GetNetworks
 * recomputes.
 */
using ZALVERO.Net;
using System;
using System.Collections;

namespace ZALVERO.Objects {
    /// <summary>
    /// One network: its base address, mask and the devices on it, keyed by each host address's long
    /// value.
    /// </summary>
    public class Network {
        public IPAddress Address;
        public IPAddress Mask;
        public SortedList Devices = new SortedList();
    }

    public class Discovery {
        public  bool Modified = false;
        /// <summary>
        /// Base address as long to Network; RecreateNetworks replaces it wholesale, so Network
        /// references from an earlier build go stale.
        /// </summary>
        private Hashtable Networks;
        private bool IsDirty;
        private ArrayList  Devices;
        // Base addresses of networks removed by RemoveNetwork, which a rebuild leaves out.
        private ArrayList  RemovedNetworks = new ArrayList();

        private System.Threading.ReaderWriterLock rwlock;

        public Discovery() {
            this.Devices = new ArrayList();
            this.rwlock = new System.Threading.ReaderWriterLock();
        }

        //Safe function
        public void AddDevice(Device dev) {
            this.rwlock.AcquireWriterLock(System.Threading.Timeout.Infinite);
            if(!this.Devices.Contains(dev))
                this.Devices.Add(dev);
            this.rwlock.ReleaseWriterLock();
            // Set after the lock is released; a rebuild holds the lock, so it cannot clear this
            // before the device is in the list.
            this.IsDirty = true;
        }

        /// <summary>
        /// Rebuilds under the writer lock when dirty or never built, then returns a SortedList copy
        /// ordered by base address.
        /// </summary>
        public SortedList GetNetworks() {
            if(IsDirty || this.Networks == null) {
                this.rwlock.AcquireWriterLock(System.Threading.Timeout.Infinite);
                try {
                    RecreateNetworks();
                } finally {
                    this.rwlock.ReleaseWriterLock();
                }
            }
            // The copy shields the table from callers, but the Network objects in it are the same
            // ones Discovery keeps.
            return new SortedList(this.Networks);
        }
        /// <summary>
        /// Returns null when net is not the base address of any current network.
        /// </summary>
        public Network GetNetwork(string net) {
            return (Network)GetNetworks()[new IPAddress(net).ToLong()];
        }
        /// <summary>
        /// Returns the live list without taking the lock.
        /// </summary>
        public ArrayList GetDevices() {
            return this.Devices;
        }
        public SortedList GetDevicesInNetwork(string net) {
            // An address that is no network's base has no devices.
            Network network = GetNetwork(net);
            return network == null ? new SortedList() : network.Devices;
        }
        public void RemoveNetwork(string net) {
            // The GetDevicesInNetwork call also builds Networks if needed, so Networks is set when
            // it is used below. A device leaves Devices only when this network was its last
            // association.
            IDictionaryEnumerator newEnum = GetDevicesInNetwork(net).GetEnumerator();
            while(newEnum.MoveNext()) {
                Device tempdev = (Device) newEnum.Value;
                tempdev.Associations.Remove(GetNetwork(net));
                if(tempdev.Associations.Count == 0) {
                    this.rwlock.AcquireWriterLock(System.Threading.Timeout.Infinite);
                    this.Devices.Remove(tempdev);
                    this.rwlock.ReleaseWriterLock();
                }
            }
            // Remembered, so that devices still on it do not bring it back in a rebuild.
            if(this.Networks.Contains(new IPAddress(net).ToLong()))
                this.RemovedNetworks.Add(new IPAddress(net).ToLong());
            this.Networks.Remove(new IPAddress(net).ToLong());
            this.IsDirty = true;
        }
        /// <summary>
        /// Removes d from the device list of every network it is associated with, then from Devices
        /// under the writer lock.
        /// </summary>
        public void RemoveDevice(ref Device d) {
            System.Collections.IEnumerator enumi = d.Associations.GetEnumerator();
            
			while (enumi.MoveNext()) {
				Network n = (Network)enumi.Current;
				// Absent when another device with the same address took its entry.
				for(int i = n.Devices.IndexOfValue(d); i >= 0; i = n.Devices.IndexOfValue(d))
					n.Devices.RemoveAt(i);
			}
            this.rwlock.AcquireWriterLock(System.Threading.Timeout.Infinite);
            this.Devices.Remove(d);
            this.rwlock.ReleaseWriterLock();
            this.IsDirty = true;
        }


        /// <summary>
        /// Runs under the writer lock taken in GetNetworks and gives every device a fresh
        /// Associations list.
        /// </summary>
        private void RecreateNetworks() {
            this.Networks = new Hashtable();
            IDictionaryEnumerator enumi;
            ArrayList arSubnets = new ArrayList();
			System.Collections.IEnumerator myEnumerator = this.Devices.GetEnumerator();

			while(myEnumerator.MoveNext()) {
				Device d = (Device)myEnumerator.Current;
                foreach(NIC n in d.NICs) {
                    foreach(Host h in n.Hosts) {
                        long newlong = h.Address.ToLong();
                        long maskvalue;
                        if(h.Mask.IsValidMask())
                            maskvalue = h.Mask.ToLong();
                        else
                            maskvalue = 0; 
                        // Packs each subnet into one long: base address times 256 plus the mask's
                        // ToMask value in the low byte. An invalid mask makes both parts zero, so
                        // all such hosts share entry 0.
                        long tempvalue = ((newlong & maskvalue) * 256) + ((maskvalue == 0) ? maskvalue : h.Mask.ToMask());
                        if(!arSubnets.Contains(tempvalue))
                            arSubnets.Add(tempvalue);
                    }
                }
            }

            // Each pass sorts, then compares entry n with the next one: the same base drops entry
            // n, which has the smaller mask value after sorting; a next base inside entry n's
            // range replaces it with two halves; otherwise n moves on. n stays put after a change,
            // so the new neighbours are checked.
            for(int n = 0; n < arSubnets.Count-1;) {
                arSubnets.Sort();
                IPAddress base1 = new IPAddress((long)arSubnets[n] / 256);
                int maskbit = (int)((long)arSubnets[n] % 256);
                
                IPAddress base2 = new IPAddress((long)arSubnets[n+1] / 256);
                if(base2 == base1) { 
                    arSubnets.RemoveAt(n);
                } else if( (base2 & IPAddress.FromMask(maskbit)) == base1) {
                    arSubnets.RemoveAt(n);
                    arSubnets.Add(base1.ToLong()*256 + maskbit + 1);
                    long upperBase = (uint)base1 + (long)Math.Pow(2,31-maskbit);
                    if(!arSubnets.Contains(upperBase*256 + maskbit + 1))
                        arSubnets.Add(upperBase*256 + maskbit + 1);
                    
                } else {
                    n++;
                }
            }

            arSubnets.Sort();
            myEnumerator = arSubnets.GetEnumerator();
            while(myEnumerator.MoveNext()) {
                Network g = new Network();
                g.Address = new IPAddress((long)myEnumerator.Current/256);
                g.Mask = IPAddress.FromMask((int)((long)myEnumerator.Current % 256));
                if(!this.RemovedNetworks.Contains(g.Address.ToLong()))
                    this.Networks.Add(g.Address.ToLong(), g);
            }

			myEnumerator = this.Devices.GetEnumerator();
			while(myEnumerator.MoveNext()) {
				Device d = (Device)myEnumerator.Current;
                d.Associations = new ArrayList();
                foreach(NIC n in d.NICs) {
                    if(n.Type != NICTypeEnum.Loopback) {
                        foreach(Host h in n.Hosts) {
                            enumi = this.Networks.GetEnumerator();
                            while(enumi.MoveNext()) {
                                Network g = (Network)enumi.Value;
                                // A host joins only the first network found in Hashtable order
                                // whose base matches its masked address; a later device with the
                                // same address replaces the earlier one in g.Devices.
                                if((h.Address & g.Mask) == g.Address) {
                                    if(!d.Associations.Contains(g))
                                        d.Associations.Add(g);
                                    g.Devices[h.Address.ToLong()] = d;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            enumi = this.Networks.GetEnumerator();
            while(enumi.MoveNext()) {
                // Removing from a Hashtable invalidates its enumerator, so enumeration restarts
                // after each removal.
                if(((Network)enumi.Value).Devices.Count == 0) {	//Remove unused networks
                    this.Networks.Remove(enumi.Key);
                    enumi = this.Networks.GetEnumerator();
                }
            }

            this.IsDirty = false;
        }

        /// <summary>
        /// Linear search under the reader lock over every host of every device; the first match
        /// wins, and null is returned if none matches.
        /// </summary>
        public Device FindDevice(IPAddress Host) {
            this.rwlock.AcquireReaderLock(System.Threading.Timeout.Infinite);
            Device tempDevice = null;
            bool endloop = false;
            try {
                System.Collections.IEnumerator myEnumerator = Devices.GetEnumerator();
            
				while(myEnumerator.MoveNext()) {
					Device d = (Device)myEnumerator.Current;
                    for(int x = 0; x < d.NICs.Length; x++) {
                        NIC n = d.NICs[x];
                        for(int y = 0; y < n.Hosts.Length; y++) {
                            if(n.Hosts[y].Address == Host) {
                                tempDevice = d;
                                endloop = true;
                                break;
                            }
                        }
                    }
                    if(endloop) break;
                }
            } finally {
                this.rwlock.ReleaseReaderLock();
            }
            return tempDevice;
        }
    }
}
