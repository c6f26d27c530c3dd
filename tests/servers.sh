#!/usr/bin/env bash
# Test servers on 127.0.0.1 for the protocol tabs (see ../shared/notes/servers.md), used by
# tests/run.sh (and so by .ci/run) and by hand.
#   tests/servers.sh install   installs what is missing (apt) and the test account
#   tests/servers.sh start     install, then start every server that is not running yet
#   tests/servers.sh stop      stops what start started
# Idempotent. Account: tester / segredo-teste1. Ports: ssh 2222, telnet 2323, vnc 5921
# (password segredo1), ftp 2121, ftps (explicit) 2122, rdp 3389, http 8000, and the Gestão 360
# stand-in (stubs/Gestao360) on 5360.
set -euo pipefail

STATE=${RENVENEX_SERVERS:-/tmp/renvenex-servers}
USER_NAME=tester
USER_PASSWORD=segredo-teste1
VNC_PASSWORD=segredo1
PACKAGES=(openssh-server inetutils-telnetd inetutils-inetd tigervnc-standalone-server tigervnc-tools
  x11-apps xterm vsftpd ssl-cert xrdp xvfb xauth xdg-utils libgtk-3-0 libglib2.0-bin)

install() {
  local missing=() freerdp=""
  for p in "${PACKAGES[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
  if ! dpkg -s freerdp3-x11 >/dev/null 2>&1; then
    if ! grep -rqs bookworm-backports /etc/apt/sources.list /etc/apt/sources.list.d; then
      local uri
      uri=$(awk '/^URIs:/{print $2; exit}' /etc/apt/sources.list.d/debian.sources)
      printf 'Types: deb\nURIs: %s\nSuites: bookworm-backports\nComponents: main\nSigned-By: /usr/share/keyrings/debian-archive-keyring.gpg\n' \
        "$uri" > /etc/apt/sources.list.d/backports.sources
    fi
    freerdp=freerdp3-x11
  fi
  if [ ${#missing[@]} -gt 0 ] || [ -n "$freerdp" ]; then
    export DEBIAN_FRONTEND=noninteractive
    # Another apt may be running (a hand install): wait for its lock.
    local apt=(apt-get -o DPkg::Lock::Timeout=600)
    "${apt[@]}" update -qq
    [ ${#missing[@]} -eq 0 ] || "${apt[@]}" install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
    [ -z "$freerdp" ] || "${apt[@]}" install -y -qq --no-install-recommends -t bookworm-backports "$freerdp" >/dev/null
  fi
  id "$USER_NAME" >/dev/null 2>&1 || useradd -m -s /bin/bash "$USER_NAME"
  echo "$USER_NAME:$USER_PASSWORD" | chpasswd
}

running() { [ -f "$STATE/$1.pid" ] && kill -0 "$(cat "$STATE/$1.pid")" 2>/dev/null; }

wait_port() {
  for _ in $(seq 1 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.1
  done
  echo "servers.sh: nothing listening on 127.0.0.1:$1" >&2
  return 1
}

start_ssh() {
  running sshd && return 0
  mkdir -p /run/sshd
  [ -f /etc/ssh/ssh_host_ed25519_key ] || ssh-keygen -A >/dev/null
  /usr/sbin/sshd -p 2222 -o ListenAddress=127.0.0.1 -o PasswordAuthentication=yes \
    -o KbdInteractiveAuthentication=yes -o PidFile="$STATE/sshd.pid"
  wait_port 2222
}

start_telnet() {
  running inetd && return 0
  echo "127.0.0.1:2323 stream tcp nowait root /usr/sbin/telnetd telnetd" > "$STATE/inetd.conf"
  /usr/sbin/inetutils-inetd -d "$STATE/inetd.conf" >"$STATE/inetd.log" 2>&1 &
  echo $! > "$STATE/inetd.pid"
  wait_port 2323
}

start_vnc() {
  running xvnc && return 0
  # A display left behind by a killed server keeps its lock file.
  if [ -f /tmp/.X21-lock ] && ! kill -0 "$(tr -d ' ' < /tmp/.X21-lock)" 2>/dev/null; then
    rm -f /tmp/.X21-lock /tmp/.X11-unix/X21
  fi
  printf '%s\n' "$VNC_PASSWORD" | tigervncpasswd -f > "$STATE/vncpasswd"
  Xvnc :21 -rfbport 5921 -localhost -SecurityTypes VncAuth -rfbauth "$STATE/vncpasswd" \
    -geometry 800x600 -depth 24 >"$STATE/xvnc.log" 2>&1 &
  echo $! > "$STATE/xvnc.pid"
  wait_port 5921
  DISPLAY=:21 xterm -geometry 80x24+10+10 >/dev/null 2>&1 &
  echo $! > "$STATE/xterm.pid"
}

vsftpd_conf() {
  cat <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$1
local_enable=YES
write_enable=YES
anonymous_enable=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=$2
pasv_max_port=$3
secure_chroot_dir=/var/run/vsftpd/empty
background=NO
seccomp_sandbox=NO
CONF
}

start_ftp() {
  mkdir -p /var/run/vsftpd/empty
  if ! running vsftpd; then
    vsftpd_conf 2121 40000 40049 > "$STATE/vsftpd.conf"
    /usr/sbin/vsftpd "$STATE/vsftpd.conf" >"$STATE/vsftpd.log" 2>&1 &
    echo $! > "$STATE/vsftpd.pid"
  fi
  if ! running vsftpds; then
    { vsftpd_conf 2122 40050 40099
      echo "ssl_enable=YES"
      echo "require_ssl_reuse=NO"
      echo "rsa_cert_file=/etc/ssl/certs/ssl-cert-snakeoil.pem"
      echo "rsa_private_key_file=/etc/ssl/private/ssl-cert-snakeoil.key"; } > "$STATE/vsftpds.conf"
    /usr/sbin/vsftpd "$STATE/vsftpds.conf" >"$STATE/vsftpds.log" 2>&1 &
    echo $! > "$STATE/vsftpds.pid"
  fi
  wait_port 2121
  wait_port 2122
}

start_rdp() {
  running xrdp && return 0
  # Only the first port= (the listener in [Globals]); the session sections keep theirs.
  sed -e '0,/^port=/s|^port=.*|port=tcp://127.0.0.1:3389|' -e 's|^#\?autorun=.*|autorun=Xvnc|' \
    /etc/xrdp/xrdp.ini > "$STATE/xrdp.ini"
  grep -q '^autorun=' "$STATE/xrdp.ini" || sed -i 's|^\[Globals\]|[Globals]\nautorun=Xvnc|' "$STATE/xrdp.ini"
  cp "$STATE/xrdp.ini" /etc/xrdp/xrdp.ini
  /usr/sbin/xrdp-sesman -n >"$STATE/sesman.log" 2>&1 &
  echo $! > "$STATE/sesman.pid"
  /usr/sbin/xrdp -n >"$STATE/xrdp.log" 2>&1 &
  echo $! > "$STATE/xrdp.pid"
  wait_port 3389
}

start_http() {
  running http && return 0
  mkdir -p "$STATE/site"
  printf '<!doctype html><title>RenveNex</title><h1>Olá do servidor de teste</h1>\n' > "$STATE/site/index.html"
  python3 -m http.server 8000 --bind 127.0.0.1 -d "$STATE/site" >"$STATE/http.log" 2>&1 &
  echo $! > "$STATE/http.pid"
  wait_port 8000
}

start_gestao360() {
  running gestao360 && return 0
  dotnet build stubs/Gestao360 -nologo -v q -o "$STATE/gestao360" >"$STATE/gestao360-build.log" 2>&1
  dotnet "$STATE/gestao360/Gestao360.Stub.dll" --urls http://127.0.0.1:5360 >"$STATE/gestao360.log" 2>&1 &
  echo $! > "$STATE/gestao360.pid"
  wait_port 5360
}

stop() {
  [ -d "$STATE" ] || return 0
  for pidfile in "$STATE"/*.pid; do
    [ -f "$pidfile" ] || continue
    kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -f "$pidfile"
  done
}

case "${1:-}" in
  install) install ;;
  start)
    install
    mkdir -p "$STATE"
    start_ssh; start_telnet; start_vnc; start_ftp; start_rdp; start_http; start_gestao360 ;;
  stop) stop ;;
  *) echo "usage: $0 install|start|stop" >&2; exit 2 ;;
esac
