#!/usr/bin/env python3
"""Rewrites build/not-built.txt: builds each project, leaves out the first commit's files that
show errors, and repeats until the build is green; files that compile again leave the list.
Notes ('# ...') of files that stay listed are kept. Run from anywhere in the checkout:
  python3 build/update-not-built.py            (starts from an empty list)
  python3 build/update-not-built.py --keep     (starts from the current list)"""
import os, re, subprocess, sys

root = subprocess.run(["git", "rev-parse", "--show-toplevel"], capture_output=True, text=True).stdout.strip()
os.chdir(root)
PROJECTS = ["004_OBTAVELCommon/OBTAVELCommon.csproj", "006_Infragistics/Infragistics.csproj",
            "003_OBTAVELWeb/OBTAVELWeb.csproj", "007_PkgMgr/PkgMgr.csproj",
            "008_PrintSuperVisor/PrintSuperVisor.csproj"]
LIST = "build/not-built.txt"
first = set(subprocess.run(["git", "ls-tree", "-r", "--name-only", "HEAD"], capture_output=True,
                           text=True).stdout.split("\n"))
notes, out = {}, []
if os.path.exists(LIST):
    for line in open(LIST, encoding="utf-8"):
        path, _, note = line.partition("#")
        if path.strip():
            notes[path.strip()] = note.strip()
            if "--keep" in sys.argv or note.strip():
                out.append(path.strip())
err = re.compile(r"^(/[^(]+\.cs)\(\d+,\d+\): error")

def write():
    with open(LIST, "w", encoding="utf-8") as f:
        for p in sorted(set(out)):
            f.write(p + ("  # " + notes[p] if notes.get(p) else "") + "\n")

for proj in PROJECTS:
    while True:
        write()
        r = subprocess.run(["dotnet", "build", proj, "-nologo", "-v:q", "-clp:NoSummary"],
                           capture_output=True, text=True)
        bad = set()
        for line in r.stdout.splitlines():
            m = err.match(line.strip())
            if m:
                p = os.path.relpath(m.group(1), root)
                if p in first and p not in out:
                    bad.add(p)
        print(proj, "errors in", len(bad), "files", "ok" if r.returncode == 0 else "")
        if not bad:
            if r.returncode != 0:
                print("\n".join(l for l in r.stdout.splitlines() if "error" in l)[:3000])
            break
        out.extend(bad)
write()
