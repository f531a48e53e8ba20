#!/bin/sh
# Stand-in installer for the catalogue stand-in: "/S" writes the uninstall key of Seven Archiver 24.08 into the
# registry stand-in (Global.DataPath/Registry, two folders above Downloads/sevenzip/), "/uninstall" removes it.
key="$(dirname "$0")/../../Registry/SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall/sevenzip"
case "$1" in
  /S) mkdir -p "$key" && printf '{"DisplayName": "Seven Archiver", "DisplayVersion": "24.08"}' > "$key/values.json" ;;
  /uninstall) rm -rf "$key" ;;
  *) echo "usage: $0 /S|/uninstall" >&2; exit 2 ;;
esac
