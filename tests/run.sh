#!/usr/bin/env bash
# Builds everything and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
paquetes=()
command -v mono >/dev/null || paquetes+=(mono-devel)
if [ ${#paquetes[@]} -gt 0 ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y "${paquetes[@]}"
fi
export MONO_IOMAP=all
dotnet build examples/EjemploCorreo
dotnet test tests/Modulo.Tests
