// Stand-in for the game client's Wow.exe, a host program that is not rebuilt here. It only shows
// that the launcher started it, and in which folder, and keeps running until Enter so that the
// launcher's "close the game first" check can be seen.
System.Console.WriteLine("Wow stand-in started in " + System.Environment.CurrentDirectory);
System.Console.WriteLine("Press Enter to close.");
System.Console.ReadLine();
