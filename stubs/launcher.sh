#!/usr/bin/env bash
# Stand-in for the game launcher, which can't be had here: it only records that it was started, and where.
echo "launcher started in $(pwd)" >> launcher.log
