#version 450
// Final copy with orbit lines. In: 0 = resolved colour, 1 = tonemapped line colour (premultiplied),
// 2 = raw line target (alpha = coverage), 3 = star delta; uv. Out: lines over (colour + stars).
layout(location = 0) in vec2 uv;
layout(location = 0) out vec4 outColor;
layout(set = 0, binding = 0) uniform sampler2D colorTex;
layout(set = 0, binding = 1) uniform sampler2D lineColor;
layout(set = 0, binding = 2) uniform sampler2D lineCoverage;
layout(set = 0, binding = 3) uniform sampler2D starDelta;

void main() {
    vec4 c = textureLod(colorTex, uv, 0.0);
    vec3 base = clamp(c.rgb + textureLod(starDelta, uv, 0.0).rgb, 0.0, 1.0);
    float a = textureLod(lineCoverage, uv, 0.0).a;
    outColor = vec4(textureLod(lineColor, uv, 0.0).rgb + base * (1.0 - a), c.a);
}
