using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AldeTia.Update {
 public interface IFeed { byte[] Get(string path,int limit); }
 /// <summary>
 /// Sealed-asset block: a fresh 16-byte IV, the AES-256-CBC ciphertext (PKCS7) and an HMAC-SHA256
 /// over both, with encryption and MAC keys derived from the 256-bit content key.
 /// </summary>
 public static class Cipher {
  public static int EncodedSize(int size){ return 16+(size/16+1)*16+32; }
  static byte[] Derive(byte[] key,string use){ if(key==null||key.Length!=32) throw new InvalidDataException("Can khoa noi dung 256 bit"); using(HMACSHA256 h=new HMACSHA256(key)) return h.ComputeHash(Encoding.ASCII.GetBytes(use)); }
  static byte[] Mac(byte[] key,byte[] data,int count){ using(HMACSHA256 h=new HMACSHA256(Derive(key,"mac"))) return h.ComputeHash(data,0,count); }
  public static byte[] Seal(byte[] plain,byte[] key) {
   using(Aes aes=Aes.Create()){ aes.Key=Derive(key,"enc"); aes.GenerateIV();
    byte[] body; using(ICryptoTransform t=aes.CreateEncryptor()) body=t.TransformFinalBlock(plain,0,plain.Length);
    byte[] result=new byte[16+body.Length+32]; Buffer.BlockCopy(aes.IV,0,result,0,16); Buffer.BlockCopy(body,0,result,16,body.Length);
    Buffer.BlockCopy(Mac(key,result,16+body.Length),0,result,16+body.Length,32); return result; }
  }
  public static byte[] Open(byte[] sealedData,byte[] key) {
   if(sealedData==null||sealedData.Length<64||(sealedData.Length-48)%16!=0) throw new InvalidDataException("Khoi ma hoa khong hop le");
   int n=sealedData.Length-32; byte[] mac=Mac(key,sealedData,n); int diff=0; for(int i=0;i<32;i++) diff|=mac[i]^sealedData[n+i];
   if(diff!=0) throw new InvalidDataException("Khoi ma hoa bi thay doi hoac sai khoa");
   using(Aes aes=Aes.Create()){ aes.Key=Derive(key,"enc"); byte[] iv=new byte[16]; Buffer.BlockCopy(sealedData,0,iv,0,16); aes.IV=iv;
    using(ICryptoTransform t=aes.CreateDecryptor()) return t.TransformFinalBlock(sealedData,16,n-16); }
  }
 }
 public static class Vault {
  /// <summary>
  /// The game's data packages, the .pck files under element/, are the assets that may be sealed.
  /// </summary>
  public static bool Asset(string path){ return path.StartsWith("element/",StringComparison.OrdinalIgnoreCase)&&path.EndsWith(".pck",StringComparison.OrdinalIgnoreCase); }
 }
}
