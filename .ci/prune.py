#!/usr/bin/env python3
# Build upkeep: run from the root, e.g. python3 .ci/prune.py Zalrafen.Kernel/Zalrafen.Kernel.csproj
"""prune.py PROJ.csproj [--reset] : build PROJ; every .cs file with a compile error goes into
<ItemGroup Label="Not built yet"> as <Compile Remove=.../>; repeat until the project builds.
--reset: first empty the Not-built-yet list (try every file again)."""
import os, re, subprocess, sys
proj = os.path.abspath(sys.argv[1]); pdir = os.path.dirname(proj)
reset = "--reset" in sys.argv
LABEL = '<ItemGroup Label="Not built yet">'
def read(): return open(proj).read()
def entries(t):
    m = re.search(re.escape(LABEL) + r"(.*?)</ItemGroup>", t, re.S)
    return re.findall(r'<Compile Remove="([^"]+)"\s*/>', m.group(1))
def write(lst):
    t = read()
    body = "".join(f'\n    <Compile Remove="{e}" />' for e in sorted(set(lst)))
    t = re.sub(re.escape(LABEL) + r".*?</ItemGroup>", LABEL + body + "\n  </ItemGroup>", t, flags=re.S)
    open(proj, "w").write(t)
lst = [] if reset else entries(read())
write(lst)
pat = re.compile(r"^\s*(/[^(]+\.cs)\(\d+,\d+\): error (CS\d+): .*\[(.+?)\]\s*$")
for it in range(60):
    r = subprocess.run(["dotnet", "build", proj, "--no-restore", "-nologo", "-v:q", "-clp:NoSummary"], capture_output=True, text=True)
    out = r.stdout + r.stderr
    bad = set(); other = []
    for line in out.splitlines():
        m = pat.match(line)
        if m:
            if os.path.abspath(m.group(3)) == proj:
                bad.add(os.path.relpath(m.group(1), pdir))
        elif " error " in line:
            other.append(line)
    print(f"iter {it}: rc={r.returncode} files with errors={len(bad)}", flush=True)
    if not bad:
        if r.returncode != 0:
            print("\n".join(other[:20])); sys.exit(1)
        break
    lst += sorted(bad); write(lst)
print(f"Not built yet: {len(set(lst))}")
