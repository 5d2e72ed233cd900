using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

// Starts the game named by the first argument, with the rest as its arguments and its folder as
// the working folder, waits for it to end and exits with its exit code.
static class Guard {
 static string Quote(string a){ return a.Length>0&&a.IndexOfAny(new[]{' ','\t','"'})<0? a : "\""+a.Replace("\"","\\\"")+"\""; }
 static int Main(string[] args){
  if(args.Length==0){ Console.Error.WriteLine("PatcherGuard <game.exe> [arguments]"); return 2; }
  string exe=Path.GetFullPath(args[0]);
  using(Process game=Process.Start(new ProcessStartInfo{FileName=exe,Arguments=string.Join(" ",args.Skip(1).Select(Quote)),WorkingDirectory=Path.GetDirectoryName(exe),UseShellExecute=false})){ game.WaitForExit(); return game.ExitCode; }
 }
}
