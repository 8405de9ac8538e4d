#!/bin/bash
# Compile la solution puis lance les tests xunit sous mono.
# La base de test : MAGASIN_DB (chaîne de connexion Npgsql), posée par .ci/run.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build Magasin.slnx -c Debug -v q -nologo || exit 1
RUNNER=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
export MONO_IOMAP=all
# Les tests de fenêtres veulent un écran X : xvfb-run en donne un quand il n'y en a pas.
XVFB=""
[ -z "${DISPLAY:-}" ] && command -v xvfb-run >/dev/null && XVFB="xvfb-run -a"
out=$(mktemp)
$XVFB mono "$RUNNER" tests/bin/Debug/net48/Magasin.Tests.dll -parallel none "$@" 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
total=$(grep -oE 'Total: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
failed=$(grep -oE 'Failed: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
errors=$(grep -oE 'Errors: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
skipped=$(grep -oE 'Skipped: [0-9]+' "$out" | tail -1 | grep -oE '[0-9]+')
rm -f "$out"
total=${total:-0}; failed=${failed:-0}; errors=${errors:-0}; skipped=${skipped:-0}
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed, $skipped skipped"
[ "$total" -gt 0 ] || exit 1
exit $rc
