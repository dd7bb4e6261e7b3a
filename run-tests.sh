#!/usr/bin/env bash
# Builds the whole solution and runs every test with a fresh home and temp folder, so settings,
# the asset library, autosave and updates write nowhere but there.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build App.slnx -nologo -v q

work=$(mktemp -d)
export HOME="$work/home" XDG_CONFIG_HOME="$work/home/.config" TMPDIR="$work/tmp" DOTNET_CLI_HOME="$work/home"
mkdir -p "$XDG_CONFIG_HOME" "$TMPDIR"

dotnet test tests/App.Tests --no-build -nologo
