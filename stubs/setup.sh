#!/usr/bin/env bash
# Sets up the stand-ins for running SolvoTor Desktop on Linux (Mono + Xvfb). Safe to run again.
# - Portal + WhatsApp Web stand-in: stubs/portal/server.py, HTTPS on 127.0.0.1:443, /etc/hosts lines,
#   a local CA (trusted by Mono via `cert-sync --user`) and server cert.
# - Installer stand-in: stubs/installer/Installer.cs -> www/portal.example/app/solvotor/SolvoTor-Setup.exe,
#   plus latest.json next to it (sha256 computed from that file).
# - Printer: cupsd + cups-pdf queue "PDF" (default queue).
# - Registry: InstallDir under HKCU\Software\SolvoTor in Mono's registry (as the Windows installer would).
# Settings (env): SOLVOTOR_LATEST_VERSION (9.0.0), SOLVOTOR_INSTALL_DIR (<repo>/src/bin/Debug/net48),
#   PORTAL_BIND (127.0.0.1), PORTAL_PORT (443). Needs root (/etc/hosts, cupsd). Does not install packages.
set -euo pipefail

STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
REPO="$(dirname "$STUBS")"
STATE="$STUBS/.state"
APPDIR="$STUBS/portal/www/portal.example/app/solvotor"
VERSION="${SOLVOTOR_LATEST_VERSION:-9.0.0}"
INSTALL_DIR="$(realpath -m "${SOLVOTOR_INSTALL_DIR:-$REPO/src/bin/Debug/net48}")"
PORT="${PORTAL_PORT:-443}"
export PORTAL_BIND="${PORTAL_BIND:-127.0.0.1}" PORTAL_PORT="$PORT"
HOSTPORT=""; [ "$PORT" = 443 ] || HOSTPORT=":$PORT"

say() { echo "setup: $*"; }
die() { echo "setup: ERROR: $*" >&2; exit 1; }
# wait_for <seconds> <command...>: retry until the command succeeds
wait_for() { local end=$((SECONDS + $1)); shift; until "$@" >/dev/null 2>&1; do [ $SECONDS -lt $end ] || return 1; sleep 0.5; done; }

for tool in python3 openssl curl sha256sum mono mcs cert-sync lpadmin lpstat lp cupsenable cupsaccept pdftotext; do
  command -v "$tool" >/dev/null || die "'$tool' is missing (packages: mono-complete, printer-driver-cups-pdf, poppler-utils, curl, openssl, python3)"
done
[ -x /usr/sbin/cupsd ] || die "/usr/sbin/cupsd is missing (package cups)"
PPD=/usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
[ -f "$PPD" ] || die "$PPD is missing (package printer-driver-cups-pdf)"
mkdir -p "$STATE" "$APPDIR"

# --- /etc/hosts ---------------------------------------------------------------------------------
for h in portal.example web.whatsapp.com; do
  if ! grep -qE "^127\.0\.0\.1[[:space:]]+(.*[[:space:]])?${h//./\\.}([[:space:]]|$)" /etc/hosts; then
    [ -w /etc/hosts ] || die "cannot write /etc/hosts (run as root)"
    echo "127.0.0.1 $h" >> /etc/hosts; say "added '127.0.0.1 $h' to /etc/hosts"
  fi
done

# --- local CA and server certificate (made once) ---------------------------------------------------
if [ ! -f "$STATE/server.pem" ] || [ ! -f "$STATE/ca.pem" ]; then
  say "making local CA and server certificate in $STATE"
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -subj "/CN=SolvoTor Stand-in Local CA $(date +%s)" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$STATE/ca.key" -out "$STATE/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=portal.example" \
    -keyout "$STATE/server.key" -out "$STATE/server.csr" 2>/dev/null
  printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
    "extendedKeyUsage=serverAuth" "subjectAltName=DNS:portal.example,DNS:web.whatsapp.com,DNS:*.whatsapp.com" \
    > "$STATE/server.ext"
  openssl x509 -req -sha256 -days 825 -in "$STATE/server.csr" -CA "$STATE/ca.pem" -CAkey "$STATE/ca.key" \
    -CAcreateserial -extfile "$STATE/server.ext" -out "$STATE/server.pem" 2>/dev/null
fi
# Mono only trusts its own store (~/.config/.mono/new-certs); add the CA there. Its name is new
# each time: cert-sync does not take a CA whose name is already in the store.
cert-sync --quiet --user "$STATE/ca.pem" >/dev/null

# --- installer stand-in and latest.json --------------------------------------------------------------
EXE="$APPDIR/SolvoTor-Setup.exe"
if [ ! -f "$EXE" ] || [ "$STUBS/installer/Installer.cs" -nt "$EXE" ]; then
  mcs -nologo -out:"$EXE" "$STUBS/installer/Installer.cs"
fi
SOLVOTOR_LATEST_VERSION="$VERSION" python3 - "$EXE" "$APPDIR/latest.json" <<'PY'
import hashlib, json, os, sys
exe, out = sys.argv[1], sys.argv[2]
with open(exe, "rb") as f:
    sha = hashlib.sha256(f.read()).hexdigest()
notes = "\n".join([
    "Novidades desta versão:",
    "- Impressão de cupons mais rápida",
    "* Zoom lembrado entre sessões",
    "1. Correção no download de relatórios",
    "2. Melhorias no WhatsApp Web",
    "Obrigado por usar o SolvoTor!"])
