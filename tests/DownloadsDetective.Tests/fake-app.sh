#!/bin/sh
# Stands in for DownloadsDetective.exe when the host tests run it: answers --browser-prompt the way
# BrowserFilenamePromptWindow writes its result, and --move-download the way App's move request does.
case "$1" in
  --browser-prompt)
    printf '{"accepted":true,"domain":"%s","canonicalName":"%s","fileName":"%s"}' "$2" "$3" "$FAKE_PROMPT_NAME" > "$4" ;;
  --move-download)
    mv "$2" "$FAKE_MOVE_DESTINATION/" && printf '{"moved":true,"error":null}' > "$4" ;;
esac
