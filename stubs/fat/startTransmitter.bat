# Stand-in for the transmitter's start script: says that it started, and where, then exits.
echo "transmitter stand-in started in $(pwd)"