data = {"version": os.environ["SOLVOTOR_LATEST_VERSION"],
        "url": "https://portal.example/app/solvotor/SolvoTor-Setup.exe",
        "sha256": sha, "notes": notes,
        "summary": "Impressão mais rápida e correções gerais."}
tmp = out + ".tmp"
with open(tmp, "w", encoding="utf-8") as f:
    json.dump(data, f, ensure_ascii=False, indent=2)
os.replace(tmp, out)
PY
say "latest.json: version $VERSION"

# --- portal / WhatsApp Web server -------------------------------------------------------------------------
portal_ok() { curl -fsS --max-time 5 --cacert "$STATE/ca.pem" "https://portal.example$HOSTPORT/" -o /dev/null; }
if ! portal_ok 2>/dev/null; then
  # a server we started earlier that no longer answers (e.g. old certificate): stop it first
  old_pid="$(cat "$STATE/server.pid" 2>/dev/null || true)"
  if [ -n "$old_pid" ] && grep -q server.py "/proc/$old_pid/cmdline" 2>/dev/null; then
    kill -TERM "$old_pid"; kill -CONT "$old_pid" 2>/dev/null || true
    wait_for 5 sh -c "! kill -0 $old_pid" || kill -KILL "$old_pid" 2>/dev/null || true
  fi
  say "starting portal server (log: $STATE/server.log)"
  nohup python3 "$STUBS/portal/server.py" >>"$STATE/server.log" 2>&1 </dev/null &
  echo $! > "$STATE/server.pid"
  wait_for 20 portal_ok || { tail -n 20 "$STATE/server.log" >&2; die "portal server does not answer on https://portal.example$HOSTPORT/ (is port $PORT taken?)"; }
fi
curl -fsS --max-time 5 --cacert "$STATE/ca.pem" "https://web.whatsapp.com$HOSTPORT/" -o /dev/null \
  || die "https://web.whatsapp.com$HOSTPORT/ does not answer"
say "portal and WhatsApp Web stand-ins answer"

# --- Mono helpers: TLS check and registry --------------------------------------------------------------
for t in TlsCheck SetInstallDir; do
  if [ ! -f "$STATE/$t.exe" ] || [ "$STUBS/tools/$t.cs" -nt "$STATE/$t.exe" ]; then
    mcs -nologo -r:System.Net.Http.dll -out:"$STATE/$t.exe" "$STUBS/tools/$t.cs"
  fi
done
mono "$STATE/TlsCheck.exe" "https://portal.example$HOSTPORT/" || die "Mono does not trust the portal (cert-sync --user?)"
mono "$STATE/TlsCheck.exe" "https://web.whatsapp.com$HOSTPORT/" || die "Mono does not trust web.whatsapp.com"
# Writes ~/.mono/registry/CurrentUser/software/solvotor/values.xml, keeping other values.
mono "$STATE/SetInstallDir.exe" "$INSTALL_DIR"

# --- CUPS and the cups-pdf queue "PDF" ------------------------------------------------------------------
cups_running() { LC_ALL=C lpstat -r 2>/dev/null | grep -q "is running"; }
if ! cups_running; then
  say "starting cupsd"
  /usr/sbin/cupsd
  wait_for 30 cups_running || die "cupsd does not start (see /var/log/cups/error_log)"
fi
if ! LC_ALL=C lpstat -p PDF >/dev/null 2>&1; then
  lpadmin -p PDF -v cups-pdf:/ -P "$PPD" -D "PDF (cups-pdf)" 2>/dev/null
fi
# Text/PDF jobs go through cups-filters' pdftops; its default (gs ps2write) makes Type 3 fonts whose
# text pdftotext cannot read back. pdftocairo keeps the text. (Mono's PrintDocument sends PostScript
# straight to pstops, so it is not affected.)
lpadmin -p PDF -o pdftops-renderer-default=pdftocairo
cupsenable PDF
cupsaccept PDF
lpadmin -d PDF
# PDFs land in the job owner's ~/PDF (Out ${HOME}/PDF in /etc/cups/cups-pdf.conf; root: /root/PDF).
OUT_DIR="$(getent passwd "$(id -un)" | cut -d: -f6)/PDF"
mkdir -p "$OUT_DIR"
MARK="$STATE/print-mark"; touch "$MARK"; sleep 1
echo "hi from solvotor setup" | lp -d PDF -t solvotor-setup-check >/dev/null
new_pdf() { [ -n "$(find "$OUT_DIR" -maxdepth 1 -name '*.pdf' -newer "$MARK")" ]; }
wait_for 60 new_pdf || die "no PDF appeared in $OUT_DIR (see /var/log/cups/error_log, /var/log/cups/cups-pdf_log)"
PDF_FILE="$(find "$OUT_DIR" -maxdepth 1 -name '*.pdf' -newer "$MARK" | head -n1)"
wait_for 10 sh -c "pdftotext '$PDF_FILE' - | grep -q 'hi from solvotor setup'" || die "$PDF_FILE does not hold the test text"
rm -f "$PDF_FILE" "$MARK"
say "printer PDF is default; test page printed to $OUT_DIR and removed"

say "done. InstallDir=$INSTALL_DIR  latest=$VERSION  portal=https://portal.example$HOSTPORT/"
