#!/bin/sh
# Inicia o telefone com os stand-ins: o kamailio de stubs/kamailio (PBX em 127.0.0.1:5080, ramais
# 201-203), o stand-in do serviço IxleRixSvc (painel logado como ana, que recebe o ramal 201) e o
# programa; sem DISPLAY, o programa roda no xvfb-run. Ctrl+C (ou fechar pelo menu) para tudo.
#   stubs/start.sh [/tray] [/page:N] [número | tel:... | sip:... | callto:...]
#   EXT=202 stubs/start.sh   segundo telefone, ramal 202 (senha202), com pasta e porta SIP próprias e
#                            sem serviço, para ser a outra ponta (o kamailio já tem de estar rodando)
# Linhas para o serviço (aviso, logout, reclassificar, ...; "help" lista): echo help > $RUN/svc.in
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
RUN=${RUN:-${TMPDIR:-/tmp}/ixlerix-run}
mkdir -p "$RUN"
dotnet build -nologo -v q "$ROOT/src/IxleRix.csproj" >/dev/null
export MONO_IOMAP=all
PIDS=""
trap 'kill $PIDS 2>/dev/null' EXIT
trap 'exit 130' INT TERM

if [ -z "$EXT" ]; then
    sh "$ROOT/stubs/kamailio/start.sh" -b "$RUN/kamailio"
    PIDS=$(cat "$RUN/kamailio/kamailio.pid")
    dotnet build -nologo -v q "$ROOT/stubs/IxleRixSvc/IxleRixSvc.csproj" >/dev/null
    [ -f "$RUN/painel.json" ] || cp "$ROOT/stubs/IxleRixSvc/painel.json" "$RUN/painel.json"
    # as pipes do serviço e do telefone ficam na pasta temporária: uma só para os dois
    export TMPDIR="$RUN/tmp" XDG_CONFIG_HOME="$RUN/phone"
    mkdir -p "$TMPDIR"
    rm -f "$RUN/svc.in"
    mkfifo "$RUN/svc.in"
    exec 3<>"$RUN/svc.in"
    mono "$ROOT/stubs/IxleRixSvc/bin/Debug/net48/IxleRixSvc.exe" "$RUN/painel.json" <"$RUN/svc.in" >"$RUN/svc.log" 2>&1 &
    PIDS="$PIDS $!"
    echo "serviço: dados em $RUN/painel.json, saída em $RUN/svc.log, linhas em $RUN/svc.in"
else
    export TMPDIR="$RUN/tmp-$EXT" XDG_CONFIG_HOME="$RUN/phone-$EXT"
    SETTINGS="$XDG_CONFIG_HOME/RalvimexSip Domain/settings.json"
    mkdir -p "$TMPDIR" "$(dirname "$SETTINGS")"
    [ -f "$SETTINGS" ] || cat >"$SETTINGS" <<EOF
{ "Accounts": [ { "Username": "$EXT", "Password": "senha$EXT", "Server": "127.0.0.1:5080" } ],
  "SipPort": $((5060 + EXT - 200)), "RtpPortStart": $((20000 + (EXT - 200) * 100)), "RtpPortEnd": $((20099 + (EXT - 200) * 100)),
  "WindowX": $((40 + (EXT - 202) * 60)), "WindowY": $((40 + (EXT - 202) * 60)) }
EOF
fi

if [ -n "$DISPLAY" ]; then
    mono "$ROOT/src/bin/Debug/net48/IxleRix.exe" "$@"
else
    xvfb-run -a -s "-screen 0 1280x800x24" mono "$ROOT/src/bin/Debug/net48/IxleRix.exe" "$@"
fi
