#!/bin/sh
# Stand-in for the devices' local network: runs the command it is given in a
# network namespace of its own, where broadcast and multicast go over loopback
# and reach only this machine's own processes.
exec unshare -n sh -c 'ip link set lo up && ip link set lo multicast on && ip route add default dev lo && exec "$@"' lan "$@"
