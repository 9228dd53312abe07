# Generates the SMAA lookup textures (public SMAA algorithm, standard library only).
# Output format: u32 width, u32 height, u32 channels (little-endian), then 8-bit texel rows (top row first).
import math, os, struct

HERE = os.path.dirname(os.path.abspath(__file__))

def write(name, w, h, ch, data):
    with open(os.path.join(HERE, name), "wb") as f:
        f.write(struct.pack("<III", w, h, ch) + bytes(data))

# ---- Area texture: 160x560 RG8, 7 subsample-offset slices of 80 rows; orthogonal areas in columns 0..79
# (5x5 grid of 16x16 blocks indexed by crossing-edge values e1,e2 in {0,1,3,4}); diagonal half left empty.
SIZE, SMOOTH_MAX = 16, 32.0
OFFSETS = [0.0, -0.25, 0.25, -0.125, 0.125, -0.375, 0.375]
EDGES = [(0, 0), (3, 0), (0, 3), (3, 3), (1, 0), (4, 0), (1, 3), (4, 3),
         (0, 1), (3, 1), (0, 4), (3, 4), (1, 1), (4, 1), (1, 4), (4, 4)]

def area(p1, p2, x):
    # Area under the line p1->p2 over pixel [x, x+1], split into (below, above) the edge.
    dx, dy = p2[0] - p1[0], p2[1] - p1[1]
    x1, x2 = float(x), x + 1.0
    y1 = p1[1] + dy * (x1 - p1[0]) / dx
    y2 = p1[1] + dy * (x2 - p1[0]) / dx
    if not ((p1[0] <= x1 < p2[0]) or (p1[0] < x2 <= p2[0])):
        return (0.0, 0.0)
    if math.copysign(1, y1) == math.copysign(1, y2) or abs(y1) < 1e-4 or abs(y2) < 1e-4:
        a = (y1 + y2) / 2
        return (-a, 0.0) if a < 0 else (0.0, a)
    f = math.modf(-p1[1] * dx / dy + p1[0])[0]  # fractional crossing position
    a1, a2 = y1 * f / 2, y2 * (1.0 - f) / 2
    a = a1 if abs(a1) > abs(a2) else -a2
    return (abs(a1), abs(a2)) if a < 0 else (abs(a2), abs(a1))

add = lambda a, b: (a[0] + b[0], a[1] + b[1])
half = lambda a: (a[0] / 2, a[1] / 2)

def smooth(d, a1, a2):
    p = min(d / SMOOTH_MAX, 1.0)
    lerp = lambda a, b: a + (b - a) * p
    return tuple(lerp(math.sqrt(a1[i] * 2) / 2, a1[i]) + lerp(math.sqrt(a2[i] * 2) / 2, a2[i]) for i in range(2))

def areaortho(pat, left, right, off):
    d = left + right + 1.0
    o1, o2 = 0.5 + off, off - 0.5
    m = d / 2.0
    if pat == 1: return area((0, o2), (m, 0), left) if left <= right else (0, 0)
    if pat == 2: return area((m, 0), (d, o2), left) if left >= right else (0, 0)
    if pat == 3: return smooth(d, area((0, o2), (m, 0), left), area((m, 0), (d, o2), left))
    if pat == 4: return area((0, o1), (m, 0), left) if left <= right else (0, 0)
    if pat == 6 or pat == 9:
        a, b = (o1, o2) if pat == 6 else (o2, o1)
        if off == 0.0: return area((0, a), (d, b), left)
        return half(add(area((0, a), (d, b), left), add(area((0, a), (m, 0), left), area((m, 0), (d, b), left))))
    if pat == 7 or pat == 14: return area((0, o1), (d, o2), left)
    if pat == 8: return area((m, 0), (d, o1), left) if left >= right else (0, 0)
    if pat == 11 or pat == 13: return area((0, o2), (d, o1), left)
    if pat == 12: return smooth(d, area((0, o1), (m, 0), left), area((m, 0), (d, o1), left))
    return (0.0, 0.0)  # 0, 5, 10, 15: no blending

AW, AH = 160, 560
tex = bytearray(AW * AH * 2)
for s, off in enumerate(OFFSETS):
    for pat, (e1, e2) in enumerate(EDGES):
        for y in range(SIZE):
            for x in range(SIZE):
                a = areaortho(pat, x * x, y * y, off)  # distances stored quadratically
                i = ((s * 80 + e2 * SIZE + y) * AW + e1 * SIZE + x) * 2
                tex[i:i + 2] = bytes(max(0, min(255, round(v * 255))) for v in a)
write("SmaaAreaTex.bin", AW, AH, 2, tex)

# ---- Search texture: 64x16 R8. Lookup by bilinear-fetched edge pairs (crossing e.r -> x, line e.g -> y).
def bilinear(e):  # sample at (-0.25, -0.125) between 4 edges
    return 1 * e[0] + 3 * e[1] + 7 * e[2] + 21 * e[3]  # in 1/32 units

EDGE = {bilinear(e): e for e in [((i >> 3) & 1, (i >> 2) & 1, (i >> 1) & 1, i & 1) for i in range(16)]}

def delta_left(l, t):
    d = 1 if t[3] else 0
    return d + 1 if d and t[2] and not l[1] and not l[3] else d

def delta_right(l, t):
    d = 1 if t[3] and not l[1] and not l[3] else 0
    return d + 1 if d and t[2] and not l[0] and not l[2] else d

full = [[0] * 66 for _ in range(33)]
for x in range(33):
    for y in range(33):
        if x in EDGE and y in EDGE:
            full[y][x] = 127 * delta_left(EDGE[x], EDGE[y])
            full[y][33 + x] = 127 * delta_right(EDGE[x], EDGE[y])
# Crop rows 17..32 and columns 0..63, flipped vertically: packed row r = full row 32 - r.
write("SmaaSearchTex.bin", 64, 16, 1, [full[32 - r][c] for r in range(16) for c in range(64)])
