// Stand-in for the cloud server: starts it on http://127.0.0.1:5080 unless --urls says otherwise.
DeskPilot.CloudStandIn.CloudServer.Build(args).Run();
