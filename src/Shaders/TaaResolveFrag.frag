#version 450
// TAA resolve. In: 0 = current LDR scene, 1 = motion (RG, uv delta to the previous frame),
// 2 = depth, 3 = previous history; push TaaData { RtMetrics = w, h, 1/w, 1/h;
// Params = jitterX, jitterY, historyWeight, unused }. Out: new history.
layout(location = 0) in vec2 uv;
layout(location = 0) out vec4 outColor;
layout(set = 0, binding = 0) uniform sampler2D scene;
layout(set = 0, binding = 1) uniform sampler2D motionTex;
layout(set = 0, binding = 2) uniform sampler2D depthTex;
layout(set = 0, binding = 3) uniform sampler2D history;
layout(push_constant) uniform TaaData { vec4 RtMetrics; vec4 Params; } pc;

void main() {
    vec2 rcp = pc.RtMetrics.zw;
    vec4 current = textureLod(scene, uv, 0.0);
    vec3 minC = current.rgb, maxC = current.rgb;
    for (int y = -1; y <= 1; y++)
        for (int x = -1; x <= 1; x++) {
            vec3 c = textureLod(scene, uv + vec2(x, y) * rcp, 0.0).rgb;
            minC = min(minC, c);
            maxC = max(maxC, c);
        }

    vec2 prevUv = uv + textureLod(motionTex, uv, 0.0).rg;
    float weight = pc.Params.z;
    if (any(lessThan(prevUv, vec2(0.0))) || any(greaterThan(prevUv, vec2(1.0)))) weight = 0.0;
    vec3 prev = clamp(textureLod(history, prevUv, 0.0).rgb, minC, maxC);
    outColor = vec4(mix(current.rgb, prev, weight), current.a);
}
