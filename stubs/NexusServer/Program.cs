// Stand-in for the Nexus server: an in-memory gRPC host for the library's clients.
// Start: dotnet run --project stubs/NexusServer -- --urls http://127.0.0.1:50051
Lorrovex.Nexus.StandIn.NexusStandIn.Build(args).Run();
