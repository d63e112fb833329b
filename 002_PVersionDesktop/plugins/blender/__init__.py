# PVersion for Blender: a sidebar panel that asks the PVersion app running on this computer to get the latest
# files, send the open .blend or show it in the app. The app answers on 127.0.0.1; where and with which token
# is in bridge.json in the app's settings folder.
bl_info = {
    "name": "PVersion",
    "author": "PVersion",
    "version": (1, 0, 0),
    "blender": (3, 6, 0),
    "location": "3D View > Sidebar > PVersion",
    "description": "Güncel al, gönder ve PVersion'da göster",
    "category": "System",
}

import json
import os
import urllib.error
import urllib.parse
import urllib.request

import bpy


def _bridge():
    base = os.environ.get("APPDATA") if os.name == "nt" else (
        os.environ.get("XDG_CONFIG_HOME") or os.path.expanduser("~/.config"))
    with open(os.path.join(base, "PVersion", "bridge.json"), encoding="utf-8") as f:
        return json.load(f)


def _call(verb, method="POST", body=None, **query):
    b = _bridge()
    query["project"] = bpy.data.filepath
    url = "http://127.0.0.1:%d/%s?%s" % (b["port"], verb, urllib.parse.urlencode(query))
    data = json.dumps(body).encode("utf-8") if body is not None else (b"" if method == "POST" else None)
    req = urllib.request.Request(url, data=data, method=method,
                                 headers={"X-PVersion-Token": b["token"], "Content-Type": "application/json"})
    try:
        with urllib.request.urlopen(req, timeout=1800) as r:
            return json.loads(r.read() or b"{}")
    except urllib.error.HTTPError as e:
        return json.loads(e.read() or b"{}")


class _Verb(bpy.types.Operator):
    bl_options = {"REGISTER"}

    def execute(self, context):
        if not bpy.data.filepath:
            self.report({"WARNING"}, "Önce dosyayı proje klasörüne kaydet.")
            return {"CANCELLED"}
        try:
            reply = self.ask()
        except OSError as e:
            self.report({"ERROR"}, "PVersion uygulamasına ulaşılamadı: %s" % e)
            return {"CANCELLED"}
        ok = reply.get("ok", "error" not in reply)
        self.report({"INFO"} if ok else {"WARNING"}, reply.get("message") or reply.get("error") or "")
        return {"FINISHED"} if ok else {"CANCELLED"}


class PVERSION_OT_pull(_Verb):
    bl_idname = "pversion.pull"
    bl_label = "Güncel al"

    def ask(self):
        return _call("pull")


class PVERSION_OT_send(_Verb):
    bl_idname = "pversion.send"
    bl_label = "Gönder"

    def ask(self):
        bpy.ops.wm.save_mainfile()
        return _call("send", body={"description": "", "files": [bpy.data.filepath], "incomplete_ok": False})


class PVERSION_OT_focus(_Verb):
    bl_idname = "pversion.focus"
    bl_label = "PVersion'da göster"

    def ask(self):
        return _call("focus", tab="changes")


class PVERSION_OT_status(_Verb):
    bl_idname = "pversion.status"
    bl_label = "Durum"

    def ask(self):
        return _call("status", method="GET")


class PVERSION_PT_panel(bpy.types.Panel):
    bl_label = "PVersion"
    bl_space_type = "VIEW_3D"
    bl_region_type = "UI"
    bl_category = "PVersion"

    def draw(self, context):
        for op in ("pversion.pull", "pversion.send", "pversion.focus", "pversion.status"):
            self.layout.operator(op)


_classes = (PVERSION_OT_pull, PVERSION_OT_send, PVERSION_OT_focus, PVERSION_OT_status, PVERSION_PT_panel)


def register():
    for c in _classes:
        bpy.utils.register_class(c)


def unregister():
    for c in reversed(_classes):
        bpy.utils.unregister_class(c)
