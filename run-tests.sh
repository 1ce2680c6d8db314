#!/usr/bin/env bash
# Installs what the project needs (as root, on Debian), builds the solution, starts the cloud
# stand-in and runs the tests under Mono. On a machine that is not x86_64 only the tests that
# need no database run, since the SQLite native library ships for linux-x64 only.
set -euo pipefail
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive MONO_IOMAP=all
apt-get update
apt-get install -y --no-install-recommends mono-complete xvfb xauth ca-certificates ca-certificates-mono openssl curl
dotnet build TORBETOR.slnx
filter=()
if [ "$(uname -m)" != x86_64 ]; then
  echo "SQLite.Interop.dll ships for linux-x64 only: running only the tests that need no database"
  filter=(--filter "Category!=Database")
fi
bash stubs/cloud-standin.sh start
trap 'bash stubs/cloud-standin.sh stop' EXIT
xvfb-run -a dotnet test TORBETOR.slnx --no-build "${filter[@]}"
