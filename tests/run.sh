#!/bin/sh
# Builds, then runs every test inside a network namespace of its own that holds only lo, so the
# broadcasts and multicasts the tests send never leave through the machine's adapters. Run as root.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/AsyncSocket.Tests

ns=asyncsocket-test
ip netns add $ns 2>/dev/null || true
ip -n $ns link set lo up
ip -n $ns route replace 224.0.0.0/4 dev lo src 127.0.0.1
ip -n $ns route replace 255.255.255.255/32 dev lo src 127.0.0.1
# UDPAsyncSocket joins its groups on the addresses the host name resolves to: inside the
# namespace that is lo's (ip netns exec mounts this file over /etc/hosts).
mkdir -p /etc/netns/$ns
echo "127.0.0.1 localhost $(hostname)" > /etc/netns/$ns/hosts

ip netns exec $ns dotnet test tests/AsyncSocket.Tests --no-build
