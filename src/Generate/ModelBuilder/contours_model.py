"""Contours' toolkit for rigging a model: scene.json read, points worked out, rig.json saved.

import contours_model as cm
"""
import json
import os

_HERE = os.path.dirname(os.path.abspath(__file__))
_scene = None


def scene():
    """scene.json, read once: parts, axes, rig, mm_per_unit, up."""
    global _scene
    if _scene is None:
        with open(os.path.join(_HERE, "scene.json"), encoding="utf-8") as f:
            _scene = json.load(f)
    return _scene


def part(id):
    """The part with this id (or key), as scene.json has it."""
    for p in scene()["parts"]:
        if p["id"] == id or p["key"] == id:
            return p
    raise KeyError("no part %r in scene.json" % (id,))


def _cylinder(id, cylinder):
    cylinders = part(id).get("cylinders", [])
    if not cylinders:
        raise ValueError("part %r has no cylinders" % (id,))
    return cylinders[cylinder]


def copy_point(id, cylinder=0):
    """A cylinder's point in the part, in mm, for a joint's origin; the part's centre with cylinder=None."""
    p = part(id)["centre"] if cylinder is None else _cylinder(id, cylinder)["point"]
    return [round(v, 4) for v in p]


def copy_axis(id, cylinder=0):
    """A cylinder's axis in the part, for a joint's direction."""
    return [round(v, 4) for v in _cylinder(id, cylinder)["axis"]]


def load(path):
    """A .glb file as a trimesh scene, to measure its parts (in the file's own units)."""
    import trimesh
    return trimesh.load(path, force="scene")


def save_rig(rig):
    """Writes rig.json in $OUTPUT_DIR and gives back its path."""
    out = os.path.join(os.environ.get("OUTPUT_DIR", "."), "rig.json")
    with open(out, "w", encoding="utf-8") as f:
        json.dump(rig, f, indent=2)
    return out
