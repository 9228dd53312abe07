#version 450
// Dense camera motion from depth. In: binding 0 = scene depth (reverse Z), uv; push DlaaMotionData.
// Out: RG16F = previous uv - current uv.
layout(location = 0) in vec2 uv;
layout(location = 0) out vec2 outMotion;
layout(set = 0, binding = 0) uniform sampler2D depthTex;
layout(push_constant) uniform DlaaMotionData {
    mat4 PrevViewProjection;
    mat4 InvViewProjection;
    vec4 RtMetrics;         // 1/w, 1/h, w, h
    vec4 CameraTranslation; // xyz = camera move between frames, w = total camera motion
} pc;

void main() {
    float depth = texelFetch(depthTex, ivec2(gl_FragCoord.xy), 0).r;
    // Homogeneous world position; w = 0 at infinite depth, where translation has no effect.
    vec4 world = pc.InvViewProjection * vec4(uv * 2.0 - 1.0, depth, 1.0);
    vec4 prevClip = pc.PrevViewProjection * vec4(world.xyz + pc.CameraTranslation.xyz * world.w, world.w);
    if (prevClip.w <= 1e-6) { outMotion = vec2(0.0); return; }
    vec2 prevUv = prevClip.xy / prevClip.w * 0.5 + 0.5;
    outMotion = prevUv - uv;
}
