// STAND-IN: the vendor's online products server (a route set of the services stand-in). It serves a catalog
// of the product packages kept under DATA/products/ — catalog.json lists Id, Name, Version, Kind, Filename and
// GuideUrl, the packages lie beside it — with each package's SHA-256 computed from the file at the time of the
// request, and serves the packages and a short guide page per product. Without DATA/products/catalog.json it
// writes two products there first: a new skill, and a newer version of the bundled expert team.
//   GET /api/products/catalog            -> {Schema:1, Products:[{..., Sha256, Url}]}
//   GET /api/products/packages/FILENAME  -> the package bytes
//   GET /api/products/guides/ID          -> an HTML guide made from the catalog entry
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

static partial class Services {
    sealed class ProductEntry { public string Id, Name, Version, Kind, Filename, GuideUrl, Sha256, Url; }

    static string ProductsFolder { get { return Path.Combine(Data, "products"); } }

    static List<ProductEntry> ProductEntries() {
        string catalog = Path.Combine(ProductsFolder, "catalog.json");
        if (!File.Exists(catalog)) {
            Directory.CreateDirectory(ProductsFolder);
            WriteProductPackage("galsalia-customer-followup-1.0.0.zip", "galsalia-customer-followup/SKILL.md", "---\nname: galsalia-customer-followup\ndescription: 按客户档案的阶段与往来记录安排跟进提醒。\nversion: 1.0.0\n---\n\n# 客户跟进提醒\n\n读取客户档案与联系人往来，列出到期未跟进的客户和建议的下一步；只写入工作区，不发送邮件。\n");
            WriteProductPackage("galsalia-export-expert-team-1.1.0.zip", "galsalia-export-expert-team/team.json", "{\"id\":\"galsalia-export-expert-team\",\"name\":\"外贸专家团\",\"version\":\"1.1.0\",\"roles\":[\"市场分析师\",\"合规审核员\",\"物流顾问\"]}\n");
            File.WriteAllText(catalog, Json.Serialize(new[] {
                new ProductEntry { Id = "galsalia-customer-followup", Name = "客户跟进提醒", Version = "1.0.0", Kind = "skill", Filename = "galsalia-customer-followup-1.0.0.zip" },
                new ProductEntry { Id = "galsalia-export-expert-team", Name = "外贸专家团", Version = "1.1.0", Kind = "expert", Filename = "galsalia-export-expert-team-1.1.0.zip" } }), Encoding.UTF8);
        }
        return Json.Deserialize<List<ProductEntry>>(File.ReadAllText(catalog, Encoding.UTF8));
    }

    static void WriteProductPackage(string filename, string entryName, string text) {
        using (var archive = new ZipArchive(File.Create(Path.Combine(ProductsFolder, filename)), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open(), new UTF8Encoding(false))) writer.Write(text);
    }

    /// <summary>Only a plain file name directly in the products folder is served.</summary>
    static string ProductFile(string name) { return name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name != "." && name != ".." ? Path.Combine(ProductsFolder, name) : null; }

    static partial void ProductRoutes() {
        Route("GET /api/products/catalog", ctx => {
            var products = ProductEntries();
            foreach (var product in products) {
                using (var sha = SHA256.Create()) product.Sha256 = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(ProductFile(product.Filename)))).Replace("-", "").ToLowerInvariant();
                product.Url = BaseUrl + "api/products/packages/" + Uri.EscapeDataString(product.Filename);
                if (string.IsNullOrEmpty(product.GuideUrl)) product.GuideUrl = BaseUrl + "api/products/guides/" + product.Id;
            }
            Reply(ctx, 200, new { Schema = 1, Products = products });
        });
        Route("GET /api/products/packages/", ctx => {
            string path = ProductFile(Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath.Substring("/api/products/packages/".Length)));
            if (path == null || !File.Exists(path)) Reply(ctx, 404, new { status = "not_found", message = "no such package" });
            else Send(ctx, 200, "application/zip", File.ReadAllBytes(path));
        });
        Route("GET /api/products/guides/", ctx => {
            string id = ctx.Request.Url.AbsolutePath.Substring("/api/products/guides/".Length);
            var product = ProductEntries().FirstOrDefault(p => p.Id == id);
            if (product == null) { Reply(ctx, 404, new { status = "not_found", message = "no such product" }); return; }
            Send(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(product.Name) + "</title><h1>" + WebUtility.HtmlEncode(product.Name) + " V" + WebUtility.HtmlEncode(product.Version) + "</h1><p>包：" + WebUtility.HtmlEncode(product.Filename) + "</p><p>在 Galsalia 产品中心点击“准备安装”，再在 WorkBuddy 中粘贴部署指令。</p>"));
        });
    }
}
