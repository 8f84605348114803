#!/bin/sh
# Stand-in for the installed program's own record of its version, which Version.cs reads from
# HKEY_CURRENT_USER\SOFTWARE\AllaDex\3dSolarSystem (MajorVersion, MinorVersion).
# Usage: installed-version.sh MAJOR MINOR
# Writes both as int values where Mono's registry keeps that key.
set -e
dir="$HOME/.mono/registry/CurrentUser/software/alladex/3dsolarsystem"
mkdir -p "$dir"
cat > "$dir/values.xml" <<XML
<values>
<value name="MajorVersion" type="int">$1</value>
<value name="MinorVersion" type="int">$2</value>
</values>
XML
