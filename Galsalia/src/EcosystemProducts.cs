/*
 * Delivers the products offered in the app. Read takes a file from the embedded product.zip only
 * if the manifest lists its name and its SHA-256 matches, and Catalog validates the bundled
 * catalog. Prepare verifies a package from OnlineProducts, then writes it, a manual and an import
 * instruction into a folder per product and version. PreserveWrite never overwrites a file that is
 * already there; a differing file stops preparation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CalraDex
{
 /// <summary>
 /// Holds the full paths of the written package and manual, and the instruction text that is also
 /// saved beside them.
 /// </summary>
 sealed class PreparedProduct { internal string Package, Manual, Instruction; }
 static class EcosystemProducts
 {
  /// <summary>
  /// Produces lowercase hex SHA-256, 64 characters, which is the form the manifest and catalog
  /// hashes are compared against.
  /// </summary>
  static string Hash(byte[] data) { using (SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant(); }
  /// <summary>
  /// Rejects names outside "ecosystem/", containing "..", backslashes or colons before any lookup;
  /// the manifest is keyed with the platform's separator, so "/" is swapped only for the lookup while the zip
  /// lookup keeps forward slashes.
  /// </summary>
  internal static byte[] Read(string name){ if(!name.StartsWith("ecosystem/",StringComparison.Ordinal)||name.Contains("..")||name.Contains("\\")||name.Contains(":")) throw new Exception("产品资源位置无效。"); Dictionary<string,string> manifest=Engine.ProductFileHashes(); string expected; if(!manifest.TryGetValue(name.Replace('/',Path.DirectorySeparatorChar),out expected)) throw new Exception("产品资源未在受信清单中。"); using(Stream zip=Assembly.GetExecutingAssembly().GetManifestResourceStream("product.zip")) using(System.IO.Compression.ZipArchive archive=new System.IO.Compression.ZipArchive(zip,System.IO.Compression.ZipArchiveMode.Read)){ System.IO.Compression.ZipArchiveEntry entry=archive.GetEntry(name); if(entry==null||entry.Length>4194304) throw new Exception("产品资源缺失或过大。"); using(Stream input=entry.Open()) using(MemoryStream ms=new MemoryStream()) { input.CopyTo(ms); byte[] data=ms.ToArray(); if(Hash(data)!=expected) throw new Exception("产品资源校验失败。"); return data; } } }
  /// <summary>
  /// The catalog must have schema 1 and 1 to 50 products, each with a "galsalia-" id, an x.y.z
  /// version, a 64-char lowercase hash and kind "skill" or "expert"; duplicate ids fail the whole
  /// catalog.
  /// </summary>
  internal static EcosystemProduct[] Catalog(){ EcosystemCatalog c=Engine.Json.Deserialize<EcosystemCatalog>(Engine.Utf8.GetString(Read("ecosystem/catalog.json"))); if(c==null||c.Schema!=1||c.Products==null||c.Products.Length<1||c.Products.Length>50) throw new Exception("产品目录不正确。"); foreach(EcosystemProduct p in c.Products) { if(!Regex.IsMatch(p.Id??"","^galsalia-[a-z0-9-]{1,80}$")||!Regex.IsMatch(p.Version??"","^\\d+\\.\\d+\\.\\d+$")||!Regex.IsMatch(p.Sha256??"","^[a-f0-9]{64}$")||p.Kind!="skill"&&p.Kind!="expert") throw new Exception("产品标识或版本不正确。"); } if(c.Products.Select(p=>p.Id).Distinct().Count()!=c.Products.Length) throw new Exception("产品标识重复。"); return c.Products; }
  /// <summary>
  /// Single throws unless exactly one current product has the id. The folder is
  /// root\{id}\{version}, for example root\galsalia-demo\1.2.0. It must lie under root plus a
  /// separator, compared case-insensitively, so an id or version that climbs out of root fails. A
  /// product without Url uses its bundled package name and bundled manual. A product with Url uses
  /// Filename and a generated HTML page; the name is HTML-encoded and the guide link
  /// attribute-encoded. The instruction's wording depends on whether Kind is "expert" or anything
  /// else.
  /// </summary>
  internal static PreparedProduct Prepare(string id,string destinationRoot=null){ EcosystemProduct product=OnlineProducts.Current().Single(x=>x.Id==id); byte[] package=OnlineProducts.Package(product); if(Hash(package)!=product.Sha256) throw new Exception("产品包校验失败。"); string root=Path.GetFullPath(destinationRoot ?? Path.Combine(Engine.DataRoot,"product-delivery")); Engine.PlainPath(root); string dir=Path.Combine(root,product.Id,product.Version); Engine.PlainPath(dir); if(!Path.GetFullPath(dir).StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new Exception("产品目录超出准备位置。"); Directory.CreateDirectory(dir); string pkg=Path.Combine(dir,Path.GetFileName(string.IsNullOrEmpty(product.Url)?product.Package:product.Filename)); string manual=Path.Combine(dir,"使用手册.html"); PreserveWrite(pkg,package); byte[] manualBytes=string.IsNullOrEmpty(product.Url)?Read(product.Manual):Engine.Utf8.GetBytes("<!doctype html><meta charset=\"utf-8\"><h1>"+System.Web.HttpUtility.HtmlEncode(product.Name)+" V"+product.Version+"</h1><p>更新包已校验和准备，尚未确认WorkBuddy导入。原客户资料保留。</p><p><a href=\""+System.Web.HttpUtility.HtmlAttributeEncode(product.GuideUrl)+"\">查看最新使用手册与更新说明</a></p>"); PreserveWrite(manual,manualBytes); string message="请使用 WorkBuddy 内置的"+(product.Kind=="expert"?"专家/专家团管理":"技能管理")+"能力，先校验以下本地产品包，再导入当前用户的"+(product.Kind=="expert"?"我的专家团":"技能目录")+"。\r\n产品："+product.Name+"\r\n标识："+product.Id+"\r\n版本："+product.Version+"\r\n包："+pkg+"\r\nSHA-256："+product.Sha256+"\r\n保留客户资料与其他产品；已有同名内容先核对，不能直接覆盖未知修改。同版本同指纹直接复用。有差异请先说明并确认备份。专家团应按原包注册真实岗位，不用普通角色模拟安装。完成后核对实际位置、版本和可用入口；工具不支持就明确说明，不声称已安装。不要联网发送、不要代发邮件。"; PreserveWrite(Path.Combine(dir,"部署指令.txt"),Engine.Utf8.GetBytes(message)); return new PreparedProduct{Package=pkg,Manual=manual,Instruction=message}; }
  /// <summary>
  /// An identical existing file is left as it is, so preparing again can be repeated. Different
  /// content throws with the path and keeps the file. CreateNew makes the write fail, rather than
  /// replace the file, if one appears after the existence check.
  /// </summary>
  static void PreserveWrite(string path,byte[] bytes){ Engine.PlainPath(path); if(File.Exists(path)){ if(!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new Exception("已准备的资料有修改，已保留："+path+"。请先备份后再准备。"); return; } using(FileStream file=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)) file.Write(bytes,0,bytes.Length); }
 }
}
