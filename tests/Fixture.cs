using System;
using System.IO;
using System.Security.Cryptography;
using AldeTia.Update;

// Shared by the tests: one signing key a run (a 3072-bit key takes seconds under Mono), and made
// client and host folders in a temp folder of their own.
static class Fixture {
 public static readonly byte[] ContentKey = Random(32);
 // Made once by the type initializer, so test classes running in parallel share the same key.
 public static readonly string PrivateKey = NewKey();
 static string NewKey() { using (RSACryptoServiceProvider r = Security.Rsa()) return r.ToXmlString(true); }
 public static string PublicKey { get { using (RSACryptoServiceProvider r = Security.Rsa()) { r.FromXmlString(PrivateKey); return r.ToXmlString(false); } } }
 public static byte[] Random(int n) { byte[] b = new byte[n]; new System.Random(n).NextBytes(b); return b; }
 public static string Folder() { string d = Path.Combine(Path.GetTempPath(), "aldetia-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
 public static void Write(string root, string path, byte[] data) { string f = Path.Combine(root, path); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllBytes(f, data); }
 // A client with an executable, a data package of two blocks, excluded folders and managed userdata.
 public static string Client() {
  string c = Folder();
  Write(c, "element/elementclient.exe", Random(100));
  Write(c, "element/data/models.pck", Random(Publisher.BlockSize + 10));
  Write(c, "element/logs/old.log", Random(5));
  Write(c, "element/userdata/me.cfg", Random(6));
  Write(c, "element/userdata/server/list.txt", Random(7));
  return c;
 }
 // Publishes client to host with the shared key, kept in a folder outside both.
 public static Release Publish(string client, string host, long version, bool seal) {
  string keyFile = Path.Combine(Folder(), "key.xml"); File.WriteAllText(keyFile, PrivateKey);
  return Publisher.Publish(client, host, keyFile, version, new PublishSettings { sealAssets = seal }, s => { }, seal ? ContentKey : null);
 }
}
