#!/bin/bash
# Rebuilds Galsalia's embedded product:
#  1. Galsalia/resources/product.zip from Galsalia/product, deterministically (sorted entries,
#     stored, fixed 1980-01-01 timestamps, fixed attributes): the same tree gives the same bytes;
#  2. Galsalia/resources/product-hashes.json: SHA-256 of every file, keyed by its path relative
#     to the product root with '\' separators (Engine.ProductHashes turns them into this machine's
#     Path.DirectorySeparatorChar);
#  3. builds Uninstall.exe from Uninstall/ in a scratch copy (Deterministic + PathMap: the same
#     sources give the same bytes in any folder) with the configuration Galsalia.exe will embed;
#  4. rewrites the fixed SHA-256 literals of product.zip and Uninstall.exe in Engine.cs,
#     WindowsIntegration.cs and ProgramFilesDeployment.cs.
# Rerun it whenever Galsalia/product or anything in Uninstall/ changes.
# usage: Galsalia/make-product.sh [REPO]   (env: PRODUCT_SRC, CONFIGURATION=Debug)
set -euo pipefail
REPO=$(cd "${1:-$(dirname "$0")/..}" && pwd); SRC=${PRODUCT_SRC:-$REPO/Galsalia/product}; CONFIGURATION=${CONFIGURATION:-Debug}
RES="$REPO/Galsalia/resources"; CODE="$REPO/Galsalia/src"
python3 - "$SRC" "$RES" <<'EOF'
import sys, os, zipfile, hashlib, json
src, out = sys.argv[1], sys.argv[2]
files = sorted(os.path.relpath(os.path.join(d, f), src).replace(os.sep, '/') for d, _, fs in os.walk(src) for f in fs)
hashes = {}
with zipfile.ZipFile(os.path.join(out, 'product.zip'), 'w', zipfile.ZIP_STORED) as z:
    for rel in files:
        data = open(os.path.join(src, rel), 'rb').read()
        info = zipfile.ZipInfo(rel, (1980, 1, 1, 0, 0, 0)); info.create_system = 0; info.external_attr = 0
        z.writestr(info, data)
        hashes[rel.replace('/', '\\')] = hashlib.sha256(data).hexdigest()
with open(os.path.join(out, 'product-hashes.json'), 'w', encoding='utf-8', newline='\n') as f:
    json.dump(hashes, f, ensure_ascii=False, indent=1, sort_keys=True); f.write('\n')
EOF
ZIP_SHA=$(sha256sum "$RES/product.zip" | cut -d' ' -f1)
SCRATCH=$(mktemp -d /tmp/make-product.XXXXXX); trap 'rm -rf "$SCRATCH"' EXIT
rsync -a --exclude bin --exclude obj "$REPO/Uninstall/" "$SCRATCH/Uninstall/"
(cd "$SCRATCH/Uninstall" && dotnet build -c "$CONFIGURATION" -nologo -v q >/dev/null)
UNINSTALL_SHA=$(sha256sum "$SCRATCH/Uninstall/bin/$CONFIGURATION/net48/Uninstall.exe" | cut -d' ' -f1)
# The current literals, read where Register records the two files.
OLD_UNINSTALL=$(grep -oP 'AddFile\(record, Uninstaller, "\K[0-9a-f]{64}' "$CODE/WindowsIntegration.cs")
OLD_ZIP=$(grep -oP 'Engine\.AppDir, "product\.zip"\), "\K[0-9a-f]{64}' "$CODE/WindowsIntegration.cs")
for f in Engine.cs WindowsIntegration.cs ProgramFilesDeployment.cs; do
  sed -i "s/$OLD_UNINSTALL/$UNINSTALL_SHA/g; s/$OLD_ZIP/$ZIP_SHA/g" "$CODE/$f"
done
echo "product.zip   $ZIP_SHA (was $OLD_ZIP)"
echo "Uninstall.exe $UNINSTALL_SHA (was $OLD_UNINSTALL)"
