#version 450
// SMAA luma edge detection (threshold 0.1, local contrast adaptation 2.0). In: binding 0 = LDR scene;
// push FxaaData. Out: RG = left/top edge flags.
layout(location = 0) in vec2 uv;
layout(location = 1) in vec4 offset[3];
layout(location = 0) out vec4 outEdges;
layout(set = 0, binding = 0) uniform sampler2D scene;

float L(vec2 p) { return dot(textureLod(scene, p, 0.0).rgb, vec3(0.2126, 0.7152, 0.0722)); }

void main() {
    float c = L(uv);
    vec2 lt = vec2(L(offset[0].xy), L(offset[0].zw));
    vec2 delta = abs(c - lt);
    vec2 edges = step(vec2(0.1), delta);
    vec2 maxDelta = max(delta, abs(c - vec2(L(offset[1].xy), L(offset[1].zw))));
    maxDelta = max(maxDelta, abs(lt - vec2(L(offset[2].xy), L(offset[2].zw))));
    edges *= step(max(maxDelta.x, maxDelta.y), 2.0 * delta);
    outEdges = vec4(edges, 0.0, 0.0);
}
