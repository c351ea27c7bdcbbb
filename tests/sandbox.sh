#!/usr/bin/env bash
# sandbox.sh DIR COMMAND...: runs COMMAND with a registry store, machine.config and services file
# of its own under DIR (made on first use), so that the machine's own are never touched.
set -e
dir=$(mkdir -p "$1" && cd "$1" && pwd); shift
[ -d "$dir/etc/mono" ] || { mkdir -p "$dir/etc" && cp -r /etc/mono "$dir/etc/"; }
mkdir -p "$dir/registry" "$dir/windows/System32/drivers/etc"
export MONO_CFG_DIR="$dir/etc" MONO_REGISTRY_PATH="$dir/registry" windir="$dir/windows"
exec "$@"
