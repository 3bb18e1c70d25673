#!/bin/bash
# Builds the tests, then runs each test class in a test host of its own: Mono's WinForms keeps
# state (windows, their threads, the X connection) between the tests of one process.
cd "$(dirname "$0")/.."
dotnet build tests/Opencart_Pazaryeri_Entegrasyonu.Tests.csproj -nologo -v q -clp:ErrorsOnly || exit 1
passed=0; failed=0
for c in $(grep -hoE "^\s*public (sealed )?class [A-Za-z0-9_]+Tests\b" tests/*.cs | awk '{print $NF}' | sort -u); do
  grep -q "Compile Remove=\"$c.cs\"" tests/Opencart_Pazaryeri_Entegrasyonu.Tests.csproj && continue
  # A test host that Mono leaves hung or crashed before any result (seen rarely at the start of a
  # WinForms test host) is started once more; a failed test is not.
  for try in 1 2; do
    out=$(dotnet test tests/Opencart_Pazaryeri_Entegrasyonu.Tests.csproj --no-build --filter "FullyQualifiedName~$c." --blame-hang-timeout 5m 2>&1)
    echo "$out" | grep -qE "Passed!|Failed!" && break
  done
  # A failed test's message and the first lines of its stack follow its name.
  echo "$out" | awk '/^[[:space:]]+(Passed|Failed) |Passed!|Failed!|aborted/ { n = 0; print; next }
    /^[[:space:]]+Error Message:/ { n = 99 } /^[[:space:]]+Stack Trace:/ { n = 5 } n-- > 0' | sed "s/^/[$c] /"
  p=$(echo "$out" | grep -oE "Passed: +[0-9]+" | grep -oE "[0-9]+" | tail -1); f=$(echo "$out" | grep -oE "Failed: +[0-9]+" | grep -oE "[0-9]+" | tail -1)
  passed=$((passed + ${p:-0})); failed=$((failed + ${f:-0}))
  echo "$out" | grep -qE "Passed!" || [ "${f:-0}" != 0 ] || failed=$((failed + 1))
  # A host that hangs or crashes after some results leaves the rest of the class unrun.
  echo "$out" | grep -qE "Passed!|Failed!" && echo "$out" | grep -q "aborted" && failed=$((failed + 1))
done
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
