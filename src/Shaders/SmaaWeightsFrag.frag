#version 450
// SMAA blending-weight calculation, orthogonal patterns only. In: 0 = edges (linear), 1 = area texture
// (160x560 RG8), 2 = search texture (64x16 R8); push FxaaData. Out: RGBA blend weights.
layout(location = 0) in vec2 uv;
layout(location = 1) in vec2 pixcoord;
layout(location = 2) in vec4 offset[3];
layout(location = 0) out vec4 outWeights;
layout(set = 0, binding = 0) uniform sampler2D edgesTex;
layout(set = 0, binding = 1) uniform sampler2D areaTex;
layout(set = 0, binding = 2) uniform sampler2D searchTex;
layout(push_constant) uniform FxaaData { vec4 RtMetrics; } pc;

float searchLength(vec2 e, float off) {
    // Search texture is 66x33 cropped to 64x16 and flipped vertically.
    vec2 scale = vec2(32.0, -32.0), bias = vec2(66.0 * off + 0.5, 32.5);
    return textureLod(searchTex, (scale * e + bias) / vec2(64.0, 16.0), 0.0).r;
}

float searchXLeft(vec2 t, float end) {
    vec2 e = vec2(0.0, 1.0);
    while (t.x > end && e.g > 0.8281 && e.r == 0.0) { e = textureLod(edgesTex, t, 0.0).rg; t.x -= 2.0 * pc.RtMetrics.z; }
    return t.x + pc.RtMetrics.z * (3.25 - (255.0 / 127.0) * searchLength(e, 0.0));
}
float searchXRight(vec2 t, float end) {
    vec2 e = vec2(0.0, 1.0);
    while (t.x < end && e.g > 0.8281 && e.r == 0.0) { e = textureLod(edgesTex, t, 0.0).rg; t.x += 2.0 * pc.RtMetrics.z; }
    return t.x - pc.RtMetrics.z * (3.25 - (255.0 / 127.0) * searchLength(e, 0.5));
}
float searchYUp(vec2 t, float end) {
    vec2 e = vec2(1.0, 0.0);
    while (t.y > end && e.r > 0.8281 && e.g == 0.0) { e = textureLod(edgesTex, t, 0.0).rg; t.y -= 2.0 * pc.RtMetrics.w; }
    return t.y + pc.RtMetrics.w * (3.25 - (255.0 / 127.0) * searchLength(e.gr, 0.0));
}
float searchYDown(vec2 t, float end) {
    vec2 e = vec2(1.0, 0.0);
    while (t.y < end && e.r > 0.8281 && e.g == 0.0) { e = textureLod(edgesTex, t, 0.0).rg; t.y += 2.0 * pc.RtMetrics.w; }
    return t.y - pc.RtMetrics.w * (3.25 - (255.0 / 127.0) * searchLength(e.gr, 0.5));
}

vec2 area(vec2 dist, float e1, float e2) {
    // 16x16 block per crossing-edge pair; distances stored quadratically; slice 0 (no subsample offset).
    vec2 tc = 16.0 * round(4.0 * vec2(e1, e2)) + dist + 0.5;
    return textureLod(areaTex, tc / vec2(160.0, 560.0), 0.0).rg;
}

void main() {
    vec4 weights = vec4(0.0);
    vec2 e = texture(edgesTex, uv).rg;
    if (e.g > 0.0) { // edge at north
        vec3 c;
        c.x = searchXLeft(offset[0].xy, offset[2].x);
        c.y = offset[1].y;
        c.z = searchXRight(offset[0].zw, offset[2].y);
        vec2 d = abs(round(pc.RtMetrics.xx * c.xz - pixcoord.xx));
        float e1 = textureLod(edgesTex, c.xy, 0.0).r;
        float e2 = textureLodOffset(edgesTex, c.zy, 0.0, ivec2(1, 0)).r;
        weights.rg = area(sqrt(d), e1, e2);
    }
    if (e.r > 0.0) { // edge at west
        vec3 c;
        c.y = searchYUp(offset[1].xy, offset[2].z);
        c.x = offset[0].x;
        c.z = searchYDown(offset[1].zw, offset[2].w);
        vec2 d = abs(round(pc.RtMetrics.yy * c.yz - pixcoord.yy));
        float e1 = textureLod(edgesTex, c.xy, 0.0).g;
        float e2 = textureLodOffset(edgesTex, c.xz, 0.0, ivec2(0, 1)).g;
        weights.ba = area(sqrt(d), e1, e2);
    }
    outWeights = weights;
}
