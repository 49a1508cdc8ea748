/*
 * The example host: a welcome panel with a button that counts its clicks, and a shared viewport
 * with a box in it. The port comes from the first argument, 8081 by default. Accounts come from
 * accounts.json beside the working directory when it exists; without it every browser is
 * anonymous.
 */
using System.Numerics;
using FairyView;
using FairyView.Auth;

int port = args.Length > 0 ? int.Parse(args[0]) : 8081;
Accounts.LoadFromFile("accounts.json");

int clicks = 0;
Terminal.RegisterRemotePanel(t => pb =>
{
	if (pb.Button("Click me")) clicks++;
	pb.Label($"Clicked {clicks} times");
});

var viewport = new Viewport(ServerTerminal.Instance, name: "main");
viewport.AddProp(new DefineMesh("box", MeshPrimitives.Box(1, 1, 1)));
viewport.AddProp(new PutModelObject("box1", "box", Vector3.Zero));

Console.WriteLine($"FairyView example host on port {port}");
WebTerminal.Use(port, "FairyView example");
