#!/usr/bin/env bash
# Installs what the tests need, starts the stand-ins and servers on 127.0.0.1, builds and runs all tests.
set -u
cd "$(dirname "$0")"

packages="libgdiplus fonts-dejavu-core"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi

dotnet test tests/PridaRen.Tests
