#!/bin/sh
# Stand-in installer for the catalogue stand-in: "/install" writes the uninstall key of Notepad Plus 8.6.2 into the
# registry stand-in (Global.DataPath/Registry, two folders above Downloads/notepadpp/), "/uninstall" removes it.
key="$(dirname "$0")/../../Registry/SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall/notepadpp"
case "$1" in
  /install) mkdir -p "$key" && printf '{"DisplayName": "Notepad Plus", "DisplayVersion": "8.6.2"}' > "$key/values.json" ;;
  /uninstall) rm -rf "$key" ;;
  *) echo "usage: $0 /install|/uninstall" >&2; exit 2 ;;
esac
