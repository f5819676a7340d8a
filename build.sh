#!/usr/bin/env bash
# Builds the installer (out/bin), the update server stand-in (out/updateserver) and the payload it
# serves (out/payload: the stand-in pages, configuration and programs, and the Visual C++
# stand-in). "./build.sh test" then builds and runs the tests.
set -euo pipefail
cd "$(dirname "$0")"
OUT="$PWD/out"

dotnet build src/LansaTiaInstaller.csproj -c Release -o "$OUT/bin" -nologo -v q

mkdir -p "$OUT/updateserver" "$OUT/obj"
mcs -nologo -out:"$OUT/updateserver/UpdateServer.exe" -r:System.IO.Compression.dll stubs/UpdateServer.cs

# The payload: the committed pages and configuration, and the stand-in programs (a .NET launcher
# X.exe carrying the real program's version, and the native helper X it execs).
P="$OUT/payload"
rm -rf "$P"
cp -r stubs/payload "$P"
gcc -O2 -Wall -o "$OUT/obj/helper" stubs/programs/helper.c
PHP_VERSION=$(php -r 'echo PHP_MAJOR_VERSION, ".", PHP_MINOR_VERSION, ".", PHP_RELEASE_VERSION, ".0";')
MARIADB_VERSION=$(/usr/sbin/mariadbd --version | grep -o '[0-9]*\.[0-9]*\.[0-9]*' | head -n 1).0
for version in "$PHP_VERSION" "$MARIADB_VERSION" 1.0.0.0; do
    echo "[assembly: System.Reflection.AssemblyFileVersion(\"$version\")]" > "$OUT/obj/version.cs"
    mcs -nologo -out:"$OUT/obj/launcher-$version.exe" stubs/programs/Launcher.cs "$OUT/obj/version.cs"
done
program() { # program FOLDER NAME VERSION
    mkdir -p "$1"
    cp "$OUT/obj/launcher-$3.exe" "$1/$2.exe"
    cp "$OUT/obj/helper" "$1/$2"
}
program "$P/server/httpd/bin" httpd "$PHP_VERSION"
for name in mysqld mysql mysqldump mysqladmin mysql_install_db; do
    program "$P/server/mariadb-10.4.12-win32/bin" "$name" "$MARIADB_VERSION"
done
program "$P/server/php" php "$PHP_VERSION"
program "$P/client/client" "LansaTia Client" 1.0.0.0
for sub in server client clientservice; do
    program "$P/$sub/clientservice" "LansaTia Client Service" 1.0.0.0
    cp stubs/payload/clientservice/clientservice/index.php "$P/$sub/clientservice/"
done
mkdir -p "$P/vc"
mcs -nologo -platform:x64 -out:"$P/vc/vc_redist.x64.exe" stubs/programs/VCRedist.cs
mcs -nologo -platform:x86 -define:X86 -out:"$P/vc/vc_redist.x86.exe" stubs/programs/VCRedist.cs

if [ "${1:-}" = test ]; then
    dotnet build tests/LansaTia.Tests.csproj -c Release -o "$OUT/tests" -nologo -v q
    RUNNER="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
    if [ -z "${DISPLAY:-}" ]; then
        export DISPLAY=:98
        [ -e /tmp/.X11-unix/X98 ] || { Xvfb :98 -screen 0 1280x1024x24 > /dev/null 2>&1 & sleep 1; }
    fi
    # The tests' own registry writes (Mono keeps the registry under the home folder) go to a
    # home folder of their own.
    HOME="$(mktemp -d)" MONO_IOMAP=all mono "$RUNNER" "$OUT/tests/LansaTia.Tests.dll" -parallel none -noshadow
fi
