#!/usr/bin/env bash
# Starts the farm on this machine: builds, starts MariaDB (the task store), and the IIS stand-in
# serving the content web application (8080), Central Administration (8081) and the conversion
# service (32843), all on loopback. Settings live in farm/env.sh; `./sp.sh Verb-Noun -Param value`
# then runs a cmdlet against the same farm. Stop with: pkill -f IISHost.exe
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
hive=$root/001_Evviria/hive
mkdir -p farm
cat > farm/env.sh <<ENV
export MONO_IOMAP=all
export SHAREPOINT_HIVE=$hive
export SHAREPOINT_FARM=$root/farm/store
export SHAREPOINT_WEBAPP_URL=http://localhost:8080/
export SHAREPOINT_CA_URL=http://localhost:8081/
export SHAREPOINT_SERVICES_URL=http://localhost:32843/
export COMADMIN_CATALOG=$root/farm/complus.xml
ENV
. farm/env.sh
[ "${NO_BUILD:-}" ] || dotnet build Evviria.sln -v q -nologo >/dev/null
bash .ci/mariadb.sh
# Windows paths in settings (e.g. the conversion cache C:\EvviriaWebReaderCache\) land under farm/.
host() { (cd farm; setsid env "ProgramFiles(x86)=$root/farm/ProgramFiles" MONO_TRACE_LISTENER=Console.Out mono "$hive/BIN/IISHost.exe" "$@" </dev/null >>iis-$2.log 2>&1 &) }
host --port 8080 --app /_layouts/Evviria.WebReader.Sharepoint="$hive/TEMPLATE/Layouts/Evviria.WebReader.Sharepoint"
host --port 8081 --app /_admin="$hive/TEMPLATE/ADMIN" --app /_layouts/Evviria.WebReader.Sharepoint="$hive/TEMPLATE/Layouts/Evviria.WebReader.Sharepoint"
host --port 32843 --svc /EvviriaWebReaderService/EvviriaWebReaderService.svc="$hive/WebServices/EvviriaWebReaderService/EvviriaWebReaderService.svc"
echo "Farm started: content http://localhost:8080/, Central Administration http://localhost:8081/, logs in farm/"
