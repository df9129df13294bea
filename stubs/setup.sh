#!/usr/bin/env bash
# Prepares this machine, as root, for the tests and the README's example: the SSH side of the
# Proxmox VE host stand-in. It installs openssh-server, jq and gcc (for the build), creates the SSH user, puts the qm and
# blockdev stand-ins on that user's PATH, makes the disk volumes of stubs/pve-state.json as real
# files (storage "local" in /var/lib/vz, "local-lvm" in /dev/pve), copies that state to
# /var/lib/pve-standin/state.json and starts sshd on 127.0.0.1:$PVE_SSH_PORT. Safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
ssh_port=${PVE_SSH_PORT:-2222}
ssh_user=${PVE_SSH_USER:-pvebackup}
ssh_password=${PVE_SSH_PASSWORD:-backup-secret}
work=/var/lib/pve-standin

if ! command -v jq > /dev/null || ! command -v gcc > /dev/null || [ ! -x /usr/sbin/sshd ]; then
  export DEBIAN_FRONTEND=noninteractive
  packages="openssh-server jq gcc libc6-dev"
  apt-get install -y -qq --no-install-recommends $packages > /dev/null 2>&1 ||
    { apt-get update -qq && apt-get install -y -qq --no-install-recommends $packages > /dev/null; }
fi

id "$ssh_user" > /dev/null 2>&1 || useradd -m -s /bin/bash "$ssh_user"
echo "$ssh_user:$ssh_password" | chpasswd
home=$(getent passwd "$ssh_user" | cut -d: -f6)

mkdir -p "$work/bin" "$home/.ssh"
install -m 755 "$here/bin/qm" "$here/bin/blockdev" "$work/bin/"
install -m 666 "$here/pve-state.json" "$work/state.json"
printf 'PATH=%s:/usr/local/bin:/usr/bin:/bin\nPVE_STATE=%s\nQM_LOG=%s\n' "$work/bin" "$work/state.json" "$work/qm-calls.log" > "$home/.ssh/environment"
: > "$work/qm-calls.log"
chown -R "$ssh_user" "$home/.ssh" "$work/qm-calls.log"

# The volumes, with random bytes; earlier restores' volumes go.
rm -rf /var/lib/vz/images /dev/pve
mkdir -p /var/lib/vz/images/100 /var/lib/vz/template/iso /dev/pve
head -c 1M /dev/urandom > /var/lib/vz/images/100/vm-100-disk-0.qcow2
head -c 24M /dev/urandom > /var/lib/vz/images/100/vm-100-disk-1.raw
head -c 2M /dev/urandom > /var/lib/vz/template/iso/debian-12.iso
head -c 4M /dev/urandom > /dev/pve/vm-101-disk-0
chown -R "$ssh_user" /var/lib/vz /dev/pve

# sshd on its own port, password login, the user's environment file read.
mkdir -p /run/sshd
ssh-keygen -A > /dev/null
cat > "$work/sshd_config" <<CONF
Port $ssh_port
ListenAddress 127.0.0.1
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PermitUserEnvironment yes
PidFile $work/sshd.pid
Subsystem sftp internal-sftp
CONF
[ -f "$work/sshd.pid" ] && kill "$(cat "$work/sshd.pid")" 2> /dev/null && sleep 0.5 || true
/usr/sbin/sshd -f "$work/sshd_config"
echo "sshd on 127.0.0.1:$ssh_port, user $ssh_user; state $work/state.json"
