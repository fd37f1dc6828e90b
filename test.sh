#!/usr/bin/env bash
# Starts Azurite's table service from npm on 127.0.0.1:10002, runs the tests against it, then stops it.
cd "$(dirname "$0")"
[ -x node_modules/.bin/azurite-table ] || npm install --no-save azurite@3.37.0 || exit 1
node_modules/.bin/azurite-table --inMemoryPersistence --tableHost 127.0.0.1 > /dev/null &
pid=$!
for i in $(seq 60); do (echo > /dev/tcp/127.0.0.1/10002) 2> /dev/null && break; sleep 1; done
dotnet test tests
status=$?
kill $pid
exit $status
