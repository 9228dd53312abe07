#version 450
// SMAA neighbourhood blending vertex stage: full-screen triangle. Push FxaaData (w, h, 1/w, 1/h).
// Out: 0 = uv, 1 = right/bottom neighbour coords.
layout(push_constant) uniform FxaaData { vec4 RtMetrics; } pc;
layout(location = 0) out vec2 uv;
layout(location = 1) out vec4 offset;
void main() {
    uv = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
    gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
    offset = pc.RtMetrics.zwzw * vec4(1.0, 0.0, 0.0, 1.0) + uv.xyxy;
}
