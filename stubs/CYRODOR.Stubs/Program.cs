// Stand-in for the vendor's back-end (sign-in, licence, plan, releases, catalog, news), which can't be had here.
// dotnet run --project stubs/CYRODOR.Stubs -- --urls http://127.0.0.1:5080 --releases <folder>
CYRODOR.Stubs.StandIn.Build(args).Run();
