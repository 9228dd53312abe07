#version 450
// Motion of one moving body, drawn over the camera motion. In: binding 0 = scene depth (reverse Z),
// uv; push DlaaBodyData (Body.Current / Body.Previous = sphere centre xyz, radius w; Current relative
// to this frame's camera, Previous relative to the previous frame's camera, the space
// PrevViewProjection takes). Pixels outside the sphere are discarded. Out: RG16F uv delta.
layout(location = 0) in vec2 uv;
layout(location = 0) out vec2 outMotion;
layout(set = 0, binding = 0) uniform sampler2D depthTex;
layout(push_constant) uniform DlaaBodyData {
    mat4 PrevViewProjection;
    mat4 InvViewProjection;
    vec4 Current;
    vec4 Previous;
} pc;

void main() {
    float depth = texelFetch(depthTex, ivec2(gl_FragCoord.xy), 0).r;
    vec4 world = pc.InvViewProjection * vec4(uv * 2.0 - 1.0, depth, 1.0);
    if (abs(world.w) < 1e-12) discard;
    vec3 p = world.xyz / world.w;
    vec3 local = p - pc.Current.xyz;
    if (dot(local, local) > pc.Current.w * pc.Current.w * 1.0201) discard; // radius + 1%
    vec4 prevClip = pc.PrevViewProjection * vec4(pc.Previous.xyz + local, 1.0);
    if (prevClip.w <= 1e-6) discard;
    outMotion = prevClip.xy / prevClip.w * 0.5 + 0.5 - uv;
}
