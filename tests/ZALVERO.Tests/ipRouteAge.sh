#!/bin/sh
# snmpd "pass" handler for ipRouteAge: answers 0 (age unknown) for a GET of any route.
test "$1" = -g && printf '%s\ninteger\n0\n' "$2"
