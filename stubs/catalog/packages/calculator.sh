#!/bin/sh
# Stand-in AppX installer for the catalogue stand-in: "/install" lists Example.Calculator 11.2.0.0
# in the AppX stand-in (Global.DataPath/AppxPackages.json, two folders above Downloads/calculator/),
# "/uninstall" empties that list.
list="$(dirname "$0")/../../AppxPackages.json"
case "$1" in
  /install) printf '[{"Name": "Example.Calculator", "Version": "11.2.0.0"}]' > "$list" ;;
  /uninstall) printf '[]' > "$list" ;;
  *) echo "usage: $0 /install|/uninstall" >&2; exit 2 ;;
esac
