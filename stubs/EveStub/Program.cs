// 替身服务器的独立入口：dotnet run --project stubs/EveStub -- --urls http://127.0.0.1:5080
EveStub.StubServer.Create(args).Run();
