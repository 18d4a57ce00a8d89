using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CalraDex {
    /// <summary>A catalog entry: bundled ones name Package and Manual inside product.zip; online ones name Url and Filename.</summary>
    sealed class EcosystemProduct { public string Id,Name,Version,Kind,Sha256,Package,Manual,Url,Filename,GuideUrl; }
    sealed class EcosystemCatalog { public int Schema; public EcosystemProduct[] Products; }
    /// <summary>What the product center shows of the standard skill: the saved state, the detected assistant and the skill folder's assessment.</summary>
    sealed class ProductInventory { internal LocalState State; internal Detection Assistant; internal SkillAssessment Assessment; internal bool Installed,UpdateAvailable,RepairNeeded; }

    static class ProductCenterService {
        sealed class Settings { public bool AutomaticSkillUpdates=true; }
        static readonly string SettingsFile=Path.Combine(Engine.DataRoot,"product-settings.json");
        static Settings Load(){ try{Engine.PlainPath(SettingsFile);return File.Exists(SettingsFile)?Engine.Json.Deserialize<Settings>(File.ReadAllText(SettingsFile,Engine.Utf8))??new Settings():new Settings();}catch{return new Settings();} }
        /// <summary>Whether a skill Galsalia installed earlier is brought to V0.4.7 at start without asking; kept in DataRoot\product-settings.json.</summary>
        internal static bool AutomaticSkillUpdates { get { return Load().AutomaticSkillUpdates; } set { var settings=Load();settings.AutomaticSkillUpdates=value;Engine.WriteJson(SettingsFile,settings); } }
        internal static ProductInventory Read(){ return Read(Engine.LoadState(),Engine.Detect()); }
        /// <summary>
        /// A skill folder older than V0.4.7 has an update; one that is V0.4.7 (or unmarked) but differs from the package, or that a
        /// completed install recorded and is now gone, needs repair. A newer skill is left as it is.
        /// </summary>
        internal static ProductInventory Read(LocalState state,Detection assistant){
            var inventory=new ProductInventory{State=state,Assistant=assistant,Assessment=assistant.CanInstall?Engine.InspectSkill(assistant):new SkillAssessment()};var check=inventory.Assessment;
            Version current;bool older=Version.TryParse(check.CurrentVersion.TrimStart('v','V'),out current)&&current<new Version(0,4,7);
            inventory.Installed=check.Exists;inventory.UpdateAvailable=check.Exists&&!check.SameContent&&older;
            inventory.RepairNeeded=check.Exists?!check.SameContent&&!older&&!check.Downgrade:assistant.CanInstall&&state!=null&&state.SkillFilesInstalled;
            return inventory;
        }
        /// <summary>Only an update that needs no consent (the old skill is the one Galsalia installed) runs by itself.</summary>
        internal static bool CanAutomaticallyUpdate(ProductInventory inventory){ return inventory.Assistant.CanInstall&&inventory.UpdateAvailable&&!inventory.Assessment.RequiresConsent; }
    }

    /// <summary>The products offered: the catalog bundled in product.zip plus what the vendor's products server lists.</summary>
    static class OnlineProducts {
        static readonly object gate=new object();
        static EcosystemProduct[] online=new EcosystemProduct[0];
        static DateTime checkedAt=DateTime.MinValue;
        static string lastMessage="";
        /// <summary>Reads the server's catalog; a background refresh (manual false) reuses one from the last 10 minutes. Never throws: the message says what happened.</summary>
        internal static string Refresh(bool manual){
            lock(gate){
                if(!manual&&DateTime.UtcNow-checkedAt<TimeSpan.FromMinutes(10))return lastMessage;
                try{online=Fetch();checkedAt=DateTime.UtcNow;int updates=UpdatesAvailable();lastMessage=online.Length==0?"产品目录已是最新，暂无新的在线产品。":"已读取在线产品目录："+online.Length+" 个产品"+(updates>0?"，"+updates+" 个有新版本。":"。");}
                catch(WebException){lastMessage="暂时无法连接产品服务。随应用提供的产品仍可使用。";}
                catch(Exception ex){lastMessage="暂时无法读取在线产品："+ex.Message+" 随应用提供的产品仍可使用。";}
                return lastMessage;
            }
        }
        /// <summary>An online entry with a bundled id replaces it only when its version is higher; other ids are added.</summary>
        internal static EcosystemProduct[] Current(){ var list=EcosystemProducts.Catalog().ToList();foreach(var product in online){int index=list.FindIndex(x=>x.Id==product.Id);if(index<0)list.Add(product);else if(new Version(product.Version)>new Version(list[index].Version))list[index]=product;}return list.ToArray(); }
        internal static int UpdatesAvailable(){ var bundled=EcosystemProducts.Catalog();return online.Count(p=>bundled.Any(b=>b.Id==p.Id&&new Version(p.Version)>new Version(b.Version))); }
        /// <summary>The bundled package from product.zip, or the download (up to 100 MiB) for a product with a Url; the caller checks the hash.</summary>
        internal static byte[] Package(EcosystemProduct product){
            if(string.IsNullOrEmpty(product.Url))return EcosystemProducts.Read(product.Package);
            var request=(HttpWebRequest)WebRequest.Create(product.Url);request.Timeout=request.ReadWriteTimeout=30000;
            using(var response=request.GetResponse())using(var input=response.GetResponseStream())using(var buffer=new MemoryStream()){var chunk=new byte[81920];int read;while((read=input.Read(chunk,0,chunk.Length))>0){buffer.Write(chunk,0,read);if(buffer.Length>104857600)throw new Exception("产品包过大。");}return buffer.ToArray();}
        }
        /// <summary>
        /// The server's catalog passes the bundled catalog's rules, and each entry also needs a name, an http(s) Url, a plain
        /// Filename and, if any, an http(s) GuideUrl (the guide opens in the browser).
        /// </summary>
        static EcosystemProduct[] Fetch(){
            var request=(HttpWebRequest)WebRequest.Create(VendorService.Url+"/api/products/catalog");request.Accept="application/json";request.Timeout=request.ReadWriteTimeout=15000;EcosystemCatalog catalog;
            using(var response=request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream(),Engine.Utf8))catalog=new JavaScriptSerializer{MaxJsonLength=1048576}.Deserialize<EcosystemCatalog>(reader.ReadToEnd());
            if(catalog==null||catalog.Schema!=1||catalog.Products==null||catalog.Products.Length>50)throw new Exception("在线产品目录不正确。");
            Func<string,bool> web=value=>{Uri uri;return Uri.TryCreate(value,UriKind.Absolute,out uri)&&(uri.Scheme==Uri.UriSchemeHttp||uri.Scheme==Uri.UriSchemeHttps);};
            foreach(var p in catalog.Products)if(p==null||!Regex.IsMatch(p.Id??"","^galsalia-[a-z0-9-]{1,80}$")||!Regex.IsMatch(p.Version??"","^\\d+\\.\\d+\\.\\d+$")||!Regex.IsMatch(p.Sha256??"","^[a-f0-9]{64}$")||p.Kind!="skill"&&p.Kind!="expert"||string.IsNullOrWhiteSpace(p.Name)||!web(p.Url)||!Regex.IsMatch(p.Filename??"","^[A-Za-z0-9][A-Za-z0-9._-]{0,119}$")||!string.IsNullOrEmpty(p.GuideUrl)&&!web(p.GuideUrl))throw new Exception("在线产品目录含有不正确的条目。");
            if(catalog.Products.Select(p=>p.Id).Distinct().Count()!=catalog.Products.Length)throw new Exception("在线产品标识重复。");
            return catalog.Products;
        }
    }
}
