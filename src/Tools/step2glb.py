"""Turns a STEP file into a binary glTF (.glb) for Contours.

Contours' StepConverter runs it with the Python installed beside the program:

    Tools/python/python.exe -I -B Tools/step2glb.py <in.step> <out.glb>

It meshes each solid with cascadio (Open CASCADE), keeping the parts apart, their names,
places and colours. Exit codes, as StepConverter reads them:
    0  converted; the .glb is written
    2  not run as above
    3  cascadio is missing
    4  the STEP file could not be converted; the reason is the last line on stderr
"""

import os
import sys

CONVERTED = 0
USAGE = 2
CASCADIO_MISSING = 3
FAILED = 4

# How finely curved faces are cut into triangles: at most this far from the true surface,
# in the file's length unit, and this many radians between neighbouring facets.
TOLERANCE_LINEAR = 0.01
TOLERANCE_ANGULAR = 0.5


def main(argv):
    if len(argv) != 3:
        print("usage: step2glb.py <in.step> <out.glb>", file=sys.stderr)
        return USAGE
    source, target = argv[1], argv[2]

    try:
        import cascadio
    except ImportError as missing:
        print("cascadio is missing: %s" % missing, file=sys.stderr)
        return CASCADIO_MISSING

    if not os.path.isfile(source):
        print("The STEP file isn't there: %s" % source, file=sys.stderr)
        return FAILED

    # Written beside the target first, so that a failed run never leaves half a .glb where
    # Contours looks for a finished one.
    partial = target + ".part"
    try:
        if os.path.exists(partial):
            os.remove(partial)
        status = cascadio.step_to_glb(source, partial, tol_linear=TOLERANCE_LINEAR, tol_angular=TOLERANCE_ANGULAR)
    except Exception as failure:  # cascadio raises whatever Open CASCADE does
        print("cascadio failed: %s" % failure, file=sys.stderr)
        return FAILED

    if status not in (None, 0) or not os.path.isfile(partial) or os.path.getsize(partial) == 0:
        if os.path.exists(partial):
            os.remove(partial)
        print("Open CASCADE found no shapes it could mesh in the file (status %s)." % status, file=sys.stderr)
        return FAILED

    os.replace(partial, target)
    print("Converted %s to %s (%d bytes)." % (source, target, os.path.getsize(target)))
    return CONVERTED


if __name__ == "__main__":
    sys.exit(main(sys.argv))
