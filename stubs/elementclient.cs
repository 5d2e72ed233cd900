// Stand-in for the game client, element/elementclient.exe, a host program that is not rebuilt here.
// Build it into a client folder with Mono's compiler: mcs -out:<client>/element/elementclient.exe stubs/elementclient.cs
// It writes to element/logs/elementclient.log its arguments and, for each .pck file it finds, its
// size and SHA-256, then exits.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

static class ElementClient {
 static void Main(string[] args) {
  string element = AppDomain.CurrentDomain.BaseDirectory;
  StringBuilder log = new StringBuilder("arguments: " + string.Join(" ", args) + "\n");
  foreach (string file in Directory.GetFiles(element, "*.pck", SearchOption.AllDirectories))
   using (FileStream s = File.OpenRead(file)) using (SHA256 sha = SHA256.Create())
    log.AppendLine(file.Substring(element.Length) + " " + s.Length + " " + BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant());
  Directory.CreateDirectory(Path.Combine(element, "logs"));
  File.WriteAllText(Path.Combine(element, "logs", "elementclient.log"), log.ToString());
 }
}
