// Stand-in for the product's web console (the maker's server, which can't be had): starts it.
// dotnet run --project stubs/console -- --urls http://127.0.0.1:5080 --seed <file> [--p4 <p4 stand-in>]
var app = ConsoleStub.Stub.Build(args);
await app.StartAsync();
Console.WriteLine("console stand-in listening on " + string.Join(", ", app.Urls));
await app.WaitForShutdownAsync();
