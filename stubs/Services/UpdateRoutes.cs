// STAND-IN: the vendor's update service (a route of the services stand-in). GET /api/updates/manifest
// answers with the newest release it holds in <data>/updates/<version>/ (a folder named like
// 0.1.0-preview.33; the number after "preview." is its sequence), listing every file in that folder
// with its SHA-256 and signed with the private key whose public half is ApplicationUpdates.PublicKey;
// with no release folder the signed manifest names none. GET /api/updates/files/<version>/<path>
// serves those files. A file <data>/updates/break-signature makes it alter the signature, to see
// the app refuse the manifest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

static partial class Services {
    /// <summary>Lives only here; the app carries the public half.</summary>
    const string UpdateSigningKey = "<RSAKeyValue><Modulus>u27Y9U+bJRYnb7ftvc1dxoZAITxN7zo+1SAUlUEsuq8D/yt/NBLyuqDAcOP0Cz8vbTILfCn2HoBcA3UXd38z8eoODVbsyQujeOOd3t+ROQvcMHF+/MO/LxQ9wPg0SANP8dMkZC3MxJNlHW9NpweD7D9pHkiwt4PtyTIjsW6m2G34NAldSfjap9UvwMf2W6y1rSasoSKysnoJR06qrOE0FkFjwizuhQSc2siWRn439XMfetzrnN0Ly5IqJvnZsHrNblUxeal4atbdAi8w59NrqkgfYNfpicKIz1uWQdw1EbJ7j4WW+LQ4k/5bGVFVP4EZAba0eCmOW9BBkUJGvjlGEQ==</Modulus><Exponent>AQAB</Exponent><P>wmaO61jSj6UOJjPdzVgfZPJPSNU3qg020ssiQh0hlwRuciz1K/SBknrhQ+2sxIHwavGmoK6GfCkUaD0Nhwfd49ixXt/1uDZ1L8YM5w/uTiVNf+35IHi4cpQeEba9fTH6iOs331rKw6ODNYtJ8ICuVlBoWScRgI39gFlG28vQbLE=</P><Q>9tMWgcXxjzUlXdRGOMjJjtNOF7EIQ3yGN6pxTFa0GN1gQc7fw4VAvtHigL1TkF2oL7jkFjXKd5j8/F952ZChx6tox705pzZHFgXsO9kexQWwvMraYHv9CHfGDAakH+oRt+VCzdc00/5BlWwGUwLM+U7CRoybfCvqoTSdPFKLR2E=</Q><DP>lusDvRWhsb6Ts3jEkqv9A2NRxdsxcaT8kLz+hZEUCKd6Ds10MIGLLeqTgya633t4561ejJOw+Cb0HtB29gNXcZFCccMwgahVZZc9YQxvFt/CwLRAmcLefqUaiunxRYZNV4o0QAO+Mg94x1KxPjLIJV4bBEtePQz+ZmvopK4fyqE=</DP><DQ>f6W5PRIGlB5THcxbKKDGhGPJPj1i3av3qbAu+eDZMQbD8iSv2mj+i/D1p8jB/6ZABbYj10yoUeO/6jDiTl8bG60M+kdlGpHaf4w+mND3tcL0nR53g3B78rYmqS+CD7M4yJb7ToLeokga2NDOEH4hTUmq9VtgSf5YUFhqfLjfqOE=</DQ><InverseQ>kEt6I8HQJPb/WFvfrps8vtpDaKwfu0InQzue5YjppP7ayh8M/1p98oXRWsXgOfq/jRxLQzc5JGkGM/Tk6jHFZA1phF6Pt4NBjGHLKMxfBzjDxS4NnpThMkUvFD3c+dUgrn6JE15XUCpEVWqZOUneWSwwmxDah0VbTK4QNpjo5lU=</InverseQ><D>BELm59zheBxi1SVnYFNU+HiA6MCIPRIj75CFJ0eODsh/3MNOZw6vOhMBjQ+BsufC2kazACWsFNFyRhnZaLwZoDxkCWWaiI+dLdhu9Gw8zwE4BlnuOyzwIc/h/4slFSYOIT9dqnFoIGgBeoPXTh7bnvlqGGgqrGFxfIuJSDVt0anUXLj88t6GDozIbLA9e/iLZgo3Er1pIh355SbN43YhkVeyK15AzC67rQTrBw/7o7mOH3ZfAHse6MhmtVkY67Sn9r1U5+JWwyAzo+Xit5Im3O3/GzbOceUUFQeYU9q9rbYTy9ghrITay+cHId7IWm//PiBVMIpsfTPb1nfDs5rEAQ==</D></RSAKeyValue>";

    static partial void UpdateRoutes() {
        Route("GET /api/updates/manifest", context => {
            string folder = Path.Combine(Data, "updates"); Directory.CreateDirectory(folder);
            object release = null; int newest = 0;
            foreach (string directory in Directory.GetDirectories(folder)) {
                string version = Path.GetFileName(directory); Match match = Regex.Match(version, @"^\d+\.\d+\.\d+-preview\.(\d+)$");
                if (!match.Success || int.Parse(match.Groups[1].Value) <= newest) continue;
                newest = int.Parse(match.Groups[1].Value);
                var files = new Dictionary<string, string>();
                foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                    using (var sha = SHA256.Create()) files[file.Substring(directory.Length + 1).Replace(Path.DirectorySeparatorChar, '/')] = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
                release = new { Version = version, Sequence = newest, Location = BaseUrl + "api/updates/files/" + version + "/", Files = files };
            }
            // Valid for a day from each request.
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(new { ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86400, Release = release }));
            byte[] signature;
            using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(UpdateSigningKey); signature = rsa.SignData(payload, "SHA256"); }
            if (File.Exists(Path.Combine(folder, "break-signature"))) signature[0] ^= 1;
            Reply(context, 200, new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) });
        });
        Route("GET /api/updates/files/", context => {
            string folder = Path.GetFullPath(Path.Combine(Data, "updates")) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring("/api/updates/files/".Length))));
            if (!path.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(path)) { Reply(context, 404, new { status = "not_found", message = "no such release file" }); return; }
            Send(context, 200, "application/octet-stream", File.ReadAllBytes(path));
        });
    }
}
