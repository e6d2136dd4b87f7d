# 构建并在后台启动 SQL Server 替身（127.0.0.1:1433），等它开始监听；由 tests/run.sh 和 example/run.sh 引用（source）。
# 参数：数据目录。之后 $sqlserver 是替身的进程号。
standin=$(dirname "${BASH_SOURCE[0]}")
dotnet build "$standin" -o "$standin/bin/out" -nologo -v q
dotnet "$standin/bin/out/SqlServer.dll" "$1" &
sqlserver=$!
for i in $(seq 100); do
    (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break
    sleep 0.2
done
