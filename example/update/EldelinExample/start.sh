#!/bin/sh
# The example's update script: it only prints what it was given.
echo "start.sh was given: $*"
