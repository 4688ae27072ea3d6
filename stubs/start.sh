#!/usr/bin/env bash
# Starts the local servers for the tests and the example; run as root, safe to run twice:
# the real OpenSSH server on 127.0.0.1:22 with the SFTP upload account of accounts.json, and
# polling_service.py, the stand-in for the polling web service, on 127.0.0.1:8089.
set -e
cd "$(dirname "$0")"
listens() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

read -r user password folder < <(python3 -c 'import json; a = next(iter(json.load(open("accounts.json")).values())); print(a["username"], a["password"], a["folder"])')
id "$user" >/dev/null 2>&1 || useradd -m -d "/home/$user" -s /bin/bash "$user"
echo "$user:$password" | chpasswd
mkdir -p "/home/$user/$folder"
chown "$user:" "/home/$user/$folder"

if ! listens 22; then
    ssh-keygen -A
    mkdir -p /run/sshd
    /usr/sbin/sshd -o ListenAddress=127.0.0.1 -o PasswordAuthentication=yes
fi

if ! listens 8089; then
    nohup python3 polling_service.py >/tmp/polling_service.log 2>&1 &
    for _ in $(seq 50); do listens 8089 && break; sleep 0.1; done
fi
