#!/bin/sh
# Stand-in for the app's own NSIS uninstaller, "Uninstall SelneTia.exe". Copy it into an install
# folder under that name. It takes the folder from its _?= argument and removes the files under
# it, other than itself, one at a time with a short pause, so that the progress bar moves.
for a; do case $a in _\?=*) dir=${a#_\?=} ;; esac; done
find "$dir" -type f ! -samefile "$0" | while read -r f; do rm -f "$f"; sleep 0.05; done
exit 0
