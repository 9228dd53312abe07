#version 450
// SSAA resolve: box-filters the supersampled scene down to the window. In: binding 0 = scene
// (Scale.zw texels), uv; push SsaaResolveData { Scale = ratio x, ratio y, scene w, scene h;
// Params.x = gamma of an encoded input, 0 = already linear }.
layout(location = 0) in vec2 uv;
layout(location = 0) out vec4 outColor;
layout(set = 0, binding = 0) uniform sampler2D scene;
layout(push_constant) uniform SsaaResolveData { vec4 Scale; vec4 Params; } pc;

void main() {
    // One sample per scene texel under the output pixel (at most 4 x 4).
    ivec2 n = clamp(ivec2(ceil(pc.Scale.xy - 1e-3)), ivec2(1), ivec2(4));
    vec2 base = uv * pc.Scale.zw - 0.5 * vec2(n);
    float gamma = pc.Params.x;
    vec4 sum = vec4(0.0);
    for (int y = 0; y < n.y; y++)
        for (int x = 0; x < n.x; x++) {
            vec4 c = textureLod(scene, (base + vec2(x, y) + 0.5) / pc.Scale.zw, 0.0);
            if (gamma > 0.0) c.rgb = pow(max(c.rgb, vec3(0.0)), vec3(gamma));
            sum += c;
        }
    sum /= float(n.x * n.y);
    if (gamma > 0.0) sum.rgb = pow(sum.rgb, vec3(1.0 / gamma));
    outColor = sum;
}
