#!/bin/sh
# Stand-in for the game: says that it started and in which folder, and writes
# that line to started.txt in its working folder.
echo "Game started in $(pwd)" | tee started.txt
