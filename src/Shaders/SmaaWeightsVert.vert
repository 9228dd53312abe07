#version 450
// SMAA blending-weight vertex stage: full-screen triangle. Push FxaaData (w, h, 1/w, 1/h).
// Out: 0 = uv, 1 = pixel coord, 2..4 = search start/end coords (16 search steps).
layout(push_constant) uniform FxaaData { vec4 RtMetrics; } pc;
layout(location = 0) out vec2 uv;
layout(location = 1) out vec2 pixcoord;
layout(location = 2) out vec4 offset[3];
void main() {
    uv = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
    gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
    vec2 px = pc.RtMetrics.zw;
    pixcoord = uv * pc.RtMetrics.xy;
    offset[0] = px.xyxy * vec4(-0.25, -0.125, 1.25, -0.125) + uv.xyxy;
    offset[1] = px.xyxy * vec4(-0.125, -0.25, -0.125, 1.25) + uv.xyxy;
    offset[2] = px.xxyy * vec4(-32.0, 32.0, -32.0, 32.0) + vec4(offset[0].xz, offset[1].yw);
}
