#!/bin/bash
# Installs Debian's Redmine (sqlite) when missing, readies it (setup.rb) and starts it on
# 127.0.0.1:3000. Prints only the exports for eval; the rest goes to the log.
set -e
LOG=/tmp/redmine-start.log
KEY=/var/lib/redmine/api_key
URL=http://127.0.0.1:3000
HERE=$(cd "$(dirname "$0")" && pwd)
if ! curl -s -o /dev/null $URL; then
	if [ ! -f /usr/share/redmine/Gemfile.local ]; then
		{
			apt-get update
			echo "redmine redmine/instances/default/database-type select sqlite3" | debconf-set-selections
			DEBIAN_FRONTEND=noninteractive apt-get install -y redmine redmine-sqlite
			echo 'gem "webrick"' > /usr/share/redmine/Gemfile.local
			rm -f /var/lib/redmine/Gemfile.lock
		} >> $LOG 2>&1
	fi
	cd /usr/share/redmine
	RAILS_ENV=production ruby bin/rails runner "$HERE/setup.rb" 2>> $LOG | tail -n 1 > $KEY
	setsid ruby bin/rails server -u webrick -b 127.0.0.1 -p 3000 -e production >> $LOG 2>&1 < /dev/null &
	for i in $(seq 120); do
		curl -s -o /dev/null $URL && break
		sleep 1
	done
fi
echo "export REDMINE_URL=$URL"
echo "export REDMINE_API_KEY=$(cat $KEY)"
