// Stand-in for the launcher's update server, which can't be had here. Usage:
//   dotnet run --project stubs/UpdateServer -- <data folder> <url>
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: UpdateServer <data folder> <url>");
    return 1;
}

var app = UpdateServer.StubServer.Create(args[0], args[1]);
Console.WriteLine($"Update server stub: {Path.GetFullPath(args[0])} on {args[1]}");
Console.WriteLine($"Public key: {Path.Combine(Path.GetFullPath(args[0]), "public_rsa.pem")}");
app.Run();
return 0;
