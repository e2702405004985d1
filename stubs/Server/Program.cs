// Stand-in for the VeldeRia service's three HTTPS hosts on 127.0.0.1:443 (see StandIn).
VeldeRia.Server.StandIn.Create().Run();
