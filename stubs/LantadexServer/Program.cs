// Stand-in for the Lantadex server, written for the PellaTia library: starts it on --urls (default http://127.0.0.1:5080).
LantadexServer.Server.Start(args).WaitForShutdown();
