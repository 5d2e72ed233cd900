using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using AldeTia.Update;

// Publishes a client folder to a host folder: publish <client> <host> <version> <https base url> [publish.json]
// The signing key, the content key and trust.json are kept in the working folder, outside both.
static class Program {
 static int Main(string[] args) {
  if(args.Length<4){ Console.Error.WriteLine("publish <client> <host> <version> <https base url> [publish.json]"); return 2; }
  PublishSettings options=args.Length>4? Codec.Read<PublishSettings>(args[4]) : new PublishSettings(), defaults=new PublishSettings();
  // The JSON reader skips field initializers, so a field that publish.json leaves out takes its default here.
  foreach(FieldInfo f in typeof(PublishSettings).GetFields()) if(f.GetValue(options)==null) f.SetValue(options,f.GetValue(defaults));
  string keyPath=Path.GetFullPath("signing-key.xml"), contentPath=Path.GetFullPath("content.key");
  if(!File.Exists(keyPath)) using(RSACryptoServiceProvider r=Security.Rsa()) File.WriteAllText(keyPath,r.ToXmlString(true));
  byte[] contentKey=null;
  if(options.sealAssets){ if(!File.Exists(contentPath)){ byte[] k=new byte[32]; using(RandomNumberGenerator g=RandomNumberGenerator.Create()) g.GetBytes(k); File.WriteAllBytes(contentPath,k); } contentKey=File.ReadAllBytes(contentPath); }
  Release rel=Publisher.Publish(args[0],args[1],keyPath,long.Parse(args[2]),options,Console.WriteLine,contentKey);
  Settings trust=new Settings{baseUrl=args[3]};
  using(RSACryptoServiceProvider r=Security.Rsa()){ r.FromXmlString(File.ReadAllText(keyPath)); trust.publicKeyXml=r.ToXmlString(false); }
  if(contentKey!=null) trust.contentKey=Convert.ToBase64String(contentKey);
  Codec.Save("trust.json",trust);
  Console.WriteLine("Release "+rel.version+": "+rel.files.Count+" files; trust.json written to "+Path.GetFullPath("trust.json"));
  return 0;
 }
}
