#!/usr/bin/env python3
"""mergeproj.py PATH.csproj : resolve a merge conflict in a csproj. The Not-built-yet list becomes the
intersection of both sides' lists (a file built on either side stays built); the rest is taken from
ours, and the other side's changes outside the list are printed to be merged by hand."""
import re, subprocess, sys, difflib
path = sys.argv[1]
def show(stage):
    r = subprocess.run(["git", "show", f":{stage}:{path}"], capture_output=True, text=True)
    return r.stdout if r.returncode == 0 else ""
LABEL = '<ItemGroup Label="Not built yet">'
def split(t):
    m = re.search(re.escape(LABEL) + r"(.*?)</ItemGroup>", t, re.S)
    return set(re.findall(r'<Compile Remove="([^"]+)"\s*/>', m.group(1))), t[:m.start()] + "@@LIST@@" + t[m.end():]
base, ours, theirs = show(1), show(2), show(3)
lb, rb = split(base); lo, ro = split(ours); lt, rt = split(theirs)
import os
pdir = os.path.dirname(path)
def exists(rev, e):
    f = os.path.normpath(os.path.join(pdir, e))
    return subprocess.run(["git", "cat-file", "-e", f"{rev}:{f}"], capture_output=True).returncode == 0
# kept out: out on both sides, or out on one side and absent on the other
lst = (lo & lt) | {e for e in lo - lt if not exists("MERGE_HEAD", e)} | {e for e in lt - lo if not exists("HEAD", e)}
rest = ro
if rb == ro: rest = rt
elif rb != rt and rt != ro:
    import tempfile
    fs = []
    for s in (ro, rb, rt):
        f = tempfile.NamedTemporaryFile("w", suffix=".csproj", delete=False); f.write(s); f.close(); fs.append(f.name)
    if subprocess.run(["git", "merge-file", "-q", *fs]).returncode == 0:
        rest = open(fs[0]).read()
    else:
        print("both sides changed outside the list; theirs vs base:")
        sys.stdout.writelines(difflib.unified_diff(rb.splitlines(True), rt.splitlines(True)))
body = "".join(f'\n    <Compile Remove="{e}" />' for e in sorted(lst))
open(path, "w").write(rest.replace("@@LIST@@", LABEL + body + "\n  </ItemGroup>"))
print(f"{path}: ours {len(lo)}, theirs {len(lt)}, merged {len(lst)}")
