#!/usr/bin/env bash
# Builds libgtk-4.so.1, the stand-in for GTK 4.10's GtkFileDialog / GtkUriLauncher (see README.md):
# gtk4-compat.c over Debian's GTK 4.8, needing the real libgtk by absolute path, under its own soname.
set -euo pipefail
cd "$(dirname "$0")"
real=$(readlink -f "$(pkg-config --variable=libdir gtk4)/libgtk-4.so.1")
gcc -shared -fPIC -O2 -Wall -Wl,-soname,libgtk4-compat.so.1 -o libgtk-4.so.1.tmp gtk4-compat.c $(pkg-config --cflags --libs gtk4)
patchelf --replace-needed libgtk-4.so.1 "$real" libgtk-4.so.1.tmp
mv -f libgtk-4.so.1.tmp libgtk-4.so.1
