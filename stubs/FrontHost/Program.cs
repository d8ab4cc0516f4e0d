// Stand-in for the host's start of the plugin: sets the in-memory host's services (a data folder,
// the console log), creates the plugin as the host does, and disposes it.
using System;
using System.IO;
using Resto.Front.Api;
using Resto.Front.Api.Host;

var host = new InMemoryHost(Path.Combine(AppContext.BaseDirectory, "data"));
PluginContext.SetServices(new ConsoleLog(), host, host, host);
using (new Resto.Front.Api.CydeVel.CydeVel())
{
}
