#!/usr/bin/env bash
# Prepares this machine for WeldeVex (Debian, as root); safe to run twice: installs Mono, Xvfb, openbox,
# libgdiplus and the Firebird 3 server where missing, starts Firebird on 127.0.0.1:3050, sets the
# SYSDBA password, creates the database from src/Banco/schema.sql and writes the registry
# settings that FBContexto.getConexao reads (CurrentUser, and the LocalMachine environment "local").
set -euo pipefail
cd "$(dirname "$0")"

BANCO=/var/lib/firebird/3.0/data/weldevex.fdb
SENHA=masterkey
# SENHA and the user sysdba in the hex form that Criptografia.Decripta reads.
SENHA_CRIPTO=5A84AD6082A24AF112D4
USUARIO_CRIPTO=5A8E40F20126D8

faltam=()
for p in mono-devel xvfb xauth openbox libgdiplus firebird3.0-server firebird3.0-utils; do
  dpkg -s "$p" >/dev/null 2>&1 || faltam+=("$p")
done
if [ ${#faltam[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${faltam[@]}"
fi

service firebird3.0 start
for i in $(seq 30); do
  (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break
  sleep 1
done

if ! gsec -user sysdba -password "$SENHA" -display >/dev/null 2>&1; then
  . /etc/firebird/3.0/SYSDBA.password
  gsec -user sysdba -password "$ISC_PASSWORD" -modify sysdba -pw "$SENHA"
  sed -i "s/^ISC_PASSWORD=.*/ISC_PASSWORD=\"$SENHA\"/" /etc/firebird/3.0/SYSDBA.password
fi

if [ ! -f "$BANCO" ]; then
  echo "CREATE DATABASE '127.0.0.1:$BANCO' DEFAULT CHARACTER SET WIN1252;" |
    isql-fb -q -user sysdba -password "$SENHA"
  isql-fb -q -bail -user sysdba -password "$SENHA" -i src/Banco/schema.sql "127.0.0.1:$BANCO"
fi

# Mono keeps the registry in files: a folder per key (lower-cased), its values in values.xml.
escreve_chave() { # folder, then name=value pairs
  mkdir -p "$1"
  local pasta=$1; shift
  {
    echo "<values>"
    for par in "$@"; do
      echo "<value name=\"${par%%=*}\" type=\"string\">${par#*=}</value>"
    done
    echo "</values>"
  } > "$pasta/values.xml"
}
escreve_chave "$HOME/.mono/registry/CurrentUser/software/cad solucoes/cad server/configuracoes" \
  "Database=$BANCO" PortaFB=3050 "Password=$SENHA_CRIPTO" PortaDS=0
escreve_chave "/etc/mono/registry/LocalMachine/software/wow6432node/cad solucoes/ambientes/local/configuracoes" \
  "FBDatabase=$BANCO" FBIPServidor=127.0.0.1 FBPortaServidor=3050 \
  "FBUsuario=$USUARIO_CRIPTO" "FBSenha=$SENHA_CRIPTO"

echo "setup: Firebird em 127.0.0.1:3050, banco $BANCO"
