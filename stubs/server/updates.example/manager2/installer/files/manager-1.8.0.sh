#!/bin/sh
echo "Manager 1.8.0 installer stand-in: nothing to install"
