#version 450
// SMAA neighbourhood blending. In: 0 = LDR scene (linear), 1 = blend weights; push FxaaData.
layout(location = 0) in vec2 uv;
layout(location = 1) in vec4 offset;
layout(location = 0) out vec4 outColor;
layout(set = 0, binding = 0) uniform sampler2D scene;
layout(set = 0, binding = 1) uniform sampler2D blendTex;
layout(push_constant) uniform FxaaData { vec4 RtMetrics; } pc;

void main() {
    vec4 a;
    a.x = texture(blendTex, offset.xy).a; // right
    a.y = texture(blendTex, offset.zw).g; // bottom
    a.wz = texture(blendTex, uv).xz;      // top, left
    if (dot(a, vec4(1.0)) < 1e-5) { outColor = textureLod(scene, uv, 0.0); return; }
    bool h = max(a.x, a.z) > max(a.y, a.w);
    vec4 off = h ? vec4(a.x, 0.0, a.z, 0.0) : vec4(0.0, a.y, 0.0, a.w);
    vec2 w = h ? a.xz : a.yw;
    w /= dot(w, vec2(1.0));
    vec4 c = off * vec4(pc.RtMetrics.zw, -pc.RtMetrics.zw) + uv.xyxy;
    outColor = w.x * textureLod(scene, c.xy, 0.0) + w.y * textureLod(scene, c.zw, 0.0);
}
