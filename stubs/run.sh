#!/usr/bin/env bash
# Runs MhxyShout against the stand-in service of stubs/PriceService on a loopback port:
#   bash stubs/run.sh start   builds, starts the service and the program with a seeded user's token
#   bash stubs/run.sh test    builds, starts the service, runs the tests under Xvfb, stops the service
# The port is PRICE_SERVICE_PORT (default 5087). The program's settings are pointed at the service
# by the MhxyShout.local.config that this script writes beside the program and the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
mode=${1:-start}
port=${PRICE_SERVICE_PORT:-5087}

dotnet build stubs/PriceService -c Release -o stubs/PriceService/bin/out --nologo -v q
dotnet stubs/PriceService/bin/out/PriceService.dll "$port" > stubs/PriceService/bin/service.log 2>&1 &
service=$!
trap 'kill $service 2>/dev/null || true' EXIT
for _ in $(seq 1 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.2
done

settings() {
    cat > "$1/MhxyShout.local.config" <<XML
<appSettings>
  <add key="ApiBaseUrl" value="http://127.0.0.1:$port/tt-price-query-api" />
  <add key="ImSocketUrl" value="ws://127.0.0.1:$port/tt-price-query-api/im/ws/" />
  <add key="SiteUrl" value="http://127.0.0.1:$port" />
</appSettings>
XML
}

if [ "$mode" = test ]; then
    # The tests keep their drafts and settings in a folder of their own.
    export XDG_DATA_HOME
    XDG_DATA_HOME=$(mktemp -d)
    dotnet build tests/MhxyShout.Tests --nologo -v q
    settings tests/MhxyShout.Tests/bin/Debug/net48
    xvfb-run -a dotnet test tests/MhxyShout.Tests --no-build --nologo
else
    dotnet build src --nologo -v q
    settings src/bin/Debug/net48
    mono src/bin/Debug/net48/MhxyShout.exe "${TOKEN:-seller-token}"
fi
