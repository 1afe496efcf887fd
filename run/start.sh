#!/usr/bin/env bash
# Starts the program on 127.0.0.1: the SQL Server stand-in (stubs/SqlServerStandIn) with its schema,
# then fastcgi-mono-server4 behind nginx serving a copy of web/ with the settings below.
# Settings (environment):
#   ZALRORIO_PORT       the web port (8080)
#   ZALRORIO_DB_PORT    the stand-in's port (14330)
#   ZALRORIO_SMTP_PORT  where mail goes (2525)
#   ZALRORIO_CLUSTER_SERVER=True              this instance answers cluster clients
#   ZALRORIO_CLUSTER_SERVER_URL=http://127.0.0.1:8080/ChatNLBService.ashx
#                                             this instance is a cluster client of that server (no stand-in)
# Stop it with run/stop.sh (same ZALRORIO_PORT).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${ZALRORIO_PORT:-8080}
dbport=${ZALRORIO_DB_PORT:-14330}
state=/tmp/zalrorio-$port
fcgiport=$((port + 10000))

"$root/run/stop.sh" >/dev/null 2>&1 || true
mkdir -p "$state"
dotnet build "$root/ZalroRio.csproj" -nologo -v q
rm -rf "$state/web"
cp -r "$root/web" "$state/web"
set_config() { sed -i "s#key=\"$1\" value=\"[^\"]*\"#key=\"$1\" value=\"$2\"#" "$state/web/web.config"; }
set_config ZalroRio.ConnectionString "Server=127.0.0.1,$dbport;Database=ZalroRio;User Id=sa;Password=zalrorio;"
set_config ZalroRio.SmtpPort "${ZALRORIO_SMTP_PORT:-2525}"
set_config ZalroRio.ClusterServer "${ZALRORIO_CLUSTER_SERVER:-False}"
set_config ZalroRio.ClusterServerUrl "${ZALRORIO_CLUSTER_SERVER_URL:-}"

wait_port() {
	for i in $(seq 1 120); do
		(exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0
		sleep 0.5
	done
	echo "nothing listens on 127.0.0.1:$1" >&2; return 1
}

if [ -z "${ZALRORIO_CLUSTER_SERVER_URL:-}" ]; then
	dotnet build "$root/stubs/SqlServerStandIn/SqlServerStandIn.csproj" -nologo -v q
	nohup dotnet "$root/stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll" --port $dbport \
		>"$state/standin.log" 2>&1 &
	echo $! >"$state/standin.pid"
	wait_port $dbport
fi

export MONO_IOMAP=all
nohup fastcgi-mono-server4 /applications=/:"$state/web" /socket=tcp:127.0.0.1:$fcgiport /printlog=False \
	>"$state/fastcgi.log" 2>&1 &
echo $! >"$state/fastcgi.pid"
wait_port $fcgiport

mkdir -p "$state/nginx"
cat >"$state/nginx.conf" <<CONF
worker_processes 1;
pid $state/nginx.pid;
error_log $state/nginx/error.log;
events { worker_connections 256; }
http {
	access_log off;
	client_max_body_size 20m;
	client_body_temp_path $state/nginx/body;
	fastcgi_temp_path $state/nginx/fastcgi;
	proxy_temp_path $state/nginx/proxy;
	uwsgi_temp_path $state/nginx/uwsgi;
	scgi_temp_path $state/nginx/scgi;
	server {
		ignore_invalid_headers off; # lets the cluster header "ZalroRio.NLB" through
		listen 127.0.0.1:$port;
		root $state/web;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_read_timeout 300;
			fastcgi_pass 127.0.0.1:$fcgiport;
		}
	}
}
CONF
nginx -c "$state/nginx.conf"
# The first request starts the application (Global.asax); wait for it.
curl -s -m 300 -o /dev/null "http://127.0.0.1:$port/SupportService.asmx"
echo "ZalroRio serves http://127.0.0.1:$port/"
