#!/usr/bin/env bash
# Builds and runs every test. For the remote jobs it installs Debian's openssh-server and vsftpd
# when missing, makes the test user "talvitest" with a password and an ed25519 key, and starts
# sshd and vsftpd (explicit FTPS with a self-signed certificate) on 127.0.0.1 on free high
# ports; they are stopped when the tests end.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
user=talvitest

missing=()
[ -x /usr/sbin/sshd ] || missing+=(openssh-server)
[ -x /usr/sbin/vsftpd ] || missing+=(vsftpd)
if [ ${#missing[@]} -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends "${missing[@]}" openssl >/dev/null
fi

state=$(mktemp -d)
pids=()
stop() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  rm -rf "$state"
}
trap stop EXIT

free_port() {
  local port
  while :; do
    port=$((20000 + RANDOM % 40000))
    if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then echo "$port"; return; fi
  done
}

wait_for() {
  for _ in $(seq 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return
    sleep 0.2
  done
  echo "server on port $1 did not start: $(cat "$2")" >&2
  exit 1
}

id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
password=$(openssl rand -hex 12)
echo "$user:$password" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)
ssh-keygen -q -t ed25519 -N "" -C "$user" -f "$state/id_ed25519"
install -d -m 700 -o "$user" -g "$user" "$home/.ssh"
install -m 600 -o "$user" -g "$user" "$state/id_ed25519.pub" "$home/.ssh/authorized_keys"

ssh_port=$(free_port)
ssh-keygen -q -t ed25519 -N "" -f "$state/ssh_host_ed25519_key"
mkdir -p /run/sshd
/usr/sbin/sshd -D -e -f "$here/servers/sshd_config" -o "ListenAddress=127.0.0.1:$ssh_port" \
  -o "HostKey=$state/ssh_host_ed25519_key" -o "PidFile=$state/sshd.pid" 2>"$state/sshd.log" &
pids+=($!)

ftp_port=$(free_port)
pasv_port=$(free_port)
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=talvibex-test" \
  -keyout "$state/ftp.key" -out "$state/ftp.crt" 2>/dev/null
mkdir -m 755 "$state/empty"
/usr/sbin/vsftpd "$here/servers/vsftpd.conf" "-olisten_port=$ftp_port" \
  "-opasv_min_port=$pasv_port" "-opasv_max_port=$((pasv_port + 20))" \
  "-orsa_cert_file=$state/ftp.crt" "-orsa_private_key_file=$state/ftp.key" \
  "-osecure_chroot_dir=$state/empty" >"$state/vsftpd.log" 2>&1 &
pids+=($!)

wait_for "$ssh_port" "$state/sshd.log"
wait_for "$ftp_port" "$state/vsftpd.log"

export TALVIBEX_TEST_HOST=127.0.0.1 TALVIBEX_TEST_USER=$user TALVIBEX_TEST_PASSWORD=$password \
  TALVIBEX_TEST_HOME=$home TALVIBEX_TEST_KEY=$state/id_ed25519 TALVIBEX_SSH_PORT=$ssh_port \
  TALVIBEX_FTP_PORT=$ftp_port TALVIBEX_FTP_CERT=$state/ftp.crt \
  TALVIBEX_SSH_FINGERPRINT=$(ssh-keygen -l -E sha256 -f "$state/ssh_host_ed25519_key.pub" | cut -d' ' -f2)
dotnet test "$here/../TalviBex.slnx"
