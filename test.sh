#!/bin/bash
# Builds every part that is in the build and runs the tests under Mono.
# Last line: "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build stubs/MediaServer/MediaServer.csproj -nologo -v q || exit 1
dotnet build tests/FenviVo.Tests.csproj -nologo -v q || exit 1
out=bin/test-results.xml
timeout 1800 xvfb-run -a mono bin/xunit/xunit.console.exe bin/FenviVo.Tests.dll -noappdomain -parallel none -xml "$out"
rc=$?
if [ ! -f "$out" ]; then echo "0 passed, 1 failed"; exit 1; fi
total=$(grep -o '<assembly [^>]*' "$out" | grep -o ' total="[0-9]*"' | grep -o '[0-9]*')
failed=$(grep -o '<assembly [^>]*' "$out" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')
errors=$(grep -o '<assembly [^>]*' "$out" | grep -o ' errors="[0-9]*"' | grep -o '[0-9]*')
skipped=$(grep -o '<assembly [^>]*' "$out" | grep -o ' skipped="[0-9]*"' | grep -o '[0-9]*')
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ]
