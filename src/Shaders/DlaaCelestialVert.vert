#version 450
// Distant celestial body sprite as a 10-vertex triangle fan (centre + closed octagon), no vertex
// input. Set 1 binding 0 = instance storage buffer (camera-relative centre xyz + radius w, colour).
// Push DlaaStarPush { ViewProjection; Observer; Screen = w, h, aspect, 0; SampleOffset.xy = px }.
// Out: 0 = colour (alpha scaled for the 16 summed draws), 1 = corner in -1..1.
struct CelestialInstance { vec4 PositionRadius; vec4 Color; };
layout(std430, set = 1, binding = 0) readonly buffer Instances { CelestialInstance items[]; } instances;
layout(push_constant) uniform DlaaStarPush { mat4 ViewProjection; vec4 Observer; vec4 Screen; vec4 SampleOffset; } pc;
layout(location = 0) out vec4 color;
layout(location = 1) out vec2 local;

const float SampleWeight = 1.0 / 16.0; // DlaaStarOverlay sums 16 offset draws additively

void main() {
    CelestialInstance body = instances.items[gl_InstanceIndex];
    vec4 clip = pc.ViewProjection * vec4(body.PositionRadius.xyz, 1.0);
    if (clip.w <= 0.0) { gl_Position = vec4(0.0, 0.0, 0.0, 1.0); color = vec4(0.0); local = vec2(0.0); return; }
    float angle = float(gl_VertexIndex - 1) * 0.78539816; // 2 pi / 8
    local = gl_VertexIndex == 0 ? vec2(0.0) : vec2(cos(angle), sin(angle));
    // Projected radius in pixels (y scale of the projection), at least one pixel.
    float radiusPx = max(body.PositionRadius.w * length(vec3(pc.ViewProjection[0][1], pc.ViewProjection[1][1], pc.ViewProjection[2][1])) / clip.w * 0.5 * pc.Screen.y, 1.0);
    vec2 px = local * radiusPx + pc.SampleOffset.xy;
    gl_Position = vec4(clip.xy + px * 2.0 / pc.Screen.xy * clip.w, clip.zw);
    color = vec4(body.Color.rgb, body.Color.a * SampleWeight);
}
