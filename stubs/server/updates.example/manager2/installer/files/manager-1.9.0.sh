#!/bin/sh
echo "Manager 1.9.0 installer stand-in: nothing to install"
