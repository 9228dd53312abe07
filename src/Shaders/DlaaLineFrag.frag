#version 450
// Orbit line coverage. In: 0 = colour, 1 = distance from the line centre in pixels;
// push DlaaLinePush (Params.x = width px). Out: premultiplied colour, alpha = coverage.
layout(location = 0) in vec4 color;
layout(location = 1) in float across;
layout(location = 0) out vec4 outColor;
layout(push_constant) uniform DlaaLinePush { mat4 ViewProjection; vec4 Params; } pc;

void main() {
    float coverage = clamp(pc.Params.x * 0.5 + 0.5 - abs(across), 0.0, 1.0);
    float a = color.a * coverage;
    if (a <= 0.0) discard;
    outColor = vec4(color.rgb * a, a);
}
