#version 450
// Full-screen triangle (3 vertices, no vertex buffer). Out: location 0 = uv (0..1, y down).
layout(location = 0) out vec2 uv;
void main() {
    uv = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
    gl_Position = vec4(uv * 2.0 - 1.0, 0.0, 1.0);
}
