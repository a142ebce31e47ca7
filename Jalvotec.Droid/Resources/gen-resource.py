#!/usr/bin/env python3
"""Writes the C# Jalvotec.Droid.Resource class from Resources/, as Xamarin.Android's build did.

1. Copies Resources/<type>/<File> to <work>/res/<type>/<file> (file names lowercased, as aapt wants).
2. Runs Debian's aapt on the copy with Properties/AndroidManifest.xml against framework-res.apk,
   which writes R.java under <work>/gen.
3. Converts R.java into Resource.designer.cs: R.dimen -> Resource.Dimension, R.attr -> Attribute, ...,
   each constant under the name in the case the C# code uses (Resource.Layout.ChatTitle), else the
   resource file's own case, else aapt's name.

Usage: gen-resource.py [--project DIR] [--work DIR] [--out FILE]
Defaults: the project is this file's parent's parent, work is <project>/obj/aapt, out is
<project>/obj/Resource.designer.cs. Needs the Debian packages aapt and android-framework-res.
"""
import argparse, os, re, shutil, subprocess, sys

FRAMEWORK_RES = "/usr/share/android-framework-res/framework-res.apk"
# aapt's R classes -> Xamarin's Resource classes
CLASS_NAMES = {
    "anim": "Animation", "animator": "Animator", "array": "Array", "attr": "Attribute",
    "bool": "Boolean", "color": "Color", "dimen": "Dimension", "drawable": "Drawable",
    "font": "Font", "fraction": "Fraction", "id": "Id", "integer": "Integer",
    "interpolator": "Interpolator", "layout": "Layout", "menu": "Menu", "mipmap": "Mipmap",
    "plurals": "Plurals", "raw": "Raw", "string": "String", "style": "Style",
    "styleable": "Styleable", "transition": "Transition", "xml": "Xml",
}
CODE_DIRS = ["src"]
CODE_REF = re.compile(r"(?<![\w.])Resource\.(\w+)\.(\w+)")


def copy_lowercased(res_dir, dest):
    """Copies the resource folders, lowercasing file names; returns {type: {lower stem: stem}}."""
    if os.path.isdir(dest):
        shutil.rmtree(dest)
    file_names = {}
    for sub in sorted(os.listdir(res_dir)):
        src_sub = os.path.join(res_dir, sub)
        if not os.path.isdir(src_sub):
            continue
        os.makedirs(os.path.join(dest, sub))
        kind = sub.split("-")[0]
        for name in sorted(os.listdir(src_sub)):
            lower = name.lower()
            target = os.path.join(dest, sub, lower)
            if os.path.exists(target):
                sys.exit("gen-resource: %s/%s clashes with another file once lowercased" % (sub, name))
            shutil.copyfile(os.path.join(src_sub, name), target)
            stem = name.split(".")[0]
            file_names.setdefault(kind, {})[stem.lower()] = stem
    return file_names


def run_aapt(project, res_copy, gen_dir):
    aapt = shutil.which("aapt")
    if not aapt or not os.path.exists(FRAMEWORK_RES):
        sys.exit("gen-resource: needs aapt and %s (apt-get install aapt android-framework-res)" % FRAMEWORK_RES)
    if os.path.isdir(gen_dir):
        shutil.rmtree(gen_dir)
    os.makedirs(gen_dir)
    cmd = [aapt, "package", "-f", "-m", "-J", gen_dir,
           "-M", os.path.join(project, "Properties", "AndroidManifest.xml"),
           "-S", res_copy, "-I", FRAMEWORK_RES]
    r = subprocess.run(cmd, stdout=subprocess.PIPE, stderr=subprocess.STDOUT, text=True)
    if r.returncode != 0:
        sys.stderr.write(r.stdout)
        sys.exit("gen-resource: aapt failed (%d)" % r.returncode)
    for root, _, files in os.walk(gen_dir):
        if "R.java" in files:
            return os.path.join(root, "R.java")
    sys.exit("gen-resource: aapt wrote no R.java")


def parse_r_java(path):
    """Returns {aapt class: [(name, value text)]} for the int constants of R.java."""
    classes, current = {}, None
    for line in open(path, encoding="utf-8"):
        m = re.match(r"\s*public static final class (\w+) \{", line)
        if m:
            current = classes.setdefault(m.group(1), [])
            continue
        m = re.match(r"\s*public static final int (\w+)\s*=\s*(0x[0-9a-fA-F]+|-?\d+);", line)
        if m and current is not None:
            current.append((m.group(1), m.group(2)))
    return classes


def code_names(project):
    """Returns {Resource class: set of member names} as the C# sources write them."""
    used = {}
    for d in CODE_DIRS:
        for root, _, files in os.walk(os.path.join(project, d)):
            for f in files:
                if f.endswith(".cs"):
                    text = open(os.path.join(root, f), encoding="utf-8-sig", errors="replace").read()
                    for cls, name in CODE_REF.findall(text):
                        used.setdefault(cls, set()).add(name)
    return used


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser()
    ap.add_argument("--project", default=os.path.dirname(here))
    ap.add_argument("--work")
    ap.add_argument("--out")
    a = ap.parse_args()
    project = os.path.abspath(a.project)
    work = a.work or os.path.join(project, "obj", "aapt")
    out = a.out or os.path.join(project, "obj", "Resource.designer.cs")

    file_names = copy_lowercased(os.path.join(project, "Resources"), os.path.join(work, "res"))
    r_java = run_aapt(project, os.path.join(work, "res"), os.path.join(work, "gen"))
    used = code_names(project)

    lines = ["// <auto-generated/> by Resources/gen-resource.py from aapt's R.java. Do not edit.",
             "namespace Jalvotec.Droid", "{",
             "\tpublic partial class Resource", "\t{"]
    unmapped = []
    classes = parse_r_java(r_java)
    for r_class in sorted(classes, key=lambda c: CLASS_NAMES.get(c, c.capitalize())):
        cs_class = CLASS_NAMES.get(r_class, r_class.capitalize())
        wanted = {}
        for n in used.get(cs_class, ()):
            wanted.setdefault(n.lower(), set()).add(n)
        members = []
        for name, value in classes[r_class]:
            names = wanted.pop(name.lower(), None) or {file_names.get(r_class, {}).get(name.lower(), name)}
            members += [(n, value) for n in sorted(names)]
        unmapped += ["Resource.%s.%s" % (cs_class, n) for s in wanted.values() for n in sorted(s)]
        lines.append("\t\tpublic static partial class %s" % cs_class)
        lines.append("\t\t{")
        lines += ["\t\t\tpublic const int %s = %s;" % m for m in members]
        lines.append("\t\t}")
    for cls in sorted(set(used) - {CLASS_NAMES.get(c, c.capitalize()) for c in classes}):
        unmapped += ["Resource.%s.%s" % (cls, n) for n in sorted(used[cls])]
    lines += ["\t}", "}", ""]
    text = "\n".join(lines)

    os.makedirs(os.path.dirname(out), exist_ok=True)
    old = open(out, encoding="utf-8").read() if os.path.exists(out) else None
    if old != text:
        with open(out, "w", encoding="utf-8") as f:
            f.write(text)
    else:
        os.utime(out)
    for u in unmapped:
        sys.stderr.write("gen-resource: warning: %s is used in the code but no resource defines it\n" % u)


if __name__ == "__main__":
    main()
