#!/usr/bin/env bash
# Installs what the tests need, starts the stand-ins and servers on 127.0.0.1, builds and runs all tests.
set -u
cd "$(dirname "$0")"
here=$(pwd)

packages="libgdiplus fonts-dejavu-core vsftpd dovecot-imapd python3-aiosmtpd openssl ca-certificates"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
# The system user of the FTP server and of the mailboxes
id pridaren >/dev/null 2>&1 || useradd -m pridaren

dotnet build tests/PridaRen.Tests -v q -nologo || exit 1
dotnet build stubs/SqlServer -v q -nologo || exit 1
dotnet build stubs/DataService -v q -nologo || exit 1
pids=""
trap 'kill $pids 2>/dev/null' EXIT
wait_port() { for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return; sleep 0.2; done; }

# SQL Server stand-in (stubs/SqlServer)
export PRIDAREN_SQL_PORT=14330 PRIDAREN_SQL_DATA=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll > "$PRIDAREN_SQL_DATA/server.log" 2>&1 &
pids="$pids $!"

# A test CA, trusted by the system (MailKit and HttpClient check certificates), and a certificate for localhost
certs=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=PridaRen test CA $(date +%s%N)" -keyout "$certs/ca.key" -out "$certs/ca.crt" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
certificate() { # name subjectAltName
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$1" -keyout "$certs/$1.key" -out "$certs/$1.csr" 2>/dev/null
  openssl x509 -req -in "$certs/$1.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial -days 2 -out "$certs/$1.crt" \
    -extfile <(printf "subjectAltName=%s\nextendedKeyUsage=serverAuth\ncrlDistributionPoints=URI:http://127.0.0.1:8089/ca.crl" "$2") 2>/dev/null
}
certificate localhost DNS:localhost,IP:127.0.0.1
cp "$certs/ca.crt" /usr/local/share/ca-certificates/pridaren-test-ca.crt && update-ca-certificates >/dev/null 2>&1
# Its (empty) revocation list, which the clients fetch on 127.0.0.1:8089
mkdir "$certs/crl" && touch "$certs/index.txt"
printf "[ca]\ndefault_ca=ca\n[ca]\ndatabase=%s/index.txt\ndefault_md=sha256\ndefault_crl_days=2\n" "$certs" > "$certs/ca.cnf"
openssl ca -gencrl -config "$certs/ca.cnf" -keyfile "$certs/ca.key" -cert "$certs/ca.crt" -out "$certs/crl/ca.pem" 2>/dev/null
openssl crl -in "$certs/crl/ca.pem" -outform DER -out "$certs/crl/ca.crl"
/usr/bin/python3 -m http.server 8089 --bind 127.0.0.1 --directory "$certs/crl" > /dev/null 2>&1 &
pids="$pids $!"

# Mail servers (stubs/mail): IMAP (dovecot) on 127.0.0.1:993, SMTP (aiosmtpd) on 127.0.0.1:2525
export PRIDAREN_SMTP_PORT=2525 PRIDAREN_IMAP_PORT=993 PRIDAREN_MAIL_PASSWORD=mail-secret
mail=$(mktemp -d) && chmod 755 "$mail" && mkdir "$mail/mail" && chown pridaren: "$mail/mail"
cp "$certs/localhost.crt" "$certs/localhost.key" "$mail/"
for u in vendeur@mail.test client@mail.test compta@mail.test copie@mail.test cache@mail.test services@mailhost.example; do
  echo "$u:{PLAIN}$PRIDAREN_MAIL_PASSWORD:$(id -u pridaren):$(id -g pridaren)::$mail/mail/$u" >> "$mail/users"
done
sed "s#@DIR@#$mail#g" stubs/mail/dovecot.conf > "$mail/dovecot.conf"
pkill -x dovecot 2>/dev/null
dovecot -F -c "$mail/dovecot.conf" &
pids="$pids $!"
/usr/bin/python3 stubs/mail/smtp.py $PRIDAREN_SMTP_PORT "$mail" > "$mail/smtp.log" 2>&1 &
pids="$pids $!"

# Data service stand-in (stubs/DataService) on 127.0.0.1:5080, also serving the update data of the fixed
# host sequoia-updates.example, mapped to 127.0.0.1, over HTTPS on 443
certificate sequoia-updates.example DNS:sequoia-updates.example
grep -q " sequoia-updates.example" /etc/hosts || echo "127.0.0.1 sequoia-updates.example" >> /etc/hosts
export PRIDAREN_DATASERVICE_URL=http://127.0.0.1:5080 PRIDAREN_UPDATES_DIR=$(mktemp -d)
export PRIDAREN_DATASERVICE_CS="data source=127.0.0.1,$PRIDAREN_SQL_PORT;initial catalog=DATASERVICE;user id=dbo;password=pw;Encrypt=False"
Kestrel__Certificates__Default__Path="$certs/sequoia-updates.example.crt" Kestrel__Certificates__Default__KeyPath="$certs/sequoia-updates.example.key" \
  dotnet stubs/DataService/bin/Debug/net10.0/DataService.dll --urls "$PRIDAREN_DATASERVICE_URL;https://127.0.0.1:443" > "$PRIDAREN_UPDATES_DIR.log" 2>&1 &
pids="$pids $!"

# FTP server (stubs/ftp): user pridaren, whose home the tests fill
export PRIDAREN_FTP_USER=pridaren PRIDAREN_FTP_PASSWORD=ftp-secret PRIDAREN_FTP_HOME=/home/pridaren
echo "pridaren:$PRIDAREN_FTP_PASSWORD" | chpasswd
mkdir -p /var/run/vsftpd/empty
pkill -x vsftpd 2>/dev/null
vsftpd "$here/stubs/ftp/vsftpd.conf" &
pids="$pids $!"

for port in $PRIDAREN_SQL_PORT $PRIDAREN_SMTP_PORT $PRIDAREN_IMAP_PORT 21 8089 5080 443; do wait_port $port; done
dotnet test tests/PridaRen.Tests --no-build
