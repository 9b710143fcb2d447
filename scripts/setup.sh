#!/usr/bin/env bash
# Installs the Debian packages the back end runs on: Mono's ASP.NET FastCGI server, nginx, MariaDB,
# libgdiplus (thumbnails) and a CJK font (PDF export); poppler-utils lets the tests read exported PDF text.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get install -y -q mono-fastcgi-server4 nginx mariadb-server libgdiplus fonts-wqy-microhei curl poppler-utils
