#!/bin/bash
# 构建示例，启动SQL Server替身、fastcgi-mono-server4和nginx；中断（Ctrl+C）时三者一起停止
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q
mkdir -p App_Data
. ../stubs/SqlServer/start.sh "$PWD/App_Data"
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9000 &
fastcgi=$!
nginx -p "$PWD/" -c "$PWD/nginx.conf" &
nginx=$!
trap 'kill $sqlserver $fastcgi $nginx 2>/dev/null' EXIT
trap 'exit 130' INT TERM
echo "Serving http://127.0.0.1:8080/Users/List"
wait
