#!/bin/sh
# Stands in for a web browser where there is none: point BROWSER at this file. It fetches the page it is
# given and follows redirects; on the stand-in's sign-in page it answers as the user STUB_BROWSER_USER
# (default Alice), so the launcher's loopback redirect completes. STUB_BROWSER_USER=- leaves the sign-in
# waiting (the page is only fetched), as a user who has not answered yet. Pages go to stdout.
url="$1"
user="${STUB_BROWSER_USER:-Alice}"
case "$url" in
  */protocol/openid-connect/auth\?*) [ "$user" != "-" ] && url="$url&user=$user" ;;
esac
exec curl -sSL "$url"
