// The start. It plays the host program's part: the mod loader loads the plug-in when the game
// starts (its [BepInPlugin] class is added as a component, so its Awake runs), then a stand-in
// world starts as the host with a local admin player, the frame loop runs for a few seconds, and
// the text the overlay drew is printed. The plug-in's log is printed as it is written.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string dir = Path.Combine(Path.GetTempPath(), "capture-the-flag-example");
string world = Path.Combine(dir, "world.db");
Directory.CreateDirectory(dir);
File.Delete(world);
Paths.ConfigPath = Path.Combine(dir, "config");

Chainloader.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CaptureTheFlag.dll")));
World.Start(world);
Engine.Run(3f);
Console.WriteLine("The overlay drew:");
foreach (string text in GUI.Drawn) Console.WriteLine(text);
World.Stop();
