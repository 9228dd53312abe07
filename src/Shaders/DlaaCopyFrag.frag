#version 450
// Final copy. In: 0 = resolved colour, 1 = star delta (RGBA16F, signed), uv. Out: colour + stars.
layout(location = 0) in vec2 uv;
layout(location = 0) out vec4 outColor;
layout(set = 0, binding = 0) uniform sampler2D colorTex;
layout(set = 0, binding = 1) uniform sampler2D starDelta;

void main() {
    vec4 c = textureLod(colorTex, uv, 0.0);
    outColor = vec4(clamp(c.rgb + textureLod(starDelta, uv, 0.0).rgb, 0.0, 1.0), c.a);
}
