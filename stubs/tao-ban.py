#!/usr/bin/env python3
"""Stand-in publisher for the update server (not part of the product): makes one version.

From FOLDER shaped like an install (garvilio.exe, Game/garvilio.exe, Game/phien-ban.txt = the
version, ...) it writes garvilio-PC-<ver>.zip beside LINK's path inside SERVER and, at that path, the
metadata that the updater reads from LINK (the text of may-chu-cap-nhat.txt):
{"pc":{"version","url","sha256","size"},"min":{"pc"},"ghiChu"}.
Game/garvilio.exe is left out of the zip: Mono's extraction drops the exec bit that the stand-in
game (a native program) needs, so an install keeps the stand-in it was laid out with.
Usage: tao-ban.py FOLDER SERVER LINK [MIN [GHI_CHU]]
"""
import hashlib, json, os, sys, zipfile
from urllib.parse import urlsplit

goc, may_chu, link = sys.argv[1:4]
with open(os.path.join(goc, "Game", "phien-ban.txt"), encoding="utf-8") as f:
    ver = f.read().strip()
ten = "garvilio-PC-" + ver + ".zip"
u = urlsplit(link)
duong_tin = u.path.lstrip("/")
thu_muc_tin = os.path.dirname(duong_tin)
os.makedirs(os.path.join(may_chu, thu_muc_tin), exist_ok=True)
goi = os.path.join(may_chu, thu_muc_tin, ten)
with zipfile.ZipFile(goi, "w", zipfile.ZIP_DEFLATED) as z:
    for thu_muc, _, tep in os.walk(goc):
        for t in sorted(tep):
            duong = os.path.join(thu_muc, t)
            ten_goi = os.path.relpath(duong, goc).replace(os.sep, "/")
            if ten_goi != "Game/garvilio.exe":
                z.write(duong, ten_goi)
with open(goi, "rb") as f:
    sha = hashlib.sha256(f.read()).hexdigest()
thong_tin = {"pc": {"version": ver, "url": "%s://%s/%s" % (u.scheme, u.netloc, "/".join(filter(None, [thu_muc_tin, ten]))),
                    "sha256": sha, "size": os.path.getsize(goi)}}
if len(sys.argv) > 4 and sys.argv[4]: thong_tin["min"] = {"pc": sys.argv[4]}
if len(sys.argv) > 5: thong_tin["ghiChu"] = sys.argv[5]
with open(os.path.join(may_chu, duong_tin), "w", encoding="utf-8") as f:
    json.dump(thong_tin, f, ensure_ascii=False)
print(goi)
