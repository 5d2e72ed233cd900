/*
 * Checks the update library against temp folders from Fixture. Publishing writes latest.txt naming
 * a release whose bytes hash to that digest, a signature over those bytes and one stored object
 * per block; sealed publishing encrypts asset blocks with the content key. The rest covers the
 * cipher alone, the release rules Validate and Resolve enforce, and which URLs HttpFeed accepts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using AldeTia.Update;
using Xunit;

public class LibraryTests {
 [Fact]
 public void PublishWritesASignedReleaseWithAnObjectForEachBlock() {
  string host = Fixture.Folder();
  Release rel = Fixture.Publish(Fixture.Client(), host, 3, false);
  // latest.txt holds the release digest, which names both the .json and the .sig under releases.
  string digest = File.ReadAllText(Path.Combine(host, "latest.txt"));
  byte[] bytes = File.ReadAllBytes(Path.Combine(host, "releases", digest + ".json"));
  Assert.Equal(digest, Security.Hash(bytes));
  // Verify is called for its throw: returning means the signature matches the public key.
  Security.Verify(bytes, File.ReadAllBytes(Path.Combine(host, "releases", digest + ".sig")), Fixture.PublicKey);
  Release read = Codec.Decode<Release>(bytes); Security.Validate(read);
  // logs/old.log and userdata/me.cfg are left out while userdata/server/list.txt is kept.
  Assert.Equal(new[] { "element/data/models.pck", "element/elementclient.exe", "element/userdata/server/list.txt" }, read.files.Select(f => f.path));
  // Fixture writes models.pck as BlockSize + 10 bytes, which splits into a full block and a
  // 10-byte one.
  Assert.Equal(2, read.files[0].blocks.Count);
  // Each object file is named by the hash of its own content.
  foreach (Block b in read.files.SelectMany(f => f.blocks)) Assert.Equal(b.hash, Security.HashFile(Path.Combine(host, "objects", b.hash)));
 }

 [Fact]
 public void SealedPublishReusesEarlierCiphertext() {
  string client = Fixture.Client(), host = Fixture.Folder();
  Release first = Fixture.Publish(client, host, 1, true);
  Entry asset = first.files.Single(f => f.path.EndsWith(".pck"));
  // Sealing raises the schema to 2 and marks only the .pck asset; the executable stays plain.
  Assert.Equal(2, first.schema);
  Assert.True(asset.sealedAsset);
  Assert.False(first.files.Single(f => f.path.EndsWith(".exe")).sealedAsset);
  // A sealed block has no plaintext object; its ciphertext lives under sealed/, named by
  // cipherHash.
  Assert.False(File.Exists(Path.Combine(host, "objects", asset.blocks[0].hash)));
  // Random seeds with its length, so the same call rebuilds the package bytes, whose first ten
  // must match the opened first block.
  Assert.Equal(Fixture.Random(Publisher.BlockSize + 10).Take(10), Cipher.Open(File.ReadAllBytes(Path.Combine(host, "sealed", asset.blocks[0].cipherHash + ".bin")), Fixture.ContentKey).Take(10));
  Release second = Fixture.Publish(client, host, 2, true);
  // Sealing the same bytes twice gives different output, as the cipher test shows, so equal cipher
  // hashes mean the second publish reused the first ciphertext.
  Assert.Equal(asset.blocks.Select(b => b.cipherHash), second.files.Single(f => f.path.EndsWith(".pck")).blocks.Select(b => b.cipherHash));
 }

 [Fact]
 public void CipherRoundTripsAndRefusesAChangedByteOrAnotherKey() {
  byte[] plain = Encoding.UTF8.GetBytes("tai nguyen"), sealedData = Cipher.Seal(plain, Fixture.ContentKey);
  Assert.Equal(Cipher.EncodedSize(plain.Length), sealedData.Length);
  // Two seals of one plaintext under one key differ.
  Assert.NotEqual(sealedData, Cipher.Seal(plain, Fixture.ContentKey));
  Assert.Equal(plain, Cipher.Open(sealedData, Fixture.ContentKey));
  // Random(32) repeats the content key's bytes, so reversing them gives another key of the same
  // length.
  Assert.Throws<InvalidDataException>(() => Cipher.Open(sealedData, Fixture.Random(32).Reverse().ToArray()));
  // Flipping one bit of the sealed data must make Open fail.
  sealedData[20] ^= 1;
  Assert.Throws<InvalidDataException>(() => Cipher.Open(sealedData, Fixture.ContentKey));
 }

 /// <summary>
 /// The smallest release Validate accepts, one managed file with one block; each case below copies
 /// it and breaks one rule.
 /// </summary>
 static Release Valid() {
  Release r = new Release { version = 1, expiresUtc = DateTime.UtcNow.AddDays(1).ToString("o") };
  r.files.Add(new Entry { path = "element/elementclient.exe", mode = "managed", size = 1, hash = new string('a', 64), blocks = { new Block { hash = new string('b', 64), size = 1 } } });
  return r;
 }

 [Fact]
 public void ValidateAndResolveRefuseWhatTheClientMustNotApply() {
  Security.Validate(Valid());
  Assert.Throws<InvalidDataException>(() => Security.Resolve(Fixture.Folder(), "element/../../x"));
  // A path leaving the root through ".." is refused by Validate as well as by Resolve.
  Release escape = Valid(); escape.files[0].path = "element/../x"; Assert.Throws<InvalidDataException>(() => Security.Validate(escape));
  // Paths that differ only in case count as duplicates.
  Release twice = Valid(); twice.files.Add(Valid().files[0]); twice.files[1].path = "ELEMENT/elementclient.exe"; Assert.Throws<InvalidDataException>(() => Security.Validate(twice));
  Release expired = Valid(); expired.expiresUtc = DateTime.UtcNow.AddMinutes(-1).ToString("o"); Assert.Throws<InvalidDataException>(() => Security.Validate(expired));
  // A sealed entry is refused in a release of the default schema and accepted once schema is 2.
  Release sealedOne = Valid(); sealedOne.files.Add(Valid().files[0]); sealedOne.files[1].path = "element/a.pck"; sealedOne.files[1].sealedAsset = true;
  sealedOne.files[1].blocks[0].cipherHash = new string('c', 64); sealedOne.files[1].blocks[0].cipherSize = Cipher.EncodedSize(1);
  Assert.Throws<InvalidDataException>(() => Security.Validate(sealedOne));
  sealedOne.schema = 2; Security.Validate(sealedOne);
 }

 [Fact]
 public void HttpFeedTakesOnlyABareHttpsUrl() {
  // An https URL with host, port and path is accepted; plain http and credentials in the URL are
  // refused.
  new HttpFeed("https://localhost:8443/patch");
  Assert.Throws<InvalidDataException>(() => new HttpFeed("http://localhost:8443/"));
  Assert.Throws<InvalidDataException>(() => new HttpFeed("https://user:pw@localhost:8443/"));
 }
}
