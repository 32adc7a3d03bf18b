#!/usr/bin/env bash
# Builds the solution and runs every test under Mono, with Mono's registry (HKLM and HKCU) in a
# temporary folder and an X display from xvfb-run for the Windows Forms tests.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
dotnet build DorriLor.sln
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
MONO_REGISTRY_PATH="$tmp/machine" HOME="$tmp/home" xvfb-run -a dotnet test DorriLor.sln --no-build "$@"
