#version 450
// Star sprite as a 10-vertex triangle fan (centre + closed octagon) per instance, drawn once per
// sub-pixel offset. In per instance: 0 = position (parsecs), 1 = size (px), 2 = packed RGBA8 colour.
// Push DlaaStarPush { ViewProjection; Observer = xyz parsecs, w unused here; Screen = w, h, aspect, 0;
// SampleOffset.xy = px }. Out: 0 = colour (scaled for the 16 summed draws), 1 = corner in -1..1.
layout(location = 0) in vec3 inPosition;
layout(location = 1) in float inSize;
layout(location = 2) in uint inColor;
layout(push_constant) uniform DlaaStarPush { mat4 ViewProjection; vec4 Observer; vec4 Screen; vec4 SampleOffset; } pc;
layout(location = 0) out vec4 color;
layout(location = 1) out vec2 local;

const float SampleWeight = 1.0 / 16.0; // DlaaStarOverlay sums 16 offset draws additively
const float SkyDepth = 1e-7;           // just in front of the cleared reverse-Z far plane

void main() {
    // Stars are at infinity: project the direction only.
    vec4 clip = pc.ViewProjection * vec4(inPosition - pc.Observer.xyz, 0.0);
    if (clip.w <= 0.0) { gl_Position = vec4(0.0, 0.0, 0.0, 1.0); color = vec4(0.0); local = vec2(0.0); return; }
    float angle = float(gl_VertexIndex - 1) * 0.78539816; // 2 pi / 8
    local = gl_VertexIndex == 0 ? vec2(0.0) : vec2(cos(angle), sin(angle));
    vec2 px = local * max(inSize, 1.0) * 0.5 + pc.SampleOffset.xy;
    gl_Position = vec4(clip.xy / clip.w + px * 2.0 / pc.Screen.xy, SkyDepth, 1.0);
    vec4 c = unpackUnorm4x8(inColor);
    color = vec4(c.rgb * SampleWeight, c.a);
}
