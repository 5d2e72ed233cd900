using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace AldeTia.Update {
 /// <summary>
 /// Keeps the game root in step with the release on the patch host. Its state lies under .patch-state
 /// (receipt, journal, scan cache, lock, session); the ciphertext blocks of sealed assets lie in the
 /// vault under element/.patch and are made plain only while a game session runs.
 /// </summary>
 public class Engine {
  readonly string root,state,publicKey; readonly IFeed feed; readonly Action<string,int> progress; readonly byte[] contentKey;
  public Engine(string root,IFeed feed,string publicKeyXml,Action<string,int> progress,byte[] contentKey){ this.root=Path.GetFullPath(root); state=Path.Combine(this.root,".patch-state"); this.feed=feed; publicKey=publicKeyXml; this.progress=progress; this.contentKey=contentKey; }
  string State(string path){ return Security.Resolve(state,path); }
  string Vault(Block b){ return Security.Resolve(root,"element/.patch/"+b.cipherHash+".bin"); }
  /// <summary>
  /// FileShare.None refuses a second holder in this process and FileStream.Lock one in another
  /// process, also under Mono.
  /// </summary>
  public IDisposable Lock(){ Directory.CreateDirectory(state); FileStream f=null;
   try { f=new FileStream(State("lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); f.Lock(0,1); return f; }
   catch(IOException){ if(f!=null) f.Dispose(); throw new IOException("Mot launcher khac dang xu ly thu muc game nay."); }
  }
  /// <summary>
  /// The session file names the guard's process id and start time, so a process that later takes
  /// the same id does not count as the game.
  /// </summary>
  public void EnsureStopped(){ string p=State("session"); if(!File.Exists(p)) return; string[] s=File.ReadAllText(p).Split(' '); bool running=false;
   try { using(Process g=Process.GetProcessById(int.Parse(s[0]))) running=!g.HasExited&&Math.Abs(g.StartTime.ToUniversalTime().Ticks-long.Parse(s[1]))<TimeSpan.TicksPerSecond; } catch(ArgumentException){} catch(InvalidOperationException){}
   if(running) throw new IOException("Game van dang chay. Hay thoat game truoc khi cap nhat.");
   File.Delete(p);
  }
  public void RunSession(string guardPath){ Release rel=Update();
   string exe=Security.Resolve(root,string.IsNullOrEmpty(rel.executable32)||Environment.Is64BitOperatingSystem? rel.executable : rel.executable32);
   try { progress("Dang mo khoa tai nguyen...",96); Unseal(rel);
    using(Process p=Process.Start(new ProcessStartInfo{FileName=guardPath,Arguments="\""+exe+"\" "+rel.arguments,UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(exe)})){
     Codec.Atomic(State("session"),Encoding.ASCII.GetBytes(p.Id+" "+p.StartTime.ToUniversalTime().Ticks)); progress("Game dang chay...",100); p.WaitForExit(); }
   } finally { Rest(rel); if(File.Exists(State("session"))) File.Delete(State("session")); }
  }
  public void SealAtRest(){ Rest(Update()); progress("Da kiem tra xong.",100); }
  void Rest(Release rel){ foreach(Entry e in rel.files) if(e.sealedAsset&&File.Exists(Security.Resolve(root,e.path))) File.Delete(Security.Resolve(root,e.path)); }
  void Unseal(Release rel){ foreach(Entry e in rel.files) if(e.sealedAsset){ string target=Security.Resolve(root,e.path); Directory.CreateDirectory(Path.GetDirectoryName(target)); Assemble(target,e,b=>Cipher.Open(File.ReadAllBytes(Vault(b)),contentKey)); } }
  /// <summary>
  /// Writes an entry's plain blocks to file, checking each block and then the whole file against
  /// the release's hashes.
  /// </summary>
  static void Assemble(string file,Entry e,Func<Block,byte[]> plain){
   using(FileStream o=new FileStream(file,FileMode.Create,FileAccess.Write)) foreach(Block b in e.blocks){ byte[] d=plain(b); Check(d,b.hash); o.Write(d,0,d.Length); }
   if(Security.HashFile(file)!=e.hash) throw new InvalidDataException("File sai hash: "+e.path);
  }
  static void Check(byte[] data,string hash){ if(Security.Hash(data)!=hash) throw new InvalidDataException("Block tai ve sai hash"); }
  /// <summary>
  /// A file counts as current when its size and last-write time match the scan cache, else when it
  /// hashes to the release's hash, which is then recorded.
  /// </summary>
  static bool Current(ScanCache cache,string key,string file,long size,string hash){ FileInfo fi=new FileInfo(file); if(!fi.Exists) return false; Stamp s;
   if(cache.files.TryGetValue(key,out s)&&s.size==fi.Length&&s.ticks==fi.LastWriteTimeUtc.Ticks) return true;
   if(fi.Length!=size||Security.HashFile(file)!=hash) return false; cache.files[key]=new Stamp{size=fi.Length,ticks=fi.LastWriteTimeUtc.Ticks}; return true;
  }
  Receipt Receipt(){ return File.Exists(State("receipt.json"))? Codec.Read<Receipt>(State("receipt.json")) : null; }
  void Clean(){ foreach(string d in new[]{"backup","staging"}) if(Directory.Exists(State(d))) Directory.Delete(State(d),true); }
  /// <summary>
  /// Puts back the files and the receipt of a run that stopped between saving its journal and
  /// finishing.
  /// </summary>
  void Rollback(){ string p=State("journal.json"); if(!File.Exists(p)) return; Journal j=Codec.Read<Journal>(p); progress("Khoi phuc lan cap nhat bi gian doan...",0);
   foreach(Change c in j.changes){ string target=Security.Resolve(root,c.path),backup=State("backup/"+c.path);
    if(File.Exists(backup)){ if(File.Exists(target)) File.Delete(target); File.Move(backup,target); } else if(!c.existed&&File.Exists(target)) File.Delete(target); }
   if(j.previous!=null) Codec.Save(State("receipt.json"),j.previous); else if(File.Exists(State("receipt.json"))) File.Delete(State("receipt.json"));
   File.Delete(p); Clean();
  }
  Release Update(){ Rollback(); Clean(); progress("Dang kiem tra ban cap nhat...",0);
   string digest=Encoding.ASCII.GetString(feed.Get("latest.txt",256)).Trim(); if(!Security.IsHash(digest)) throw new InvalidDataException("latest.txt khong hop le");
   byte[] bytes=feed.Get("releases/"+digest+".json",64<<20); if(Security.Hash(bytes)!=digest) throw new InvalidDataException("Manifest khong khop digest");
   Security.Verify(bytes,feed.Get("releases/"+digest+".sig",4096),publicKey); Release rel=Codec.Decode<Release>(bytes); Security.Validate(rel);
   foreach(Entry e in rel.files){ Security.Resolve(root,e.path); if(e.sealedAsset&&(contentKey==null||contentKey.Length!=32)) throw new InvalidDataException("Ban cap nhat co tai nguyen ma hoa nhung launcher chua co khoa noi dung."); }
   ScanCache cache=null; try { cache=Codec.Read<ScanCache>(State("scan.json")); } catch {}
   if(cache==null||cache.digest!=digest||cache.files==null) cache=new ScanCache{digest=digest};
   List<Entry> changes=new List<Entry>(); Directory.CreateDirectory(State("staging"));
   for(int i=0;i<rel.files.Count;i++){ Entry e=rel.files[i]; progress("Kiem tra "+e.path,90*i/rel.files.Count);
    if(e.sealedAsset){ foreach(Block b in e.blocks) if(!Current(cache,"element/.patch/"+b.cipherHash,Vault(b),b.cipherSize,b.cipherHash)){ byte[] d=feed.Get("sealed/"+b.cipherHash+".bin",b.cipherSize); Check(d,b.cipherHash); Codec.Atomic(Vault(b),d); } continue; }
    string target=Security.Resolve(root,e.path); if(File.Exists(target)&&(e.mode=="seed"||Current(cache,e.path,target,e.size,e.hash))) continue;
    string staged=State("staging/"+changes.Count); changes.Add(e);
    Assemble(staged,e,b=>feed.Get("objects/"+b.hash,Publisher.BlockSize));
   }
   if(changes.Count>0){ progress("Dang cap nhat "+changes.Count+" file...",90); Journal j=new Journal{previous=Receipt()};
    foreach(Entry e in changes) j.changes.Add(new Change{path=e.path,existed=File.Exists(Security.Resolve(root,e.path))});
    Codec.Save(State("journal.json"),j);
    for(int i=0;i<changes.Count;i++){ string target=Security.Resolve(root,changes[i].path),backup=State("backup/"+changes[i].path);
     if(j.changes[i].existed){ Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Move(target,backup); } else Directory.CreateDirectory(Path.GetDirectoryName(target));
     File.Move(State("staging/"+i),target); Current(cache,changes[i].path,target,changes[i].size,changes[i].hash); }
   }
   Codec.Save(State("receipt.json"),new Receipt{version=rel.version,digest=digest}); Codec.Save(State("scan.json"),cache);
   if(File.Exists(State("journal.json"))) File.Delete(State("journal.json")); Clean(); return rel;
  }
 }
 public static class ServerPreparation {
  /// <summary>
  /// Asks the patch host's prepare.txt every few seconds until its first line is "ready"; any other
  /// text is passed to log. Gives up after ten minutes.
  /// </summary>
  public static void Wait(IFeed feed,Action<string> log){ DateTime end=DateTime.UtcNow.AddMinutes(10);
   for(;;){ string text=Encoding.UTF8.GetString(feed.Get("prepare.txt",4096)).Trim(); if(text.Split('\n')[0].Trim()=="ready") return;
    if(DateTime.UtcNow>=end) throw new TimeoutException("May chu game chua san sang. Hay thu lai sau.");
    log(text.Length>0? text : "Dang cho may chu game san sang..."); Thread.Sleep(3000); }
  }
 }
}
