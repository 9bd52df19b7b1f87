#!/bin/sh
echo "Manager 2.1.0-beta.1 installer stand-in: nothing to install"
