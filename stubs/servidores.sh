#!/usr/bin/env bash
# Servidores de correo y DNS de pruebas de Galritor (sustituto local).
#
# Hace las veces de los servidores SMTP e IMAP de cada buzón (los que el usuario teclea en el
# formulario del buzón) y del DNS público (SPF, DKIM, DMARC, MX y PTR del remitente; MX/NS/A de los
# dominios importados y de los rebotes). Instala paquetes de Debian (postfix, dovecot, dnsmasq) y los
# arranca sin systemd, escuchando SÓLO en 127.0.0.1. Nada sale de esta máquina.
#
# Uso, como root:   stubs/servidores.sh           instala (la primera vez), configura y arranca; repetible
#                   stubs/servidores.sh parar     los detiene
#                   PUERTO_DNS=5353 stubs/servidores.sh   fija el puerto del DNS
#
# Dominio: galritor.test (MX 10 mail.galritor.test, A 127.0.0.1). Usuario de SMTP e IMAP = la dirección:
#   remitente@galritor.test / clave-remitente
#   destino@galritor.test   / clave-destino
# SMTP (postfix) en 127.0.0.1, AUTH PLAIN o LOGIN con esos usuarios:
#   25   seguridad «ninguna» o «STARTTLS si se ofrece»; AUTH también sin cifrar; recibe sin AUTH para galritor.test
#   587  «STARTTLS obligatorio», AUTH obligatorio
#   465  «SSL implícito», AUTH obligatorio
# IMAP (dovecot) en 127.0.0.1: 143 (sin cifrar o STARTTLS) y 993 (SSL implícito); carpeta INBOX, Maildir.
# Entrega: a un usuario de galritor.test, en su INBOX; a uno que no existe, se acepta y después se devuelve
# un rebote (DSN, multipart/report) al INBOX del remitente; a cualquier otro dominio, rebote en el acto.
# Certificado autofirmado de mail.galritor.test, galritor.test, localhost y 127.0.0.1, añadido a los de
# confianza del sistema (update-ca-certificates) para que MailKit lo dé por bueno.
# DNS (dnsmasq) en 127.0.0.1, puerto 53 (5353 si el 53 está ocupado, o PUERTO_DNS):
#   galritor.test      A 127.0.0.1; MX 10 mail.galritor.test; TXT "v=spf1 ip4:127.0.0.1 -all"
#   mail.galritor.test A 127.0.0.1; PTR 127.0.0.1 -> mail.galritor.test
#   galritor._domainkey.galritor.test (y default._domainkey) TXT "v=DKIM1; k=rsa; p=…" (RSA 2048 real)
#   _dmarc.galritor.test TXT "v=DMARC1; p=none; rua=mailto:dmarc@galritor.test"
#   No reenvía nada: cualquier otro nombre da NXDOMAIN.
# Ficheros en /etc/galritor-servidores (clave DKIM privada: dkim-galritor.key); registros en
# /var/log/galritor-{postfix,dovecot,dnsmasq}.log.
set -euo pipefail

DOMINIO=galritor.test
USUARIOS=("remitente:clave-remitente" "destino:clave-destino")
SELECTOR=galritor
DIR=/etc/galritor-servidores
PAQUETES=(postfix dovecot-imapd dovecot-lmtpd dnsmasq-base bind9-dnsutils openssl ca-certificates python3)

[[ $(id -u) == 0 ]] || { echo "Hay que ejecutarlo como root." >&2; exit 1; }

parar() {
    local pids; pids=$(cat /var/spool/postfix/pid/master.pid /run/dovecot-galritor/master.pid /run/galritor-dnsmasq.pid 2>/dev/null || true)
    if command -v postfix >/dev/null && postfix status 2>/dev/null; then postfix stop || true; fi
    if [[ -f $DIR/dovecot.conf && -f /run/dovecot-galritor/master.pid ]]; then dovecot -c "$DIR/dovecot.conf" stop || true; fi
    if [[ -f /run/galritor-dnsmasq.pid ]]; then kill "$(cat /run/galritor-dnsmasq.pid)" 2>/dev/null || true; rm -f /run/galritor-dnsmasq.pid; fi
    for _ in $(seq 50); do kill -0 $pids 2>/dev/null || break; sleep 0.2; done
}

if [[ ${1:-} == parar ]]; then parar; echo "Servidores de pruebas detenidos."; exit 0; fi

