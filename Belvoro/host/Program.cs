// Godot's part, on the Godot stand-in: the command line and the launcher scene go to the frame
// loop, whose exit code is the program's.
return Godot.MainLoop.Run(args, () => new Belvoro.Launcher.Ui.LauncherRoot());
