#!/bin/sh
# Stand-in for the game executable: it leaves a trace beside itself and says so.
date > "$(dirname "$0")/jeu-lance.txt"
echo "Belvoro (jeu de demonstration) lance."
