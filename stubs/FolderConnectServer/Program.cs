// Stand-in for the FolderConnect server: serves the REST calls, the presence hub and the relay
// that the client uses, with all state in memory. Start it with
// dotnet run --project stubs/FolderConnectServer -- --urls http://127.0.0.1:7180
using FolderConnect.Server;

var app = StandInServer.Build(args);
app.Run();
