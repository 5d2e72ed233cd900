/*
 * Publishes signed release manifests and holds the checks used on them. Publisher walks the
 * configured roots under a source folder and splits each file into blocks of up to BlockSize
 * bytes. It stores each block under the output folder by its SHA-256; sealed assets are stored
 * encrypted through Cipher, with an index. It then sorts the entries, runs Security.Validate, and
 * writes the JSON manifest, an RSA signature of the same bytes, and latest.txt naming the manifest
 * digest. Security supplies path confinement, hashing and signature checks, Codec does the JSON
 * and atomic writes, and HttpFeed fetches paths over HTTPS with size caps and retries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AldeTia.Update {
 /// <summary>
 /// hash and size describe the plaintext block. cipherHash and cipherSize are set only for sealed
 /// entries and are left out of the JSON when they are null or zero.
 /// </summary>
 [DataContract] public class Block {
  [DataMember] public string hash; [DataMember] public int size;
  [DataMember(EmitDefaultValue=false)] public string cipherHash;
  [DataMember(EmitDefaultValue=false)] public int cipherSize;
 }
 /// <summary>
 /// hash covers the whole file, and blocks are in file order. Validate requires mode to be managed
 /// or seed, and requires the block sizes to sum to size.
 /// </summary>
 [DataContract] public class Entry {
  [DataMember] public string path; [DataMember] public long size; [DataMember] public string hash;
  [DataMember] public string mode; [DataMember] public List<Block> blocks = new List<Block>();
  [DataMember(EmitDefaultValue=false)] public bool sealedAsset;
 }
 /// <summary>
 /// Field initializers apply only to objects built with new, as in Publish.
 /// DataContractJsonSerializer does not run them when decoding, so members missing from the JSON
 /// come back null or zero. Publish sets schema 2 when it seals assets.
 /// </summary>
 [DataContract] public class Release {
  [DataMember] public int schema = 1; [DataMember] public long version; [DataMember] public string expiresUtc;
  [DataMember] public string executable = "element/elementclient.exe";
  [DataMember] public string executable32 = "";
  [DataMember] public string arguments = "";
  [DataMember] public List<Entry> files = new List<Entry>();
 }
 [DataContract] public class Settings {
  [DataMember] public string baseUrl = "https://PATCH-DOMAIN.example/";
  [DataMember] public string publicKeyXml = "";
  [DataMember] public string title = "AldeTia - Cap nhat";
  [DataMember] public string subtitle = "Kiem tra va cap nhat truoc khi vao game";
  [DataMember] public string background = "#121A29";
  [DataMember] public string foreground = "#EDF2FA";
  [DataMember] public string accent = "#D5AD64";
  [DataMember] public string backgroundImage = "";
  [DataMember(EmitDefaultValue=false)] public string contentKey = "";
  [DataMember(EmitDefaultValue=false)] public bool autoPrepare;
 }
 /// <summary>
 /// A rule ending in "/" matches as a case-insensitive prefix; any other rule must equal the path.
 /// A managedUserdata match overrides exclude, so element/userdata/server/a.dat is published even
 /// though element/userdata/ is excluded.
 /// </summary>
 [DataContract] public class PublishSettings {
  [DataMember] public string[] roots = new string[] { "element" };
  [DataMember] public string[] exclude = new string[] { "element/logs/", "element/reportbugs/", "element/userdata/", "element/screenshots/", "element/gfx_bak.pck" };
  [DataMember] public string[] managedUserdata = new string[] { "element/userdata/server/" };
  [DataMember] public string executable = "element/elementclient.exe";
  [DataMember] public string executable32 = "";
  [DataMember] public string arguments = "";
  [DataMember(EmitDefaultValue=false)] public bool sealAssets;
 }
 [DataContract] public class Change { [DataMember] public string path; [DataMember] public bool existed; }
 [DataContract] public class Journal { [DataMember] public List<Change> changes = new List<Change>(); [DataMember] public Receipt previous; }
 [DataContract] public class Receipt { [DataMember] public long version; [DataMember] public string digest; }
 [DataContract] public class Stamp { [DataMember] public long size; [DataMember] public long ticks; }
 [DataContract] public class ScanCache { [DataMember] public string digest; [DataMember] public Dictionary<string,Stamp> files = new Dictionary<string,Stamp>(StringComparer.OrdinalIgnoreCase); }
 public static class Codec {
  public static byte[] Encode<T>(T data) { using (MemoryStream s = new MemoryStream()) { new DataContractJsonSerializer(typeof(T)).WriteObject(s,data); return s.ToArray(); } }
  public static T Decode<T>(byte[] data) { using (MemoryStream s = new MemoryStream(data)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s); }
  public static T Read<T>(string path) { return Decode<T>(File.ReadAllBytes(path)); }
  public static void Save<T>(string path,T data) { Atomic(path,Encode(data)); }
  /// <summary>
  /// Writes a uniquely named temp file beside the target, flushes it to disk, then swaps it in with
  /// Replace or Move, so readers see either the old file or the complete new one. The finally
  /// removes the temp only when the write or the swap threw.
  /// </summary>
  public static void Atomic(string path,byte[] data) {
   Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
   string tmp=path+".tmp-"+Guid.NewGuid().ToString("N");
   try { using(FileStream f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(data,0,data.Length);f.Flush(true);} if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path); }
   finally { if(File.Exists(tmp)) File.Delete(tmp); }
  }
 }
 public static class Security {
  /// <summary>
  /// Compares full paths case-insensitively after trimming trailing separators. The appended
  /// separator keeps C:\game2 from counting as inside C:\game, while the folder itself counts as
  /// within.
  /// </summary>
  public static bool Within(string path,string parent) {
   string p=Path.GetFullPath(path).TrimEnd('\\','/'), root=Path.GetFullPath(parent).TrimEnd('\\','/');
   return p.Equals(root,StringComparison.OrdinalIgnoreCase) || p.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
  }
  public static string Hash(byte[] data){ using(SHA256 sha=SHA256.Create()) return Hex(sha.ComputeHash(data)); }
  public static string HashFile(string path){ using(FileStream s=File.OpenRead(path)) using(SHA256 sha=SHA256.Create()) return Hex(sha.ComputeHash(s)); }
  static string Hex(byte[] bytes){ return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// Requires exactly 64 lowercase hex digits, the form Hex produces. \A and \z also reject a
  /// trailing newline, which $ would let through.
  /// </summary>
  public static bool IsHash(string h){ return h!=null && Regex.IsMatch(h,"\\A[0-9a-f]{64}\\z"); }
  public static RSACryptoServiceProvider Rsa(){ CspParameters p=new CspParameters(); p.ProviderType=24; RSACryptoServiceProvider r=new RSACryptoServiceProvider(3072,p); r.PersistKeyInCsp=false; return r; }
  public static byte[] Sign(byte[] bytes,string key){ using(RSACryptoServiceProvider r=Rsa()) { r.FromXmlString(key); return r.SignData(bytes,"SHA256"); } }
  /// <summary>
  /// Throws instead of returning false, and rejects any key shorter than 3072 bits even when its
  /// signature checks out.
  /// </summary>
  public static void Verify(byte[] bytes,byte[] sig,string key){ using(RSACryptoServiceProvider r=Rsa()) { r.FromXmlString(key); if(r.KeySize<3072||!r.VerifyData(bytes,"SHA256",sig)) throw new InvalidDataException("Chu ky ban cap nhat khong hop le."); } }
  /// <summary>
  /// Only forward-slash relative paths of at most 200 characters pass. A colon is refused to block
  /// drive letters and stream names. Segments may not be empty, "." or "..", end in a dot or space,
  /// contain invalid name characters, or be device names. For example, element/con.txt and
  /// element//a fail, while element/a.b/c passes.
  /// </summary>
  public static void Relative(string path) {
   if(string.IsNullOrEmpty(path)||path.Length>200||path.IndexOf('\\')>=0||path.StartsWith("/")||path.IndexOf(':')>=0) throw new InvalidDataException("Duong dan khong hop le: "+path);
   foreach(string part in path.Split('/')) if(part==""||part=="."||part==".."||part.EndsWith(".")||part.EndsWith(" ")||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||Regex.IsMatch(part,"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\\.)",RegexOptions.IgnoreCase)) throw new InvalidDataException("Duong dan khong an toan: "+path);
  }
  /// <summary>
  /// After the textual checks, the combined full path must still start with the root plus a
  /// separator. The loop then climbs from the target through every existing ancestor, up to and
  /// including the drive root, and throws on any reparse point. Nothing is created.
  /// </summary>
  public static string Resolve(string root,string path) {
   Relative(path); string rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
   string full=Path.GetFullPath(Path.Combine(rootFull,path.Replace('/',Path.DirectorySeparatorChar))); if(!full.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path escape");
   for(string p=full;!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p)) if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new IOException("Khong ho tro junction/symlink: "+p);
   return full;
  }
  public static void Validate(Release r) {
   if(r==null||(r.schema!=1 && r.schema!=2)||r.version<1||r.files==null||r.files.Count==0||r.files.Count>100000) throw new InvalidDataException("Manifest khong hop le");
   // The date is parsed with the invariant culture and treated as UTC when it carries no offset.
   // An unparseable or past date rejects the release.
   DateTime exp; if(!DateTime.TryParse(r.expiresUtc,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out exp)||exp<=DateTime.UtcNow) throw new InvalidDataException("Ban cap nhat het han. Lien he quan tri vien.");
   // foundExe32 starts true when no 32-bit executable is named, so that entry is only required
   // when one is set.
   HashSet<string> seenPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase); bool foundExe=false,foundExe32=string.IsNullOrEmpty(r.executable32);
   // Any path starting with element/.patch is refused, including element/.patchx. Duplicates are
   // caught case-insensitively through the set.
   foreach(Entry f in r.files){ Relative(f.path); if(!f.path.StartsWith("element/",StringComparison.OrdinalIgnoreCase) || f.path.StartsWith("element/.patch",StringComparison.OrdinalIgnoreCase) || !seenPaths.Add(f.path) || !IsHash(f.hash) || f.size<0 || f.blocks==null || (f.mode!="managed"&&f.mode!="seed")) throw new InvalidDataException("Muc file khong hop le");
    if(f.sealedAsset){ if(r.schema!=2 || !Vault.Asset(f.path) || f.mode!="managed") throw new InvalidDataException("Pham vi tai nguyen ma hoa khong hop le"); }
    // Block sizes must add up to the entry size; checked arithmetic throws instead of wrapping on
    // overflow. Each block is 1 byte to Publisher.BlockSize.
    long total=0; foreach(Block b in f.blocks){ if(!IsHash(b.hash)||b.size<1||b.size>Publisher.BlockSize) throw new InvalidDataException("Block khong hop le"); if(f.sealedAsset&&(!IsHash(b.cipherHash)||b.cipherSize!=Cipher.EncodedSize(b.size))) throw new InvalidDataException("Encrypted block invalid"); total=checked(total+b.size); }
    if(total!=f.size) throw new InvalidDataException("Kich thuoc file sai");
    // A seed entry with the executable's path does not count; it must be managed.
    if(f.path.Equals(r.executable,StringComparison.OrdinalIgnoreCase)&&f.mode=="managed") foundExe=true;
    if(f.path.Equals(r.executable32,StringComparison.OrdinalIgnoreCase)&&f.mode=="managed") foundExe32=true;
   }
   // Each path's ancestors are checked against the set. For example, element/a together with
   // element/a/b.txt throws, since element/a cannot be both a file and a folder.
   foreach(string p in seenPaths) { string a=p; while(a.Contains("/")){ a=a.Substring(0,a.LastIndexOf('/')); if(seenPaths.Contains(a)) throw new InvalidDataException("File/directory collision"); } }
   if(!foundExe||!foundExe32||!r.executable.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||(!string.IsNullOrEmpty(r.executable32)&&!r.executable32.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Executable phai duoc ky trong manifest");
  }
 }

 public class HttpFeed : IFeed {
  readonly Uri root;
  public HttpFeed(string url){ root=new Uri(url.TrimEnd('/')+"/"); if(root.Scheme!="https"||!string.IsNullOrEmpty(root.UserInfo)||!string.IsNullOrEmpty(root.Query)||!string.IsNullOrEmpty(root.Fragment)) throw new InvalidDataException("Host phai dung HTTPS"); ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; }
  /// <summary>
  /// Makes up to three attempts. Only WebException is retried, after 500 ms and then 1000 ms; the
  /// InvalidDataException from the status and size checks leaves at once.
  /// </summary>
  public byte[] Get(string path,int limit){ Security.Relative(path); Exception last=null;
   for(int i=0;i<3;i++){ try { HttpWebRequest req=(HttpWebRequest)WebRequest.Create(new Uri(root,path)); req.AllowAutoRedirect=false; req.Timeout=30000; req.ReadWriteTimeout=30000; req.UserAgent="AldeTiaPatcher/1.0";
    // An unknown length (-1) passes this header check; the read loop below enforces the limit on
    // the bytes actually received.
    using(HttpWebResponse res=(HttpWebResponse)req.GetResponse()){ if(res.StatusCode!=HttpStatusCode.OK || res.ContentLength>limit) throw new InvalidDataException("HTTP response rejected");
     using(Stream s=res.GetResponseStream()) using(MemoryStream m=new MemoryStream()){ byte[] b=new byte[65536]; int n; while((n=s.Read(b,0,b.Length))>0){ if(m.Length+n>limit) throw new InvalidDataException("Response too large"); m.Write(b,0,n);} return m.ToArray(); }
    } } catch(WebException e){ last=e; if(e.Response!=null) e.Response.Close(); if(i<2) Thread.Sleep(500*(i+1)); } }
   // Reached only after three WebExceptions, and wraps the last one.
   throw new IOException("Khong tai duoc ban cap nhat.",last);
  }
 }

 public class Publisher {
  /// <summary>
  /// 1 MiB; Validate rejects any block larger than this.
  /// </summary>
  public const int BlockSize=1048576;
  static bool Match(string path,string rule) { return rule.EndsWith("/")? path.StartsWith(rule,StringComparison.OrdinalIgnoreCase):path.Equals(rule,StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Yields files depth-first and lazily. A reparse point anywhere below the root throws mid-walk,
  /// after earlier files have already been stored. A root that is itself a file yields just that
  /// file.
  /// </summary>
  static IEnumerable<string> Walk(string root) { if(File.Exists(root)) yield return root; else { foreach(string entry in Directory.GetFileSystemEntries(root)) { if((File.GetAttributes(entry)&FileAttributes.ReparsePoint)!=0) throw new IOException("Symlink/junction bi tu choi: "+entry); if(Directory.Exists(entry)) foreach(string child in Walk(entry)) yield return child; else yield return entry; } } }
  public static Release Publish(string source,string output,string privateKey,long version,PublishSettings options,Action<string> log) { return Publish(source,output,privateKey,version,options,log,null); }
  public static Release Publish(string source,string output,string privateKey,long version,PublishSettings options,Action<string> log,byte[] contentKey) {
   // Trimming makes source.Length+1 skip exactly one separator when relative paths are cut out
   // below.
   source=Path.GetFullPath(source).TrimEnd('\\','/'); output=Path.GetFullPath(output);
   if(Security.Within(output,source)||Security.Within(source,output)) throw new IOException("Host output va client nguon phai nam trong hai thu muc tach biet.");
   // The key file must sit outside both trees so it is never published or overwritten.
   if(Security.Within(privateKey,source)||Security.Within(privateKey,output)) throw new IOException("Private key phai nam ngoai client va host output.");
   if(version<1||options==null||options.roots==null||options.exclude==null||options.managedUserdata==null) throw new InvalidDataException("Cau hinh publish khong hop le");
   // The key is read through Resolve on its own folder, so its file name passes Relative and its
   // ancestors pass the reparse check. It must hold a private part of at least 3072 bits.
   string key=File.ReadAllText(Security.Resolve(Path.GetDirectoryName(Path.GetFullPath(privateKey)),Path.GetFileName(privateKey))); using(RSACryptoServiceProvider r=Security.Rsa()){r.FromXmlString(key); if(r.PublicOnly||r.KeySize<3072)throw new InvalidDataException("Can khoa rieng RSA >= 3072 bit");}
   if(options.sealAssets&&(contentKey==null||contentKey.Length!=32))throw new InvalidDataException("Can khoa noi dung 256 bit");
   // Expiry is 30 days after publishing, in round-trip "o" format; Validate refuses the release
   // after that.
   Release rel=new Release(); rel.version=version; rel.expiresUtc=DateTime.UtcNow.AddDays(30).ToString("o"); rel.executable=options.executable; rel.executable32=options.executable32; rel.arguments=options.arguments;
   if(options.sealAssets)rel.schema=2;
   foreach(string root in options.roots) foreach(string file in Walk(Security.Resolve(source,root))) {
    // For example, source C:\src and file C:\src\element\a.pck give element/a.pck.
    string relativePath=file.Substring(source.Length+1).Replace('\\','/');
    bool keep=false,drop=false; foreach(string r in options.managedUserdata) if(Match(relativePath,r)) keep=true; foreach(string ex in options.exclude) if(Match(relativePath,ex)) drop=true;
    if(drop&&!keep) continue;
    log(relativePath); Entry e=new Entry{path=relativePath,mode="managed",sealedAsset=options.sealAssets&&Vault.Asset(relativePath)};
    using(FileStream s=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)) using(SHA256 all=SHA256.Create()) {
     // ReadBlock fills the whole buffer except at end of stream, so only the last block can be
     // short: a 2.5 MiB file gives 1048576, 1048576 and 524288 bytes. An empty file gets no
     // blocks, size 0 and the hash of empty input.
     byte[] data=new byte[BlockSize]; int n;
     while((n=ReadBlock(s,data))>0){ byte[] chunk=new byte[n]; Buffer.BlockCopy(data,0,chunk,0,n); all.TransformBlock(chunk,0,n,null,0); e.size+=n; string h=Security.Hash(chunk);
      Block block=new Block{hash=h,size=n}; e.blocks.Add(block);
      // The index, keyed by plaintext hash, lets a republish reuse the earlier ciphertext. Reuse
      // happens only if the stored file matches its hash and decrypts to this block; any failure
      // is swallowed and the block is sealed anew.
      if(e.sealedAsset){ string indexPath=Security.Resolve(output,"sealed-index/"+h+".json"); byte[] encrypted=null;
       if(File.Exists(indexPath)) try{ Block old=Codec.Read<Block>(indexPath); string p=Security.Resolve(output,"sealed/"+old.cipherHash+".bin"); byte[] b=File.ReadAllBytes(p); if(Security.Hash(b)==old.cipherHash&&Security.Hash(Cipher.Open(b,contentKey))==h) encrypted=b; }catch{}
       if(encrypted==null) encrypted=Cipher.Seal(chunk,contentKey);
       // Ciphertext is stored under its own hash and rewritten only when missing or corrupt. The
       // index entry is saved every time.
       block.cipherHash=Security.Hash(encrypted); block.cipherSize=encrypted.Length; string sealedPath=Security.Resolve(output,"sealed/"+block.cipherHash+".bin");
       if(!File.Exists(sealedPath)||Security.HashFile(sealedPath)!=block.cipherHash) Codec.Atomic(sealedPath,encrypted); Codec.Save(indexPath,block);
      } else { string objectPath=Security.Resolve(output,"objects/"+h); if(!File.Exists(objectPath)||Security.HashFile(objectPath)!=h) Codec.Atomic(objectPath,chunk); }
     }
     // Produces the same lowercase hex form as Security.Hash.
     all.TransformFinalBlock(new byte[0],0,0); e.hash=BitConverter.ToString(all.Hash).Replace("-","").ToLowerInvariant();
    } rel.files.Add(e);
   }
   // A case-insensitive sort makes entry order, and so the digest, independent of walk order.
   // Validation runs before any release file is written, though block objects are already on disk.
   rel.files.Sort(delegate(Entry a,Entry b){return StringComparer.OrdinalIgnoreCase.Compare(a.path,b.path);}); Security.Validate(rel);
   byte[] bytes=Codec.Encode(rel); string digest=Security.Hash(bytes);
   // latest.txt is written last, so it names a digest only once that manifest and its signature
   // both exist.
   Codec.Atomic(Security.Resolve(output,"releases/"+digest+".json"),bytes); Codec.Atomic(Security.Resolve(output,"releases/"+digest+".sig"),Security.Sign(bytes,key)); Codec.Atomic(Security.Resolve(output,"latest.txt"),Encoding.ASCII.GetBytes(digest)); return rel;
  }
  /// <summary>
  /// Loops because Stream.Read may return fewer bytes than asked. The result is short only at end
  /// of stream and 0 once the stream is exhausted.
  /// </summary>
  public static int ReadBlock(Stream input,byte[] buf) { int total=0,n; while(total<buf.Length&&(n=input.Read(buf,total,buf.Length-total))>0) total+=n; return total; }
 }
}
