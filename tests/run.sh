#!/bin/bash
# 启动 SQL Server 替身（新的数据目录），构建并运行全部测试，然后停止替身
set -e
cd "$(dirname "$0")/.."
data=$(mktemp -d)
. stubs/SqlServer/start.sh "$data"
trap 'kill $sqlserver; rm -rf "$data"' EXIT
dotnet build example -nologo -v q
dotnet test tests
