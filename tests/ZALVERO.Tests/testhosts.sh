#!/bin/sh
# Test hosts for the ICMP tests, in network namespaces of their own (run as root):
#   this machine 198.18.0.1 -- 198.18.0.2 router (forwards, ignores echo requests)
#                               198.18.1.1 router -- 198.18.1.2 far host (answers echo requests,
#                                                     rejects information requests as unreachable)
#   127.0.0.3 on this machine drops echo requests; snmpd answers there too
set -e
ip netns del zalvero-router 2>/dev/null || true
ip netns del zalvero-far 2>/dev/null || true
ip netns add zalvero-router
ip netns add zalvero-far
ip link add zalvero0 type veth peer name eth0 netns zalvero-router
ip -n zalvero-router link add eth1 type veth peer name eth0 netns zalvero-far
ip addr add 198.18.0.1/24 dev zalvero0
ip link set zalvero0 up
ip -n zalvero-router addr add 198.18.0.2/24 dev eth0
ip -n zalvero-router addr add 198.18.1.1/24 dev eth1
ip -n zalvero-router link set eth0 up
ip -n zalvero-router link set eth1 up
ip netns exec zalvero-router sysctl -q -w net.ipv4.ip_forward=1 net.ipv4.icmp_echo_ignore_all=1
ip -n zalvero-far addr add 198.18.1.2/24 dev eth0
ip -n zalvero-far link set eth0 up
ip -n zalvero-far route add default via 198.18.1.1
ip route replace 198.18.1.0/24 via 198.18.0.2
ip netns exec zalvero-far nft 'add table ip zalvero; add chain ip zalvero input { type filter hook input priority 0; }; add rule ip zalvero input icmp type info-request reject with icmp type host-unreachable'
nft delete table ip zalvero 2>/dev/null || true
nft 'add table ip zalvero; add chain ip zalvero input { type filter hook input priority 0; }; add rule ip zalvero input ip daddr 127.0.0.3 icmp type echo-request drop'
