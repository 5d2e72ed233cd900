using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using AldeTia.Update;
using Xunit;

// The patch host as a folder that Publisher.Publish wrote.
class FolderFeed : IFeed {
 readonly string host; public int Asked;
 public FolderFeed(string host) { this.host = host; }
 public byte[] Get(string path, int limit) { Asked++; byte[] b = File.ReadAllBytes(Security.Resolve(host, path)); if (b.Length > limit) throw new InvalidDataException("too large"); return b; }
}

public class EngineTests {
 static string Guard { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PatcherGuard.exe"); } }
 static List<string> log = new List<string>();
 static Engine Engine(string root, string host, byte[] contentKey = null) { return new Engine(root, new FolderFeed(host), Fixture.PublicKey, (m, p) => log.Add(m), contentKey); }
 // Signs a changed copy of the host's latest release and points latest.txt at it.
 static void Resign(string host, Action<Release> change) {
  string digest = File.ReadAllText(Path.Combine(host, "latest.txt"));
  Release rel = Codec.Read<Release>(Path.Combine(host, "releases", digest + ".json")); change(rel);
  byte[] bytes = Codec.Encode(rel); digest = Security.Hash(bytes);
  File.WriteAllBytes(Path.Combine(host, "releases", digest + ".json"), bytes);
  File.WriteAllBytes(Path.Combine(host, "releases", digest + ".sig"), Security.Sign(bytes, Fixture.PrivateKey));
  File.WriteAllText(Path.Combine(host, "latest.txt"), digest);
 }
 static string Read(string root, string path) { return File.ReadAllText(Path.Combine(root, path)); }

 [Fact]
 public void RepairInstallsEveryFileAndTheReceipt() {
  string client = Fixture.Client(), host = Fixture.Folder(), root = Fixture.Folder();
  Fixture.Publish(client, host, 4, false);
  Engine engine = Engine(root, host);
  using (engine.Lock()) { engine.EnsureStopped(); engine.SealAtRest(); }
  foreach (string path in new[] { "element/elementclient.exe", "element/data/models.pck", "element/userdata/server/list.txt" })
   Assert.Equal(File.ReadAllBytes(Path.Combine(client, path)), File.ReadAllBytes(Path.Combine(root, path)));
  Assert.False(File.Exists(Path.Combine(root, "element/logs/old.log")));
  Assert.Equal(4, Codec.Read<Receipt>(Path.Combine(root, ".patch-state/receipt.json")).version);
 }

 [Fact]
 public void RepairPutsBackAManagedFileAndLeavesASeedFile() {
  string host = Fixture.Folder(), root = Fixture.Folder();
  Fixture.Publish(Fixture.Client(), host, 1, false);
  Resign(host, r => r.files.Single(f => f.path.EndsWith("list.txt")).mode = "seed");
  Engine(root, host).SealAtRest();
  Fixture.Write(root, "element/elementclient.exe", Encoding.ASCII.GetBytes("changed"));
  Fixture.Write(root, "element/userdata/server/list.txt", Encoding.ASCII.GetBytes("mine"));
  Engine(root, host).SealAtRest();
  Assert.Equal(Fixture.Random(100), File.ReadAllBytes(Path.Combine(root, "element/elementclient.exe")));
  Assert.Equal("mine", Read(root, "element/userdata/server/list.txt"));
 }

 [Fact]
 public void AReleaseThatDoesNotVerifyChangesNothing() {
  string host = Fixture.Folder(), root = Fixture.Folder();
  Fixture.Publish(Fixture.Client(), host, 1, false);
  string sig = Path.Combine(host, "releases", File.ReadAllText(Path.Combine(host, "latest.txt")) + ".sig");
  byte[] b = File.ReadAllBytes(sig); b[5] ^= 1; File.WriteAllBytes(sig, b);
  Assert.Throws<InvalidDataException>(() => Engine(root, host).SealAtRest());
  Assert.Empty(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
 }

 [Fact]
 public void AJournalLeftByAnInterruptedRunIsRolledBack() {
  string host = Fixture.Folder(), root = Fixture.Folder();
  Fixture.Publish(Fixture.Client(), host, 1, false);
  Engine(root, host).SealAtRest();
  // As a run that stopped after swapping one file in and writing the receipt.
  Directory.CreateDirectory(Path.Combine(root, ".patch-state/backup/element"));
  File.Move(Path.Combine(root, "element/elementclient.exe"), Path.Combine(root, ".patch-state/backup/element/elementclient.exe"));
  Fixture.Write(root, "element/elementclient.exe", Encoding.ASCII.GetBytes("new"));
  Fixture.Write(root, "element/added.txt", Encoding.ASCII.GetBytes("new"));
  Journal j = new Journal { previous = Codec.Read<Receipt>(Path.Combine(root, ".patch-state/receipt.json")) };
  j.changes.Add(new Change { path = "element/elementclient.exe", existed = true }); j.changes.Add(new Change { path = "element/added.txt" });
  Codec.Save(Path.Combine(root, ".patch-state/journal.json"), j);
  Codec.Save(Path.Combine(root, ".patch-state/receipt.json"), new Receipt { version = 2, digest = new string('0', 64) });
  Assert.ThrowsAny<Exception>(() => Engine(root, Fixture.Folder()).SealAtRest());
  Assert.Equal(Fixture.Random(100), File.ReadAllBytes(Path.Combine(root, "element/elementclient.exe")));
  Assert.False(File.Exists(Path.Combine(root, "element/added.txt")));
  Assert.Equal(1, Codec.Read<Receipt>(Path.Combine(root, ".patch-state/receipt.json")).version);
  Assert.False(File.Exists(Path.Combine(root, ".patch-state/journal.json")));
 }

 [Fact]
 public void SealedAssetsArePlainOnlyWhileTheGameRuns() {
  string client = Fixture.Client(), host = Fixture.Folder(), root = Fixture.Folder();
  Process.Start(new ProcessStartInfo { FileName = "mcs", Arguments = "-out:" + Path.Combine(client, "element/elementclient.exe") + " " + Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/elementclient.cs")), UseShellExecute = false }).WaitForExit();
  Fixture.Publish(client, host, 1, true);
  Assert.Throws<InvalidDataException>(() => Engine(root, host).SealAtRest());
  Engine(root, host, Fixture.ContentKey).SealAtRest();
  Assert.False(File.Exists(Path.Combine(root, "element/data/models.pck")));
  Engine engine = Engine(root, host, Fixture.ContentKey);
  using (engine.Lock()) { Assert.Throws<IOException>(() => engine.Lock()); engine.EnsureStopped(); engine.RunSession(Guard); }
  string[] lines = File.ReadAllLines(Path.Combine(root, "element/logs/elementclient.log"));
  Assert.Contains("data/models.pck " + (Publisher.BlockSize + 10) + " " + Security.HashFile(Path.Combine(client, "element/data/models.pck")), lines);
  Assert.False(File.Exists(Path.Combine(root, "element/data/models.pck")));
  Assert.False(File.Exists(Path.Combine(root, ".patch-state/session")));
 }

 [Fact]
 public void ARunningSessionStopsTheNextRun() {
  string root = Fixture.Folder(); Process self = Process.GetCurrentProcess();
  Fixture.Write(root, ".patch-state/session", Encoding.ASCII.GetBytes(self.Id + " " + self.StartTime.ToUniversalTime().Ticks));
  Assert.Throws<IOException>(() => Engine(root, Fixture.Folder()).EnsureStopped());
  Fixture.Write(root, ".patch-state/session", Encoding.ASCII.GetBytes(self.Id + " 5"));
  Engine(root, Fixture.Folder()).EnsureStopped();
 }

 [Fact]
 public void ServerPreparationWaitsUntilTheHostIsReady() {
  string host = Fixture.Folder(); FolderFeed feed = new FolderFeed(host); List<string> said = new List<string>();
  File.WriteAllText(Path.Combine(host, "prepare.txt"), "Dang khoi dong may chu");
  ServerPreparation.Wait(feed, m => { said.Add(m); File.WriteAllText(Path.Combine(host, "prepare.txt"), "ready\n"); });
  Assert.Equal(new[] { "Dang khoi dong may chu" }, said);
  Assert.Equal(2, feed.Asked);
 }
}
