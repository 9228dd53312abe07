#version 450
// SMAA luma edge detection vertex stage: full-screen triangle. Push FxaaData (w, h, 1/w, 1/h).
// Out: 0 = uv, 1..3 = neighbour coords (left/top, right/bottom, left-left/top-top).
layout(push_constant) uniform FxaaData { vec4 RtMetrics; } pc;
layout(location = 0) out vec2 uv;
layout(location = 1) out vec4 offset[3];
void main() {
    uv = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
    gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
    vec4 px = pc.RtMetrics.zwzw;
    offset[0] = px * vec4(-1.0, 0.0, 0.0, -1.0) + uv.xyxy;
    offset[1] = px * vec4(1.0, 0.0, 0.0, 1.0) + uv.xyxy;
    offset[2] = px * vec4(-2.0, 0.0, 0.0, -2.0) + uv.xyxy;
}