# --- paquetes (sin que arranquen solos los servicios del paquete) ---
faltan=()
for p in "${PAQUETES[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || faltan+=("$p"); done
if ((${#faltan[@]})); then
    politica=; if [[ ! -e /usr/sbin/policy-rc.d ]]; then
        printf '#!/bin/sh\nexit 101\n' >/usr/sbin/policy-rc.d; chmod +x /usr/sbin/policy-rc.d; politica=1
        trap 'rm -f /usr/sbin/policy-rc.d' EXIT
    fi
    echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${faltan[@]}"
    [[ -n $politica ]] && rm -f /usr/sbin/policy-rc.d
fi

parar
mkdir -p "$DIR"

# --- certificado TLS y clave DKIM: se crean una vez, y se conservan ---
if [[ ! -f $DIR/cert.pem ]]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=mail.$DOMINIO" \
        -addext "subjectAltName=DNS:mail.$DOMINIO,DNS:$DOMINIO,DNS:localhost,IP:127.0.0.1" \
        -keyout "$DIR/clave.pem" -out "$DIR/cert.pem" 2>/dev/null
    chmod 600 "$DIR/clave.pem"
fi
cp "$DIR/cert.pem" /usr/local/share/ca-certificates/galritor-servidores.crt
update-ca-certificates >/dev/null 2>&1
[[ -f $DIR/dkim-$SELECTOR.key ]] || openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$DIR/dkim-$SELECTOR.key" 2>/dev/null
grep -q "mail.$DOMINIO" /etc/hosts || echo "127.0.0.1 mail.$DOMINIO $DOMINIO" >>/etc/hosts

# --- usuarios de correo (dovecot: passwd-file; Maildir bajo /var/mail/galritor) ---
id vmail >/dev/null 2>&1 || useradd --system --home-dir /var/mail/galritor --shell /usr/sbin/nologin vmail
UID_V=$(id -u vmail); GID_V=$(id -g vmail)
mkdir -p /var/mail/galritor; chown vmail:vmail /var/mail/galritor
: >"$DIR/usuarios"
for u in "${USUARIOS[@]}"; do
    echo "${u%%:*}@$DOMINIO:{PLAIN}${u#*:}:$UID_V:$GID_V::/var/mail/galritor/${u%%:*}::" >>"$DIR/usuarios"
done
chown root:dovecot "$DIR/usuarios"; chmod 640 "$DIR/usuarios"

# --- dovecot: IMAP, LMTP (entrega desde postfix) y SASL (AUTH de postfix) ---
cat >"$DIR/dovecot.conf" <<EOF
protocols = imap lmtp
listen = 127.0.0.1
base_dir = /run/dovecot-galritor
log_path = /var/log/galritor-dovecot.log
ssl = yes
ssl_cert = <$DIR/cert.pem
ssl_key = <$DIR/clave.pem
ssl_dh = </usr/share/dovecot/dh.pem
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = maildir:~/Maildir
first_valid_uid = $UID_V
passdb {
  driver = passwd-file
  args = $DIR/usuarios
}
userdb {
  driver = passwd-file
  args = $DIR/usuarios
}
service imap-login {
  inet_listener imap {
    port = 143
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service lmtp {
  unix_listener /var/spool/postfix/private/dovecot-lmtp {
    mode = 0600
    user = postfix
    group = postfix
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
protocol lmtp {
  postmaster_address = postmaster@$DOMINIO
}
EOF

# --- postfix: recibe para galritor.test, entrega por LMTP, rebota lo de fuera ---
cat >/etc/postfix/main.cf <<EOF
compatibility_level = 3.6
myhostname = mail.$DOMINIO
mydomain = $DOMINIO
myorigin = $DOMINIO
mydestination =
inet_interfaces = 127.0.0.1
inet_protocols = ipv4
mynetworks = 127.0.0.1/32
alias_maps =
alias_database =
smtpd_banner = \$myhostname ESMTP Galritor (pruebas)
biff = no
virtual_mailbox_domains = $DOMINIO
virtual_transport = lmtp:unix:private/dovecot-lmtp
smtpd_reject_unlisted_recipient = no
default_transport = error:5.1.2 fuera del entorno de pruebas
relay_transport = error:5.1.2 fuera del entorno de pruebas
smtpd_sasl_auth_enable = yes
smtpd_sasl_type = dovecot
smtpd_sasl_path = private/auth
smtpd_tls_auth_only = no
smtpd_tls_cert_file = $DIR/cert.pem
smtpd_tls_key_file = $DIR/clave.pem
smtpd_tls_security_level = may
smtpd_relay_restrictions = permit_sasl_authenticated, reject_unauth_destination
maillog_file = /var/log/galritor-postfix.log
EOF
postconf -M postlog/unix-dgram="postlog unix-dgram n - n - 1 postlogd"
postconf -M submission/inet="submission inet n - n - - smtpd"
postconf -M submissions/inet="submissions inet n - n - - smtpd"
postconf -P submission/inet/smtpd_tls_security_level=encrypt submission/inet/smtpd_client_restrictions=permit_sasl_authenticated,reject \
    submissions/inet/smtpd_tls_wrappermode=yes submissions/inet/smtpd_client_restrictions=permit_sasl_authenticated,reject
postconf -F '*/*/chroot=n'

# --- dnsmasq: la zona galritor.test, sin reenviar nada ---
PUERTO_DNS=${PUERTO_DNS:-}
if [[ -z $PUERTO_DNS ]]; then
    PUERTO_DNS=53; [[ -n $(ss -Hlnu 'sport = :53'; ss -Hlnt 'sport = :53') ]] && PUERTO_DNS=5353
fi
DKIM="v=DKIM1; k=rsa; p=$(openssl pkey -in "$DIR/dkim-$SELECTOR.key" -pubout -outform DER 2>/dev/null | base64 -w0)"
DKIM_TXT=$(fold -w 250 <<<"$DKIM" | sed 's/.*/"&"/' | paste -sd,)
cat >"$DIR/dnsmasq.conf" <<EOF
port=$PUERTO_DNS
listen-address=127.0.0.1
bind-interfaces
no-resolv
no-hosts
no-poll
local=/#/
pid-file=/run/galritor-dnsmasq.pid
log-facility=/var/log/galritor-dnsmasq.log
log-queries
host-record=mail.$DOMINIO,127.0.0.1
ptr-record=1.0.0.127.in-addr.arpa,mail.$DOMINIO
mx-host=$DOMINIO,mail.$DOMINIO,10
txt-record=$DOMINIO,"v=spf1 ip4:127.0.0.1 -all"
txt-record=$SELECTOR._domainkey.$DOMINIO,$DKIM_TXT
txt-record=default._domainkey.$DOMINIO,$DKIM_TXT
txt-record=_dmarc.$DOMINIO,"v=DMARC1; p=none; rua=mailto:dmarc@$DOMINIO"
EOF
# El A del propio dominio, sin que salga en el PTR de 127.0.0.1.
echo "127.0.0.1 $DOMINIO" >"$DIR/hosts-dns"; echo "addn-hosts=$DIR/hosts-dns" >>"$DIR/dnsmasq.conf"

# --- arranque ---
postfix start
dovecot -c "$DIR/dovecot.conf"
dnsmasq -C "$DIR/dnsmasq.conf"

# --- comprobación: SMTP responde, IMAP deja entrar, el DNS da el MX ---
ok=1
for i in $(seq 20); do
    python3 - <<'EOF' 2>/dev/null && break || sleep 0.5
import imaplib, socket
for p in (25, 587):
    with socket.create_connection(("127.0.0.1", p), 5) as s:
        assert s.recv(512).startswith(b"220")
imaplib.IMAP4("127.0.0.1", 143).login("remitente@galritor.test", "clave-remitente")
EOF
    [[ $i == 20 ]] && { echo "FALLO: SMTP o IMAP no responden (ver /var/log/galritor-*.log)" >&2; ok=0; }
done
mx=$(dig +short +time=2 +tries=2 @127.0.0.1 -p "$PUERTO_DNS" "$DOMINIO" MX || true)
[[ $mx == "10 mail.$DOMINIO." ]] || { echo "FALLO: el DNS no da el MX de $DOMINIO (respuesta: '$mx')" >&2; ok=0; }

cat <<EOF

Servidores de pruebas de Galritor (sólo 127.0.0.1):
  SMTP  postfix   25 (sin cifrar / STARTTLS si se ofrece), 587 (STARTTLS obligatorio), 465 (SSL implícito); AUTH PLAIN/LOGIN
  IMAP  dovecot   143 (sin cifrar / STARTTLS), 993 (SSL implícito)
  DNS   dnsmasq   puerto $PUERTO_DNS: $DOMINIO MX/A/SPF, DKIM $SELECTOR._domainkey (y default._domainkey), _dmarc, PTR 127.0.0.1
  Usuarios: $(for u in "${USUARIOS[@]}"; do printf '%s@%s / %s   ' "${u%%:*}" "$DOMINIO" "${u#*:}"; done)
  Certificado: $DIR/cert.pem (de confianza en el sistema). Registros: /var/log/galritor-*.log
  Parar: $0 parar
EOF
((ok)) && echo "Todo responde." || exit 1
