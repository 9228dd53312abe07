#version 450
// Orbit line segment as a screen-space quad (4-vertex triangle strip per instance).
// In per instance: 0 = start, 1 = end, 2 = start colour, 3 = end colour (unorm byte4).
// Push DlaaLinePush { ViewProjection; Params = width px, screen w, screen h, near plane }.
// Out: 0 = colour, 1 = distance from the line centre in pixels.
layout(location = 0) in vec3 inStart;
layout(location = 1) in vec3 inEnd;
layout(location = 2) in vec4 inStartColor;
layout(location = 3) in vec4 inEndColor;
layout(push_constant) uniform DlaaLinePush { mat4 ViewProjection; vec4 Params; } pc;
layout(location = 0) out vec4 color;
layout(location = 1) out float across;

void main() {
    vec4 c0 = pc.ViewProjection * vec4(inStart, 1.0);
    vec4 c1 = pc.ViewProjection * vec4(inEnd, 1.0);
    const float eps = 1e-5;
    if (c0.w < eps && c1.w < eps) { gl_Position = vec4(0.0, 0.0, 0.0, 1.0); color = vec4(0.0); across = 0.0; return; }
    // Clip the segment to the camera's front side.
    if (c0.w < eps) c0 = mix(c0, c1, (eps - c0.w) / (c1.w - c0.w));
    if (c1.w < eps) c1 = mix(c1, c0, (eps - c1.w) / (c0.w - c1.w));

    bool atEnd = gl_VertexIndex >= 2;
    float side = (gl_VertexIndex & 1) == 0 ? -1.0 : 1.0;
    vec2 screen = pc.Params.yz;
    vec2 dir = (c1.xy / c1.w - c0.xy / c0.w) * screen;
    dir = dot(dir, dir) > 1e-12 ? normalize(dir) : vec2(1.0, 0.0);
    float halfWidth = pc.Params.x * 0.5 + 1.0; // one extra pixel for the coverage falloff
    vec2 offset = vec2(-dir.y, dir.x) * side * halfWidth * 2.0 / screen;

    vec4 c = atEnd ? c1 : c0;
    gl_Position = vec4(c.xy + offset * c.w, c.zw);
    color = atEnd ? inEndColor : inStartColor;
    across = side * halfWidth;
}
