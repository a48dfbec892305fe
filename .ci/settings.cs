#:project ../Maxpos.csproj
// Used by .ci/start: sets keys of the program's settings file through the program's own SessionInfo, so the
// file stays encrypted as the program writes it; a file that is not there is made.
//   dotnet run -c Release --file .ci/settings.cs -- <program folder> key=value ...
using Jalmevik;

SessionInfo.Load(args[0] + "\\Settings\\SSPOSSetting.json");
foreach (var kv in args.Skip(1).Select(a => a.Split('=', 2)))
    ForestApp.SetConfig(kv[0], kv[1]);
