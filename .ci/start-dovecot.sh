#!/usr/bin/env bash
# Starts a private Dovecot IMAP server on 127.0.0.1 for the mail tests (ImapConnector, MailSyncService,
# DraftService, certificate modes). Idempotent: a running instance is left as it is. Run as root on
# Debian 12; may be sourced by .ci/run (it then exports the AIWORKER_DOVECOT_* variables) or run alone.
#   plain IMAP + STARTTLS: 127.0.0.1:$AIWORKER_DOVECOT_PORT (10143)
#   IMAPS:                 127.0.0.1:$AIWORKER_DOVECOT_SSL_PORT (10993)
#   user / password:       $AIWORKER_DOVECOT_USER / $AIWORKER_DOVECOT_PASSWORD (passwd-file);
#                          $AIWORKER_DOVECOT_USER@<any tag> logs in with the same password to a mailbox of its own
#   certificate:           self-signed, CN=localhost, SAN localhost + 127.0.0.1, made here
#   mailboxes:             INBOX, Drafts, Sent, Archive, Trash (special-use, auto-created), maildir

export AIWORKER_DOVECOT_HOST="${AIWORKER_DOVECOT_HOST:-127.0.0.1}"
export AIWORKER_DOVECOT_PORT="${AIWORKER_DOVECOT_PORT:-10143}"
export AIWORKER_DOVECOT_SSL_PORT="${AIWORKER_DOVECOT_SSL_PORT:-10993}"
export AIWORKER_DOVECOT_USER="${AIWORKER_DOVECOT_USER:-aiworker}"
export AIWORKER_DOVECOT_PASSWORD="${AIWORKER_DOVECOT_PASSWORD:-aiworker-test}"

aiw_dovecot_start() {
  local dir=/var/tmp/aiworker-dovecot
  local run=/run/aiworker-dovecot

  if [ -s "$run/master.pid" ] && kill -0 "$(cat "$run/master.pid")" 2>/dev/null; then
    echo "dovecot: already running on $AIWORKER_DOVECOT_HOST:$AIWORKER_DOVECOT_PORT"
    return 0
  fi

  if [ ! -x /usr/sbin/dovecot ] || [ ! -x /usr/lib/dovecot/imap ] || [ ! -x /usr/bin/openssl ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dovecot-imapd openssl >/dev/null
    # Debian may start its own instance (all interfaces, 143/993) on install; only ours may run.
    if [ -s /run/dovecot/master.pid ] && kill -0 "$(cat /run/dovecot/master.pid)" 2>/dev/null; then
      kill "$(cat /run/dovecot/master.pid)" || true
    fi
  fi

  mkdir -p "$dir/mail" "$run"
  if [ ! -s "$dir/cert.pem" ]; then
    /usr/bin/openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/O=AiWorker test" \
      -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
      -keyout "$dir/key.pem" -out "$dir/cert.pem" >/dev/null 2>&1
    chmod 600 "$dir/key.pem"
  fi
  # passwd-file: user:{scheme}password:uid:gid:gecos:home:shell:extra fields. nodelay: the tests log in
  # with a wrong password on purpose, and the failure must not slow the later logins down.
  echo "$AIWORKER_DOVECOT_USER:{PLAIN}$AIWORKER_DOVECOT_PASSWORD::::::nodelay=yes" > "$dir/passwd"
  chown -R mail:mail "$dir/mail"

  cat > "$dir/dovecot.conf" <<EOF
protocols = imap
listen = 127.0.0.1
base_dir = $run
state_dir = $dir/state
instance_name = aiworker-dovecot
log_path = $dir/dovecot.log
disable_plaintext_auth = no
auth_mechanisms = plain
# The tests log in with a wrong password on purpose: no failure delay and no growing auth penalty
# for loopback clients (with nodelay in the passwd-file).
auth_failure_delay = 0
login_trusted_networks = 127.0.0.0/8
ssl = yes
ssl_cert = <$dir/cert.pem
ssl_key = <$dir/key.pem
ssl_dh = </usr/share/dovecot/dh.pem
mail_location = maildir:$dir/mail/%u
mail_uid = mail
mail_gid = mail
first_valid_uid = 1
first_valid_gid = 1
default_internal_user = dovecot
default_login_user = dovenull
passdb {
  driver = passwd-file
  # "user@anything" logs in with the user's password into its own, new mailbox (%u below), so
  # every test gets an empty mailbox of its own.
  args = scheme=PLAIN username_format=%n $dir/passwd
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$dir/mail/%u
}
namespace inbox {
  inbox = yes
  separator = /
  mailbox Drafts {
    special_use = \Drafts
    auto = subscribe
  }
  mailbox Sent {
    special_use = \Sent
    auto = subscribe
  }
  mailbox Archive {
    special_use = \Archive
    auto = subscribe
  }
  mailbox Trash {
    special_use = \Trash
    auto = subscribe
  }
}
service imap-login {
  chroot =
  inet_listener imap {
    address = 127.0.0.1
    port = $AIWORKER_DOVECOT_PORT
  }
  inet_listener imaps {
    address = 127.0.0.1
    port = $AIWORKER_DOVECOT_SSL_PORT
    ssl = yes
  }
}
service anvil {
  chroot =
}
EOF
  mkdir -p "$dir/state"
  # stdio to the log: an inherited stdout/stderr would hold a CI output pipe open after .ci/run ends.
  /usr/sbin/dovecot -c "$dir/dovecot.conf" </dev/null >>"$dir/dovecot.log" 2>&1

  local i
  for i in $(seq 1 50); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$AIWORKER_DOVECOT_PORT") 2>/dev/null; then
      echo "dovecot: listening on 127.0.0.1:$AIWORKER_DOVECOT_PORT (IMAPS $AIWORKER_DOVECOT_SSL_PORT), user $AIWORKER_DOVECOT_USER"
      return 0
    fi
    sleep 0.2
  done
  echo "dovecot: did not start; see $dir/dovecot.log" >&2
  tail -n 20 "$dir/dovecot.log" >&2 || true
  return 1
}

aiw_dovecot_start
